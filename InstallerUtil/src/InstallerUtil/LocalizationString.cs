using System.Globalization;

namespace Installer.InstallerUtil
{
	/// <summary>
	/// Message and log texts by key, in the current UI culture: the brand's
	/// InstResourcesCustom.ResourceStrings first, then InstResources.ResourceStrings. A key found
	/// in neither is returned as it is.
	/// </summary>
	public static class LocalizationString
	{
		/// <summary>
		/// The text, with args put into its {0}, {1}... when any are given.
		/// </summary>
		public static string GetGeneralString(string key, params object[] args)
		{
			string text = GetText(key);
			return args == null || args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
		}

		public static string GetLogString(string key)
		{
			return GetText(key);
		}

		private static string GetText(string key)
		{
			return InstResourcesCustom.ResourceStrings.ResourceManager.GetString(key, CultureInfo.CurrentUICulture)
				?? InstResources.ResourceStrings.ResourceManager.GetString(key, CultureInfo.CurrentUICulture)
				?? key;
		}
	}
}
