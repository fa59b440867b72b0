//------------------------------------------------------------------------------
// Strongly-typed resource class for InstResourcesCustom.ResourceStrings.resx, written in the form
// the resx code generator gives (public, so Setup and the libraries can read it).
//------------------------------------------------------------------------------

namespace InstResourcesCustom
{
	using System.Globalization;
	using System.Resources;

	/// <summary>
	/// Texts that override InstResources for a brand: XmlTextLocalizer and LocalizationString look here first. Empty in the base product.
	/// </summary>
	public class ResourceStrings
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		internal ResourceStrings()
		{
		}

		public static ResourceManager ResourceManager
		{
			get
			{
				if (ReferenceEquals(resourceMan, null))
				{
					resourceMan = new ResourceManager("InstResourcesCustom.ResourceStrings", typeof(ResourceStrings).Assembly);
				}
				return resourceMan;
			}
		}

		public static CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}
	}
}
