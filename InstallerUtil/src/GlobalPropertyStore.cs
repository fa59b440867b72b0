using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Installer.InstallerUtil;

namespace Installer
{
	/// <summary>
	/// The setup's shared settings: a typed view over one InstallGlobal element. Each property is
	/// the attribute named like the property with a lower-case first letter (GlobalSetupType is
	/// globalSetupType), which is the name Setup.xml conditions and broker requests use. An
	/// attribute is absent until its property is first set; a string then reads null, a bool
	/// false and an int 0. Every set raises PropertyChanged and GlobalPropChangedEvent, even when
	/// the value is unchanged.
	/// </summary>
	public class GlobalPropertyStore : INotifyPropertyChanged, ICloneable
	{
		private const string ElementName = "InstallGlobal";
		private const string CustomPrefix = "Custom_";

		/// <summary>
		/// AppDomain data under which the store publishes a Func&lt;string, object&gt; that reads a
		/// global by attribute name (ServiceExtensionMethods.GetGlobalProperty reads it).
		/// </summary>
		public const string GetGlobalDataName = "PM_INST_GET_GLOBAL";

		/// <summary>
		/// Attributes whose values are encrypted in GlobalEncrypted and GlobalProtected (the
		/// globalChange*Password flags are not secrets).
		/// </summary>
		private static readonly Regex SecretAttribute = new Regex("^(?!globalChange).*(Password[123]?|ConnectionString|EncryptionKey)$", RegexOptions.IgnoreCase);

		private XElement _global;

		public event PropertyChangedEventHandler PropertyChanged;

		public event EventHandler<XElementArgs> GlobalPropChangedEvent;

		public GlobalPropertyStore()
			: this(null, false)
		{
		}

		/// <summary>
		/// Builds the store from a copy of an InstallGlobal element; null gives an empty store.
		/// isModify marks an element read back from a saved status or InstallInfo.xml, whose
		/// secret values were written by GlobalEncrypted or GlobalProtected and are decrypted here.
		/// The new store becomes the one the PM_INST_GET_GLOBAL getter reads.
		/// </summary>
		public GlobalPropertyStore(XElement installGlobal, bool isModify)
		{
			_global = new XElement(ElementName);
			GlobalSetupTypesStrings = new Dictionary<string, string>();
			if (installGlobal != null)
			{
				foreach (XAttribute attribute in installGlobal.Attributes())
				{
					_global.SetAttributeValue(attribute.Name, isModify ? Unprotect(attribute) : attribute.Value);
				}
			}
			AppDomain.CurrentDomain.SetData(GetGlobalDataName, new Func<string, object>(GetGlobalValue));
		}

		#region Elements
		/// <summary>
		/// The live element: attributes set on it are seen by the properties.
		/// </summary>
		public XElement GlobalElement { get { return _global; } }

		/// <summary>
		/// A copy with the secret values encrypted for the current user; it is written to the
		/// registry saved status and read back through the isModify constructor.
		/// </summary>
		public XElement GlobalEncrypted { get { return Protect(DataProtectionScope.CurrentUser); } }

		/// <summary>
		/// A copy with the secret values encrypted for the machine; it goes to InstallInfo.xml and
		/// the package requests, and is read back through the isModify constructor.
		/// </summary>
		public XElement GlobalProtected { get { return Protect(DataProtectionScope.LocalMachine); } }

		public static bool GlobalIs64Bit { get { return Environment.Is64BitOperatingSystem; } }

		/// <summary>
		/// Display names of the setup types, filled by the setup type page; not saved.
		/// </summary>
		public Dictionary<string, string> GlobalSetupTypesStrings { get; private set; }

		/// <summary>
		/// A snapshot of the Custom_* attributes by full attribute name; a missing key reads null.
		/// </summary>
		public Hashtable CustomPropertiesDictionary
		{
			get
			{
				var custom = new Hashtable();
				foreach (XAttribute attribute in _global.Attributes().Where(a => a.Name.LocalName.StartsWith(CustomPrefix, StringComparison.Ordinal)))
				{
					custom[attribute.Name.LocalName] = attribute.Value;
				}
				return custom;
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// True when any '|' item of setupTypes equals one of the '|' items of GlobalSetupType,
		/// ignoring case and surrounding blanks.
		/// </summary>
		public bool IsCurrentSetupType(string setupTypes)
		{
			if (string.IsNullOrEmpty(setupTypes) || string.IsNullOrEmpty(GlobalSetupType))
			{
				return false;
			}
			string[] current = GlobalSetupType.Split('|').Select(s => s.Trim()).ToArray();
			return setupTypes.Split('|').Any(s => current.Contains(s.Trim(), StringComparer.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Sets every attribute of the element (a SetGlobalProp query from a broker request) on
		/// the store; isModify as in the constructor.
		/// </summary>
		public void SetValueByXml(XElement values, bool isModify)
		{
			foreach (XAttribute attribute in values.Attributes())
			{
				string name = attribute.Name.LocalName;
				SetAttribute(name, isModify ? Unprotect(attribute) : attribute.Value, char.ToUpperInvariant(name[0]) + name.Substring(1));
			}
		}

		/// <summary>
		/// Empties every *ConnectionString value, so no unverified connection is used later.
		/// </summary>
		public void ResetConnectionStrings()
		{
			foreach (string name in _global.Attributes().Select(a => a.Name.LocalName).Where(n => n.EndsWith("ConnectionString", StringComparison.Ordinal)).ToList())
			{
				SetAttribute(name, string.Empty, char.ToUpperInvariant(name[0]) + name.Substring(1));
			}
		}

		/// <summary>
		/// A copy with its own element and no subscribers; it does not replace the store the
		/// PM_INST_GET_GLOBAL getter reads.
		/// </summary>
		public object Clone()
		{
			var copy = (GlobalPropertyStore)MemberwiseClone();
			copy._global = new XElement(_global);
			copy.GlobalSetupTypesStrings = new Dictionary<string, string>(GlobalSetupTypesStrings);
			copy.PropertyChanged = null;
			copy.GlobalPropChangedEvent = null;
			return copy;
		}
		#endregion

		#region Properties
		public bool CopySetupFile { get { return GetBool(); } set { Set(value); } }
		public bool CopyUninstallFile { get { return GetBool(); } set { Set(value); } }
		public bool SpecifyDBServerCheckBox { get { return GetBool(); } set { Set(value); } }
		public bool SpecifyDsdDBServerCheckBox { get { return GetBool(); } set { Set(value); } }
		public bool GlobalChangeDatabaseAccountPassword { get { return GetBool(); } set { Set(value); } }
		public bool GlobalChangeSupervisorPassword { get { return GetBool(); } set { Set(value); } }
		public bool GlobalChangeWindowsAccountPassword { get { return GetBool(); } set { Set(value); } }
		public bool GlobalCustomerExperienceProgramOptIn { get { return GetBool(); } set { Set(value); } }
		public bool GlobalDisableInstallationModification { get { return GetBool(); } set { Set(value); } }
		public bool GlobalEnableContinueOnPreupgradeFailure { get { return GetBool(); } set { Set(value); } }
		public bool GlobalEnableInstallationModification { get { return GetBool(); } set { Set(value); } }
		public bool GlobalEnablePasswordReset { get { return GetBool(); } set { Set(value); } }
		public bool GlobalEnableRetryConfigurationStep { get { return GetBool(); } set { Set(value); } }
		public bool GlobalEnableRetryPreUpgradeStep { get { return GetBool(); } set { Set(value); } }
		public bool GlobalEnableSkipConfigurationStep { get { return GetBool(); } set { Set(value); } }
		public bool GlobalEnableSkipPreUpgradeStep { get { return GetBool(); } set { Set(value); } }
		public bool GlobalHideExportKeyPage { get { return GetBool(); } set { Set(value); } }
		public bool GlobalHideImportKeyPage { get { return GetBool(); } set { Set(value); } }
		public bool GlobalInstallationRestartEnabled { get { return GetBool(); } set { Set(value); } }
		public bool GlobalIsCurrentVersionInstalled { get { return GetBool(); } set { Set(value); } }
		public bool GlobalIsDatabaseBackupEnabled { get { return GetBool(); } set { Set(value); } }
		public bool GlobalIsDsdConfigured { get { return GetBool(); } set { Set(value); } }
		public bool GlobalIsOverwritingKey { get { return GetBool(); } set { Set(value); } }
		public bool GlobalLocalUser { get { return GetBool(); } set { Set(value); } }
		public bool GlobalReportServerSelected { get { return GetBool(); } set { Set(value); } }
		public bool GlobalSQLIntegratedAuthEnabled { get { return GetBool(); } set { Set(value); } }
		public bool GlobalShowHelp { get { return GetBool(); } set { Set(value); } }
		public bool GlobalUseAdvancedEncryption { get { return GetBool(); } set { Set(value); } }
		public bool GlobalValidOperatingSystem { get { return GetBool(); } set { Set(value); } }
		public bool GlobalValidUser { get { return GetBool(); } set { Set(value); } }

		/// <summary>
		/// Null until the user has answered.
		/// </summary>
		public bool? GlobalCloudAgentAllowConnection
		{
			get { return Get() == null ? (bool?)null : GetBool(); }
			set { Set(value); }
		}

		public int GlobalDataGrowDataFile { get { return GetInt(); } set { Set(value); } }
		public int GlobalDataGrowLogFile { get { return GetInt(); } set { Set(value); } }
		public int GlobalSystemLogGrowDataFile { get { return GetInt(); } set { Set(value); } }
		public int GlobalSystemLogGrowLogFile { get { return GetInt(); } set { Set(value); } }
		public int GlobalEstimatedSize { get { return GetInt(); } set { Set(value); } }

		public Uri GlobalUrlInfoAbout
		{
			get { return string.IsNullOrEmpty(Get()) ? null : new Uri(Get(), UriKind.RelativeOrAbsolute); }
			set { Set(value == null ? null : value.OriginalString); }
		}

		public string GlobalAction { get { return Get(); } set { Set(value); } }
		public string GlobalAdvancedEncryptionKey { get { return Get(); } set { Set(value); } }
		public string GlobalAppModsConnectionString { get { return Get(); } set { Set(value); } }
		public string GlobalAppModsUserPassword { get { return Get(); } set { Set(value); } }
		public string GlobalApplicationLanguage { get { return Get(); } set { Set(value); } }
		public string GlobalApplicationLanguageID { get { return Get(); } set { Set(value); } }
		public string GlobalArchiveDir { get { return Get(); } set { Set(value); } }
		public string GlobalBackupDir { get { return Get(); } set { Set(value); } }
		public string GlobalBrandCompanyName { get { return Get(); } set { Set(value); } }
		public string GlobalBrandIonSqlPassword { get { return Get(); } set { Set(value); } }
		public string GlobalBrandPreviousCompanyName { get { return Get(); } set { Set(value); } }
		public string GlobalBrandPreviousProductName { get { return Get(); } set { Set(value); } }
		public string GlobalBrandProductFormalName { get { return Get(); } set { Set(value); } }
		public string GlobalBrandProductName { get { return Get(); } set { Set(value); } }
		public string GlobalBrandProductRangeAndFormalName { get { return Get(); } set { Set(value); } }
		public string GlobalBrandProductRangeName { get { return Get(); } set { Set(value); } }
		public string GlobalBrandProductTitle { get { return Get(); } set { Set(value); } }
		public string GlobalBrandRegistryRoot { get { return Get(); } set { Set(value); } }
		public string GlobalBrandSqlPassword { get { return Get(); } set { Set(value); } }
		public string GlobalBrandSqlUser { get { return Get(); } set { Set(value); } }
		public string GlobalBrandSystemUser { get { return Get(); } set { Set(value); } }
		public string GlobalConnectionString { get { return Get(); } set { Set(value); } }
		public string GlobalCopyright { get { return Get(); } set { Set(value); } }
		public string GlobalDBNameSuffix { get { return Get(); } set { Set(value); } }
		public string GlobalDBPassword { get { return Get(); } set { Set(value); } }
		public string GlobalDataFileLocation { get { return Get(); } set { Set(value); } }
		public string GlobalDataLogFileLocation { get { return Get(); } set { Set(value); } }
		public string GlobalDatabaseAccountPassword { get { return Get(); } set { Set(value); } }
		public string GlobalDatabaseBackupFolder { get { return Get(); } set { Set(value); } }
		public string GlobalDatabaseFolder { get { return Get(); } set { Set(value); } }
		public string GlobalDatabaseServer { get { return Get(); } set { Set(value); } }
		public string GlobalDetectedSetupType { get { return Get(); } set { Set(value); } }
		public string GlobalDisplayVersion { get { return Get(); } set { Set(value); } }
		public string GlobalDsdSqlLogOnMode { get { return Get(); } set { Set(value); } }
		public string GlobalExternalDBName { get { return Get(); } set { Set(value); } }
		public string GlobalGenericFileLocation { get { return Get(); } set { Set(value); } }
		public string GlobalIgnoreServicePackCheck { get { return Get(); } set { Set(value); } }
		public string GlobalInstallProductName { get { return Get(); } set { Set(value); } }
		public string GlobalInvalidProductFound { get { return Get(); } set { Set(value); } }
		public string GlobalInvalidSetupTypes { get { return Get(); } set { Set(value); } }
		public string GlobalInvalidUpgradeGuids { get { return Get(); } set { Set(value); } }
		public string GlobalInvalidUpgradeVersions { get { return Get(); } set { Set(value); } }
		public string GlobalIonDataConnectionString { get { return Get(); } set { Set(value); } }
		public string GlobalIonNetworkConnectionString { get { return Get(); } set { Set(value); } }
		public string GlobalLanguageSpecificCulture { get { return Get(); } set { Set(value); } }
		public string GlobalLogOn { get { return Get(); } set { Set(value); } }
		public string GlobalMaxInstallPath { get { return Get(); } set { Set(value); } }
		public string GlobalNetworkShareName { get { return Get(); } set { Set(value); } }
		public string GlobalNonInstallSetupTypes { get { return Get(); } set { Set(value); } }
		public string GlobalPreviousInstallProductName { get { return Get(); } set { Set(value); } }
		public string GlobalPreviousIonServicePack { get { return Get(); } set { Set(value); } }
		public string GlobalPreviousIonVersion { get { return Get(); } set { Set(value); } }
		public string GlobalProductGuid { get { return Get(); } set { Set(value); } }
		public string GlobalProgramFileFolder { get { return Get(); } set { Set(value); } }
		public string GlobalPublisher { get { return Get(); } set { Set(value); } }
		public string GlobalRegionalSetting { get { return Get(); } set { Set(value); } }
		public string GlobalRegistryUninstallRoot { get { return Get(); } set { Set(value); } }
		public string GlobalReportServer { get { return Get(); } set { Set(value); } }
		public string GlobalReportServerInstanceName { get { return Get(); } set { Set(value); } }
		public string GlobalReportServerMachineName { get { return Get(); } set { Set(value); } }
		public string GlobalReportServerVirtualDir { get { return Get(); } set { Set(value); } }
		public string GlobalSQLEdition { get { return Get(); } set { Set(value); } }
		public string GlobalSQLIntegratedAuthPassword { get { return Get(); } set { Set(value); } }
		public string GlobalSQLIntegratedAuthUserFullyQualifiedName { get { return Get(); } set { Set(value); } }
		public string GlobalSQLIntegratedAuthUserName { get { return Get(); } set { Set(value); } }
		public string GlobalSecondaryVirtualRoot { get { return Get(); } set { Set(value); } }
		public string GlobalSecurityKeyFilename { get { return Get(); } set { Set(value); } }
		public string GlobalServerType { get { return Get(); } set { Set(value); } }
		public string GlobalSetupPath { get { return Get(); } set { Set(value); } }
		public string GlobalSetupType { get { return Get(); } set { Set(value); } }
		public string GlobalSqlLogOnMode { get { return Get(); } set { Set(value); } }
		public string GlobalSqlType { get { return Get(); } set { Set(value); } }
		public string GlobalSupervisorName { get { return Get(); } set { Set(value); } }
		public string GlobalSupervisorPassword { get { return Get(); } set { Set(value); } }
		public string GlobalSupportedLanguages { get { return Get(); } set { Set(value); } }
		public string GlobalSystemDatabaseLogOn { get { return Get(); } set { Set(value); } }
		public string GlobalSystemDatabasePassword { get { return Get(); } set { Set(value); } }
		public string GlobalSystemDatabaseServer { get { return Get(); } set { Set(value); } }
		public string GlobalSystemDriveFolder { get { return Get(); } set { Set(value); } }
		public string GlobalSystemLogDataLocation { get { return Get(); } set { Set(value); } }
		public string GlobalSystemLogLocation { get { return Get(); } set { Set(value); } }
		public string GlobalUpgradeFromRegKey { get { return Get(); } set { Set(value); } }
		public string GlobalUserName1 { get { return Get(); } set { Set(value); } }
		public string GlobalUserName2 { get { return Get(); } set { Set(value); } }
		public string GlobalUserName3 { get { return Get(); } set { Set(value); } }
		public string GlobalUserPassword1 { get { return Get(); } set { Set(value); } }
		public string GlobalUserPassword2 { get { return Get(); } set { Set(value); } }
		public string GlobalUserPassword3 { get { return Get(); } set { Set(value); } }
		public string GlobalValidUpgradeGuids { get { return Get(); } set { Set(value); } }
		public string GlobalValidUpgradeServicePack { get { return Get(); } set { Set(value); } }
		public string GlobalValidUpgradeServicePacks { get { return Get(); } set { Set(value); } }
		public string GlobalValidUpgradeVersions { get { return Get(); } set { Set(value); } }
		public string GlobalVirtualRoot { get { return Get(); } set { Set(value); } }
		public string GlobalWindowsAccountPassword { get { return Get(); } set { Set(value); } }
		#endregion

		#region Private
		private static string AttributeName(string propertyName)
		{
			return char.ToLowerInvariant(propertyName[0]) + propertyName.Substring(1);
		}

		private object GetGlobalValue(string attributeName)
		{
			XAttribute attribute = _global.Attribute(attributeName);
			return attribute == null ? null : attribute.Value;
		}

		private string Get([CallerMemberName] string propertyName = null)
		{
			return (string)GetGlobalValue(AttributeName(propertyName));
		}

		private bool GetBool([CallerMemberName] string propertyName = null)
		{
			bool value;
			bool.TryParse(Get(propertyName), out value);
			return value;
		}

		private int GetInt([CallerMemberName] string propertyName = null)
		{
			int value;
			int.TryParse(Get(propertyName), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
			return value;
		}

		private void Set(bool? value, [CallerMemberName] string propertyName = null)
		{
			Set(value.HasValue ? XmlConvert.ToString(value.Value) : null, propertyName);
		}

		private void Set(int value, [CallerMemberName] string propertyName = null)
		{
			Set(XmlConvert.ToString(value), propertyName);
		}

		private void Set(string value, [CallerMemberName] string propertyName = null)
		{
			SetAttribute(AttributeName(propertyName), value, propertyName);
		}

		/// <summary>
		/// Null removes the attribute. Handlers run after the value is stored.
		/// </summary>
		private void SetAttribute(string attributeName, string value, string propertyName)
		{
			_global.SetAttributeValue(attributeName, value);
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			GlobalPropChangedEvent?.Invoke(this, new XElementArgs(new XElement("GlobalPropChanged",
				new XAttribute("PropertyName", attributeName),
				new XAttribute("PropertyValue", value ?? string.Empty))));
		}

		private XElement Protect(DataProtectionScope scope)
		{
			var copy = new XElement(_global);
			foreach (XAttribute attribute in copy.Attributes().Where(a => SecretAttribute.IsMatch(a.Name.LocalName) && a.Value.Length > 0))
			{
				attribute.Value = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(attribute.Value), null, scope));
			}
			return copy;
		}

		/// <summary>
		/// A secret value that neither scope decrypts (a plain value, as in an admin-install file)
		/// is kept as it is.
		/// </summary>
		private static string Unprotect(XAttribute attribute)
		{
			if (!SecretAttribute.IsMatch(attribute.Name.LocalName) || attribute.Value.Length == 0)
			{
				return attribute.Value;
			}
			foreach (DataProtectionScope scope in new[] { DataProtectionScope.CurrentUser, DataProtectionScope.LocalMachine })
			{
				try
				{
					return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(attribute.Value), null, scope));
				}
				catch (FormatException)
				{
					break;
				}
				catch (CryptographicException)
				{
				}
			}
			return attribute.Value;
		}
		#endregion
	}
}
