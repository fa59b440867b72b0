/*
 * Starts the WPF installer: reads the command line, loads and localizes the setup XML, then picks
 * one of three startup paths: an admin install from a given file, the resume of an interrupted
 * install saved in the registry, or a fresh run that checks prerequisites and offers reconfigure,
 * uninstall or similar actions when the same product is already installed. Methods share state
 * through the Application Properties keys MainPath, ConfigXml, ConfigXmlFile, GlobalProp,
 * SavedStatus and AdminInstall, and through the StartupOK flag. ConfigXml must be stored before
 * the resume, default and registry helpers run, because they all read it from Properties. The
 * resume record is kept as the SavedStatus value under HKLM
 * SOFTWARE\{CompanyName}\Installer\{ProductGuid}. SaveStatusToRegistry writes it, ReadSavedStatus
 * reads it, and RemoveSavedStatus deletes it.
 */
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Microsoft.Win32;
using Installer.InstallTools;
using Installer.InstallTools.Utility;

namespace Installer
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App
	{
		#region Private Variable
		/// <summary>
		/// Written as a side effect by IsUpgradableVersionInstalled whenever the product's
		/// uninstall key opens, and read by the upgrade branch of SetGlobalByDefault. It is
		/// therefore only meaningful after IsUpgradable has run.
		/// </summary>
		private string _installLocation;
		#endregion

		#region Public Methods
		/// <summary>
		/// Startup paths that give up set this to false and return. None of the methods here close
		/// the application themselves.
		/// </summary>
		public bool StartupOK = true;
		#endregion
		#region Form Events
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			// Registered first, so that exceptions thrown anywhere later in startup still reach
			// the FATAL log.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			String ConfigXmlFileNameNoPath = null;
			// This returns false only when a recognised argument key has no value after it.
			// Startup then ends before the log attributes and config are set up.
			if (!ParseCommandLine(e, out ConfigXmlFileNameNoPath))
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Application_Startup exit at ParseCommandLine fail");
				return;
			}
			SetLogSystemMainAttributes();

			// Config file names are resolved against the folder holding the executable, not the
			// working directory. For example, the arguments "ConfigXml Custom.xml" load Custom.xml
			// from that folder; with no arguments, Setup.xml is loaded.
			string MainPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			Properties["MainPath"] = MainPath;
			String configFileFullName = null;
			if (ConfigXmlFileNameNoPath is null)
			{
				configFileFullName = Path.Combine(MainPath, "Setup.xml");
			}
			else
			{
				configFileFullName = Path.Combine(MainPath, ConfigXmlFileNameNoPath);
			}
			// ReadConfigxml turns any load failure into null instead of throwing, so the null
			// check below covers missing and malformed files alike.
			XElement xConfigXml = ReadConfigxml(configFileFullName);
			if (xConfigXml is null)
			{
				MessageBox.Show(LocalizationString.GetGeneralString("CannotFindConfigXml", configFileFullName));
				StartupOK = false;
				return;
			}
			// Log options come from the LogOption element of the file as loaded, before any
			// resource strings are substituted.
			GlobalLog.SetLogOptionBySetupXml(xConfigXml.Element(XName.Get("LogOption")));
			//the localization must be exectued at the beginning
			var localization = new XmlTextLocalizer(InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
			// Everything downstream reads this localized copy. The file path is stored as well, so
			// that SetLanguage can reload and re-localize the file when the culture changes.
			xConfigXml = localization.SubstituteResourceStrings(xConfigXml);
			Properties["ConfigXml"] = xConfigXml;
			Properties["ConfigXmlFile"] = configFileFullName;

			GlobalLog.Log(GlobalLog.LogLevel.DEBUG, "ConfigXmlFileNameNoPath is {0}", ConfigXmlFileNameNoPath);
			GlobalLog.Log(GlobalLog.LogLevel.DEBUG, "MainEXEPath is {0}", MainPath);
			GlobalLog.Log(GlobalLog.LogLevel.DEBUG, "configFileFullName is {0}", configFileFullName);

			// create the ViewModelLocator resource, make it available to view elements
			ViewModel.ViewModelLocator locator = new ViewModel.ViewModelLocator();
			// Added before HiddenWindow or any dialog is constructed, so views resolving "Locator"
			// find it.
			Resources.Add("Locator", locator);

			HiddenWindow hW = new HiddenWindow();

			// Admin mode takes its saved status from the file named on the command line. It skips
			// the registry resume check, the prerequisite check and the installed-product check.
			if (Properties["AdminInstall"] != null)
			{
				var filename = Properties["AdminInstall"] as string;
				if (! File.Exists(filename))
				{
					GlobalLog.Log(this, GlobalLog.LogLevel.FATAL, string.Format("This is a admin mode installation, but the AdminInstallXmlFile cannot be found, file name is {0}. Now shutdown", filename));
					StartupOK = false;
					GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Application_Startup exit");
					return;
				}
				// A malformed file makes Parse throw. There is no catch here, so the exception
				// reaches the unhandled-exception logger.
				XElement xAdmin = XElement.Parse(File.ReadAllText(filename));
				
				Properties["SavedStatus"] = xAdmin;
				SetGlobalBySavedStatus(xAdmin);
				GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Application_Startup exit, at AdminInstall mode");
				return;
			}

			///the following part is for intall

			//=================================================================
			//Step 1: Try to read previous installation record.
			//When there is a previous installation record, it's either uninstall or resume the last install operation.
			//depends user's choice
			//when there is no previous installation record, it's a fresh installation.
			//=================================================================

			XElement xSavedStatus = ReadSavedStatus(xConfigXml);

			// A saved status means an earlier run stopped part way. Whether it is offered for
			// resume depends on the point-of-no-return check below.
			if (xSavedStatus != null)
			{
				// For legacy reasons, the user language selection is only
				// done when the RunSetup(...) method is called. In this case it is
				// not ideal become we support resuming installations and changing
				// languages part way through.
				// This change forces the language from the interrupted install.
				// There are other ways to do this, but this is the least intrusive.
				SetGlobalBySavedStatus(xSavedStatus);

				// SetGlobalBySavedStatus has just stored GlobalProp, so the language of the
				// interrupted run is available here.
				GlobalPropertyStore prop = (Properties["GlobalProp"] as GlobalPropertyStore);
				if (prop != null && !string.IsNullOrEmpty(prop.GlobalApplicationLanguage))
				{
					SetLanguage(prop.GlobalApplicationLanguage);
				}

				bool passedPointOfNoReturn;
				// This must run after ConfigXml is stored, because the point-of-no-return check
				// reads the FlowControl pages from it.
				String resumePointInfo = GetResumePointInfo(xSavedStatus, out passedPointOfNoReturn);

				// Before the point of no return, the user chooses to resume, restart or cancel.
				// After it, the saved status is applied without asking.
				if (!passedPointOfNoReturn)
				{
					GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "The resume status has not passed Point-of-no-return", xSavedStatus);

					RunResumeDialog(xSavedStatus, resumePointInfo);
					GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Application_Startup exit, Resume from last point");
					// The return also skips the prerequisite and installed-product checks below
					// for every choice in the resume dialog.
					return;
				}
				else
				{
					GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "The resume status has passed Point-of-no-return", xSavedStatus);
					Properties["SavedStatus"] = xSavedStatus;
					SetGlobalBySavedStatus(xSavedStatus);
				}
			}
			else
			{
				// No resume record exists, so global properties are built from the configuration
				// and any existing install found in the registry.
				SetGlobalByDefault(xConfigXml);
			}

			XElement xBranding = xConfigXml.Element("Branding");
			string errorMsg;
			// The product library fills errorMsg with the names of the missing prerequisites. An
			// exception from loading that library is not caught here.
			if (!IsPlatformPresent(xBranding, out errorMsg))
			{
				MessageBox.Show(String.Concat("Unable to continue installing product - One or more prerequisites are missing\n", errorMsg), "Install Aborted", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
				StartupOK = false;
				return;
			}
			//=================================================================
			//Step 5: When current version of product is not installed in this system before, it's a fresh installation, nothing need to be processed.
			//When current version is already installed, it's uninstall or an install over.  
			//=================================================================
			if (IsCurrentProductInstalled(xBranding))
			{
				//=================================================================
				//Step 6: Due to the options that allow selection of languages, it must set the
				//language at this point.
				//the language is stored in InstallInfo.xml. we have to take the following sub-steps:
				//     1)IsCurrentProductInstalled(xBranding) has read the InstallInfo.xml for product code
				//     2)Read the language setting from InstallInfo.xml
				//     3)set the language
				//=================================================================
				string language = GetLanguageFromInstallInfo();
				// An empty result means no language could be read, and the current culture is
				// kept.
				if (!string.IsNullOrEmpty(language))
				{
					SetLanguage(language);
				}
				// The user's choice in this dialog sets GlobalProp, SavedStatus and StartupOK for
				// the rest of the run.
				RunReconfigUninstallDialog(xConfigXml);
			}
			// Reached on the fresh-install path too, not only after the reconfigure or uninstall
			// dialog.
			GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Application_Startup exit. ReConfig or Uninstall");
		}

		/// <summary>
		/// Uses the current UI culture as the application language when Branding has
		/// SetDefaultLanguageInfo set to true.
		/// </summary>
		private void SetApplicationLanguageProperties(XElement xBranding)
		{
			bool setDefaultLanguageInfo;
			// A missing or non-boolean SetDefaultLanguageInfo leaves the flag false.
			Boolean.TryParse(GetBrandingInfo(xBranding, "SetDefaultLanguageInfo", "false"), out setDefaultLanguageInfo);
			// Do we need to add the current user's language
			// These elements will not be populated when reconfiguring
			if (setDefaultLanguageInfo)
			{
				var globalProperties = (GlobalPropertyStore)Properties["GlobalProp"] ?? new GlobalPropertyStore();
				// Stores the culture name, for example "en-US", and its LCID as a decimal string,
				// for example "1033".
				globalProperties.GlobalApplicationLanguage = CultureInfo.CurrentUICulture.Name;
				globalProperties.GlobalApplicationLanguageID = CultureInfo.CurrentUICulture.LCID.ToString();
			}
		}

		/// <summary>
		/// Only logs the exception; the handler cannot stop the process from terminating.
		/// </summary>
		private void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject != null)
			{
				GlobalLog.Log("Application", GlobalLog.LogLevel.FATAL, string.Format("An unhandled exception occurred. {0}", e.ExceptionObject));
			}
			else
			{
				GlobalLog.Log("Application", GlobalLog.LogLevel.FATAL, "An unhandled exception occurred. The exception object was null.");
			}
		}
		#endregion

		#region Private Class
		/// <summary>
		/// Attaches the OS, CLR, command line and assembly identity to the log, so every entry can
		/// be matched to its environment.
		/// </summary>
		private void SetLogSystemMainAttributes()
		{
			GlobalLog.AddLogAttribute("OSPlatform", Environment.OSVersion.Platform.ToString());
			GlobalLog.AddLogAttribute("OSServicePack", Environment.OSVersion.ServicePack.ToString());
			GlobalLog.AddLogAttribute("OSVersionString", Environment.OSVersion.VersionString);
			GlobalLog.AddLogAttribute("DotNET_CLR_Version", Environment.Version.ToString());
			GlobalLog.AddLogAttribute("RunningCommandLine", Environment.CommandLine);
			GlobalLog.AddLogAttribute("AssemblyInfo", Assembly.GetExecutingAssembly().FullName);
		}

		/// <summary>
		/// Builds the text for the resume dialog from the saved DateTime attribute and the step
		/// names, and separately decides whether the saved step is past the point of no return. A
		/// missing FlowControl element throws inside the try; the flag then stays false and the
		/// text is returned as far as it was built.
		/// </summary>
		private string GetResumePointInfo(XElement xSavedStatus, out bool PassedPointOfNoReturn)
		{
			PassedPointOfNoReturn = false;
			string resumePointInfo = String.Empty;
			try
			{
				XAttribute tsAttribute = xSavedStatus.Attribute(XName.Get("DateTime"));
				XElement xSavedFlowControl = xSavedStatus.Element(XName.Get("FlowControl"));
				XElement xCurrentStepUIName = xSavedFlowControl.Element(XName.Get("CurrentStepUIName"));
				XElement xCurrentSubStepUIName = xSavedFlowControl.Element(XName.Get("CurrentSubStepUIName"));
				XElement xCurrentStepNumber = xSavedFlowControl.Element(XName.Get("CurrentStepNumber"));
				
				// Reads ConfigXml from Properties, so this method must not be called before
				// Application_Startup stores it.
				PassedPointOfNoReturn = hasPassedPointOfNoReturn(xCurrentStepNumber, Properties["ConfigXml"] as XElement);

				if (tsAttribute != null)
				{
					// The leading blank lines are removed again by the Trim in RunResumeDialog.
					resumePointInfo += string.Format("\r\n\r\n " + InstResources.ResourceStrings.Timeoflastinstall + ": {0}\r\n", tsAttribute.Value);
				}

				if (xCurrentStepUIName != null)
				{
					resumePointInfo += string.Format(InstResources.ResourceStrings.Stoppedatmainstep + ": {0}\r\n", xCurrentStepUIName.Value);
				}
				if (xCurrentSubStepUIName != null)
				{
					resumePointInfo += string.Format(InstResources.ResourceStrings.Stoppedatsubstep + ": {0}\r\n", xCurrentSubStepUIName.Value);
				}
			}
			catch (Exception ex)
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, string.Format("GetResumePointInfo has exception: {0}", ex.Message), xSavedStatus);
			}

			return resumePointInfo;
		}

		/// <summary>
		/// Clears both copies of the resume record, the one in memory and the one in the registry,
		/// so neither can be applied later in this run.
		/// </summary>
		private void ResetIntallerState()
		{
			Properties["SavedStatus"] = null;
			RemoveSavedStatus();
		}

		/// <summary>
		/// Resume applies the saved status and marks PrevInstall. Start discards it and rebuilds
		/// defaults. Any other result, including closing the window, cancels startup but keeps the
		/// registry record.
		/// </summary>
		private void RunResumeDialog(XElement xSavedStatus, string resumePointInfo)
		{
			ResumeWindow resumeWindow = new ResumeWindow();

			resumeWindow.StartButton.IsEnabled = true;
			resumeWindow.DescriptionText.Text = resumePointInfo.Trim();
			resumeWindow.ShowDialog();
			if (resumeWindow.result == ResumeWindow.Result.Resume)
			{
				// PrevInstall is set only on the Resume choice.
				PrevInstall = true;
				GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "The installer found an incomplete install. The user chose to resume the previous install from the saved status. See attached xSaveStatus from the registry.", xSavedStatus);
				Properties["SavedStatus"] = xSavedStatus;
				SetGlobalBySavedStatus(xSavedStatus);
			}
			else if (resumeWindow.result == ResumeWindow.Result.Start)
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "The installer found an incomplete install. The user chose not to resume the previous install from the saved status. The saved status will be removed. See attached xSaveStatus from the registry.", xSavedStatus);
				// The saved status is deleted before the defaults are rebuilt, so a later
				// SaveStatusToRegistry starts a fresh record.
				ResetIntallerState();
				SetGlobalByDefault(Properties["ConfigXml"] as XElement);
			}
			else
			{

				GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "The installer found an incomplete install. The user cancelled the operation. The saved status is preserved. See attached xSaveStatus from the registry.", xSavedStatus);
				// The registry key is left in place, so the next run offers the same resume choice
				// again.
				StartupOK = false;
			}
		}

		/// <summary>
		/// Loads the product library named in Branding (by default ProductInstallLib with type
		/// Installer.ProductLib.ProductInstallLib), creates an instance by reflection and calls the
		/// named public method on it. Load, creation and invoke errors are not caught here, so each
		/// caller decides how to handle them.
		/// </summary>
		private object InvokeProductSpecificMethod(XElement xBranding, string methodName, object[] parameters)
		{
			string assemblyName = GetBrandingInfo(xBranding, "ProductAssemblyName", "ProductInstallLib");
			string assemblyType = GetBrandingInfo(xBranding, "ProductAssemblyType", "Installer.ProductLib.ProductInstallLib");
			var objProductInstallLib = Activator.CreateInstance(assemblyName, assemblyType).Unwrap();
			Type productInstallLibType = objProductInstallLib.GetType();
			// GetMethod returns null for an unknown name, which makes the following Invoke throw a
			// NullReferenceException.
			var methodInfo = productInstallLibType.GetMethod(methodName);
			return methodInfo.Invoke(objProductInstallLib, parameters);
		}

		private bool IsPlatformPresent(XElement xBranding, out string errorMessage)
		{
			errorMessage = "";
			// Arguments are passed in an array because reflection copies out and ref results back
			// into it. The message is read from slot 1 afterwards.
			object[] paramaters = { Properties, errorMessage };
			// Convert.ToBoolean turns a null return into false.
			bool isinstalled = Convert.ToBoolean(InvokeProductSpecificMethod(xBranding, "IsPlatformPresent", paramaters));
			errorMessage = paramaters[1] as string;
			return isinstalled;
		}

		/// <summary>
		/// Asks the product library whether this product name and display version are installed. If
		/// the library cannot be loaded or run, this returns false and clears StartupOK instead of
		/// throwing.
		/// </summary>
		private bool IsCurrentProductInstalled(XElement xBranding)
		{
			var result = false;

			try
			{
				string ProductName = GetBrandingInfo(xBranding, "InstallProductName", string.Empty);
				string DisplayVersion = GetBrandingInfo(xBranding, "DisplayVersion", string.Empty);
				result = Convert.ToBoolean(InvokeProductSpecificMethod(xBranding, "IsProductInstalled", new object[] { Properties, ProductName, DisplayVersion }));
			}
			catch (Exception)
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.FATAL, "Unable to load or execute critical assembly.  Can not continue with installation.");
				StartupOK = false;
			}

			return result;
		}

		/// <summary>
		/// Follows the uninstall registry key to InstallInfo.xml and returns its
		/// globalApplicationLanguage attribute. Each missing piece (GlobalProp, key, file or
		/// attribute) gives an empty string.
		/// </summary>
		private String GetLanguageFromInstallInfo()
		{
			GlobalPropertyStore globalProp = (GlobalPropertyStore)Properties["GlobalProp"];
			if (globalProp == null)
			{
				return String.Empty;
			}
			string ProductName = globalProp.GlobalInstallProductName;
			String regPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ProductName;
			RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
			if (rk == null)
			{
				return String.Empty;
			}
			// An empty path from GetInstallInfoXmlPath makes ReadConfigxml log and return null,
			// which leads to the empty-result branch.
			var xConfigXml = ReadConfigxml(GetInstallInfoXmlPath(rk));
			if (xConfigXml == null)
			{
				return String.Empty;
			}
			return BrokerXml.GetAttributeValue(xConfigXml.Element(XName.Get("InstallGlobal")), "globalApplicationLanguage", string.Empty);
		}

		/// <summary>
		/// Shows the reconfigure/uninstall dialog only when the product's uninstall key has an
		/// UninstallString. Otherwise nothing changes except PrevInstall. Each choice either
		/// prepares GlobalProp and SavedStatus for a mode or clears StartupOK. Any exception clears
		/// StartupOK.
		/// </summary>
		private void RunReconfigUninstallDialog(XElement xConfigXml)
		{
			GlobalPropertyStore globalProp = (GlobalPropertyStore)Properties["GlobalProp"];

			try
			{
				PrevInstall = true;
				string ProductName = globalProp.GlobalInstallProductName;
				String regPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ProductName;
				RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);

				if (rk != null)
				{
					// UninstallString must be present even for choices that do not uninstall; its
					// presence is what shows this dialog.
					string installCommand = (string)rk.GetValue("UninstallString");

					if (installCommand != null)
					{
						GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "Installer will pop up a message box asking rerun config or uninstall or cancel");
						var reconfigWindow = new ReconfigUninstWindow();
						reconfigWindow.ShowDialog();
						if (reconfigWindow.result == ReconfigUninstWindow.Result.ReConfig)
						{
							// user selected to configure only
							GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "User selected re-run config");
							string installInfoXmlPath = GetInstallInfoXmlPath(rk);
							if (string.IsNullOrEmpty(installInfoXmlPath))
							{
								return;
							}
							// SaveStatusToRegistry reads this flag and writes nothing, so the
							// reconfigure, reset, export and import modes never leave a resume
							// record.
							VariableStore.Instance["SuppressGlobalPropertySave"] = "true";
							if (!ReRunConfig(installInfoXmlPath))
							{
								StartupOK = false;
								return;
							}
							// Set after ReRunConfig because SetStepNumber replaces the GlobalProp
							// store, and an action set before it would be lost.
							SetGlobalAction("Install");
							GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "Run Re-Configuration");
						}
						else if (reconfigWindow.result == ReconfigUninstWindow.Result.Uninst)
						{
							GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "Installer found the current application has been installed to this system. The uninstaller will be launched. The exec command line is " + installCommand);
							// The uninstaller runs as a separate process, and StartupOK is cleared
							// so this installer does not carry on with an install.
							RunUninstall(installCommand);
							StartupOK = false;
						}
						else if (reconfigWindow.result == ReconfigUninstWindow.Result.Modify)
						{
							GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "Installer found the current application has been installed on the system and the user has chosen the Modify option");
							// Modify starts from the beginning: the resume record is dropped,
							// defaults are rebuilt and the run is no longer treated as a previous
							// install.
							Properties["SavedStatus"] = null;
							RemoveSavedStatus();
							SetGlobalByDefault(Properties["ConfigXml"] as XElement);
							PrevInstall = false;
						}
						else if (reconfigWindow.result == ReconfigUninstWindow.Result.ResetPassword)
						{
							GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "User selected password reset");
							RemoveSavedStatus();
							var installXmlPath = GetInstallInfoXmlPath(rk);
							if (string.IsNullOrEmpty(installXmlPath))
							{
								return;
							}
							VariableStore.Instance["SuppressGlobalPropertySave"] = "true";
							// The result of SetPasswordResetMode is not checked; it returns true
							// regardless.
							SetPasswordResetMode(installXmlPath);
						}
						else if (reconfigWindow.result == ReconfigUninstWindow.Result.ExportSystemKey)
						{
							GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "User selected system key export");
							RemoveSavedStatus();
							var installXmlPath = GetInstallInfoXmlPath(rk);
							if (string.IsNullOrEmpty(installXmlPath))
							{
								return;
							}
							VariableStore.Instance["SuppressGlobalPropertySave"] = "true";
							SetExportKeyMode(installXmlPath);
						}
						else if (reconfigWindow.result == ReconfigUninstWindow.Result.ImportSystemKey)
						{
							GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "User selected system key export");
							RemoveSavedStatus();
							var installXmlPath = GetInstallInfoXmlPath(rk);
							if (string.IsNullOrEmpty(installXmlPath))
							{
								return;
							}
							VariableStore.Instance["SuppressGlobalPropertySave"] = "true";
							SetImportKeyMode(installXmlPath);
						}
						else
						{
							GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "Installer found the current application has been installed to this system. User canceled the installation");

							// This covers cancel and any dialog result not handled above.
							StartupOK = false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// A failure here leaves the installed product's state unknown, so startup stops.
				GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "Caught exception: " + ex.Message);
				StartupOK = false;
			}

		}

		/// <summary>
		/// Builds {InstallLocation}\Uninst_{GlobalInstallProductName}\InstallInfo.xml from the
		/// uninstall key. For example, the location C:\Apps\Prod and the name P give
		/// C:\Apps\Prod\Uninst_P\InstallInfo.xml. On failure it shows an error, clears StartupOK
		/// and returns an empty string, which callers test with IsNullOrEmpty.
		/// </summary>
		public string GetInstallInfoXmlPath(RegistryKey rk)
		{
			var globalProp = (GlobalPropertyStore)Properties["GlobalProp"];
			var installLocation = (string)rk.GetValue("InstallLocation", string.Empty);
			if (String.IsNullOrEmpty(installLocation))
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "The installation is corrupted. Cannot find InstallLocation from the uninstall registry");
				MessageBox.Show(LocalizationString.GetGeneralString("PreviousInstallError"), globalProp.GlobalBrandProductTitle, MessageBoxButton.OK);
				StartupOK = false;
				return string.Empty;
			}

			var installInfoXmlPath = Path.Combine(installLocation + "\\Uninst_" + globalProp.GlobalInstallProductName, "InstallInfo.xml");
			if (!File.Exists(installInfoXmlPath))
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "The installation is corrupted. Cannot find InstallInfo.xml at" + installInfoXmlPath);
				MessageBox.Show(LocalizationString.GetGeneralString("PreviousInstallError"), globalProp.GlobalBrandProductTitle, MessageBoxButton.OK);
				StartupOK = false;
				return string.Empty;
			}
			return installInfoXmlPath;
		}

		private bool ParseCommandLine(StartupEventArgs e, out string ConfigXmlFileNameNoPath)
		{
			ConfigXmlFileNameNoPath = null;

			if (e.Args.Length != 0)
			{
				try
				{
					if ("AdminInstall" == e.Args[0])
					{
						Properties["AdminInstall"] = e.Args[1];
					}
					else if ("ConfigXml" == e.Args[0])
					{
						ConfigXmlFileNameNoPath = e.Args[1];
					}
					else
					{
						MessageBox.Show(LocalizationString.GetGeneralString("CommandLineExample"));
					}
				}
				catch (IndexOutOfRangeException ex)
				{
					GlobalLog.LogError(ex, "App.ParseCommandLine encountered a problem");
					MessageBox.Show(LocalizationString.GetGeneralString("CommandLineExample"));
					StartupOK = false;
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Saved step numbers are 0-based, and pageNumber becomes the 1-based position of the page
		/// just checked. Example: pages A, B, C, D with C as the point of no return. A saved step
		/// of 3 reaches C with pageNumber 3, and 3 &gt;= 3 gives true. A saved step of 2 gives 2
		/// &gt;= 3, false. A saved step of 1 leaves the loop early at C, where 2 &gt; 1.
		/// </summary>
		private static bool hasPassedPointOfNoReturn(XElement xCurrentStepNumber, XElement xConfigXml)
		{
			if (xCurrentStepNumber == null)
			{
				return false;
			}
			int currentStepNumber;
		    // A non-numeric step value is treated as not past the point of no return.
		    bool hasSucceeded = Int32.TryParse(xCurrentStepNumber.Value, out currentStepNumber);
		    if (!hasSucceeded)
		    {
		        return false;
		    }

			if (xConfigXml == null)
			{
				GlobalLog.LogError("In App.hasPassedPointOfNoReturn() the ConfigXml is null. This should not happen");
				return false;
			}

			// A missing FlowControl, PointOfNoReturn or PageName throws a NullReferenceException,
			// which the catch turns into false.
			try
			{
				XElement xXMLFlowControall = xConfigXml.Element(XName.Get("FlowControl"));
				XElement xPointOfNoReturn = xXMLFlowControall.Element(XName.Get("PointOfNoReturn"));
				int pageNumber = 0;
				foreach (XElement xPage in xXMLFlowControall.Elements(XName.Get("Page")))
				{
					if (pageNumber > currentStepNumber)
					{
						return false;
					}
					pageNumber++;
					if (xPage.Attribute(XName.Get("PageName")).Value == xPointOfNoReturn.Value.Trim())
					{
						if (currentStepNumber >= pageNumber)
						{
							return true;
						}
						else
						{
							return false;
						}
					}
				}
			}
			catch
			{
				return false;
			}
			// Reached when no Page matches the PointOfNoReturn name.
			return false;
		}

		/// <summary>
		/// Reads the page name stored in the FlowControl child called stepName, finds the element
		/// with that PageName anywhere under FlowControl, and converts it to step and sub-step
		/// indexes. Any failure returns the default page and step.
		/// </summary>
		internal StepPageItem GetStepNo(String stepName)
		{
			int stepNumber = 0;
			int subStepNumber = 0;
			var item = new StepPageItem();
			item.StepNumber = GlobalFlowControl.DefaultPageStepNumber;  // Hardcoded index for ConfigMainPage
			item.SubStepNumber = subStepNumber;
			item.PageName = GlobalFlowControl.DefaultPageName;


			XElement xConfigXml = Properties["ConfigXml"] as XElement;
			if (xConfigXml == null)
			{
				GlobalLog.LogError("ConfigureStepNo does not exist in ConfigXml. Using default.");
				return item;
			}

			try
			{
				XElement xXMLFlowControall = xConfigXml.Element(XName.Get("FlowControl"));
				XElement xConfigureStepNo = xXMLFlowControall.Element(XName.Get(stepName));
				// SingleOrDefault throws if two elements share the PageName. A missing stepName
				// element throws inside the lambda. Both cases end in the catch, which returns the
				// defaults.
				XElement xPage = xXMLFlowControall.Descendants().SingleOrDefault(p => p.Attribute(XName.Get("PageName")) != null && p.Attribute(XName.Get("PageName")).Value == xConfigureStepNo.Value);
				if (xPage == null)
				{
					return item;
				}

				// If the page is not found among the top-level Pages or their SubPages, the
				// default step is used with sub-step 0.
				if (!FindPageStepNumber(xPage, xXMLFlowControall, out stepNumber, out subStepNumber))
				{
					stepNumber = GlobalFlowControl.DefaultPageStepNumber;  // Hardcoded index for ConfigMainPage
					subStepNumber = 0;
				}
				item.StepNumber = stepNumber;
				item.SubStepNumber = subStepNumber;
				item.PageName = xConfigureStepNo.Value;
			}
			catch
			{
				return item;
			}
			return item;
		}

		/// <summary>
		/// Walks the top-level Pages in order. A matching Page gives its index and its first
		/// visible SubPage. A matching SubPage gives its parent's index and its own position.
		/// Example: pages P0 (S0, S1) and P1 (T0, T1, T2) with target T2 give (1, 2).
		/// </summary>
		private bool FindPageStepNumber(XElement pageNode, XElement xFlowControl, out int pageStepIndex, out int pageSubStepIndex)
		{
			bool found = false;
			pageStepIndex = 0;
			pageSubStepIndex = 0;
			// A Page with no PageName attribute throws at the comparison below; GetStepNo catches
			// this.
			string pageName = pageNode.Attribute(XName.Get("PageName")).Value;
			foreach (var page in xFlowControl.Elements(XName.Get("Page")))
			{
				if (page.Attribute(XName.Get("PageName")).Value == pageName)
				{
					pageSubStepIndex = FindFirstVisibleSubStepIndex(page);
					found = true;
					break;
				}

				if (page.HasElements)
				{
					var xSubpages = page.Elements(XName.Get("SubPage"));
					// Reset for each Page, so a partial count from a page without a match does not
					// carry over.
					pageSubStepIndex = 0;
					foreach (XElement xSubpage in xSubpages)
					{
						if (xSubpage.Attribute(XName.Get("PageName")) != null && xSubpage.Attribute(XName.Get("PageName")).Value.Trim() == pageNode.Attribute(XName.Get("PageName")).Value.Trim())
						{
							found = true;
							break;
						}
						pageSubStepIndex++;
					}
				}
				if (found) { break; }
				pageStepIndex++;
			}
			return found;
		}

		/// <summary>
		/// Returns the position of the first SubPage whose condition passes. If none passes, it
		/// returns the SubPage count, one past the last index: three hidden SubPages give 3, and a
		/// Page with no SubPages gives 0.
		/// </summary>
		private int FindFirstVisibleSubStepIndex(XElement xPage)
		{
			int visibleSubstepIndex = 0;
			foreach (var xSubpage in xPage.Elements(XName.Get("SubPage")))
			{
				if (GlobalFlowControl.CheckPageCondition(xSubpage.Attribute(XName.Get("PageName")).Value))
				{
					return visibleSubstepIndex;
				}
				visibleSubstepIndex++;
			}
			return visibleSubstepIndex;
		}

		/// <summary>
		/// Splits the uninstall command just after "UninstallLauncher.exe" plus one character. For
		/// "\"C:\X\UninstallLauncher.exe\" /u" the path ends at the closing quote and the arguments
		/// are " /u". Start failures are only logged.
		/// </summary>
		private void RunUninstall(string unInstallString)
		{
			try
			{
				string preExeString = "UninstallLauncher.exe";
				var indexPos = unInstallString.IndexOf(preExeString) + preExeString.Length + 1;
				string uninstallFilePath = unInstallString.Substring(0, indexPos);
				string uninstallFileArgs = unInstallString.Substring(indexPos, unInstallString.Length - indexPos);
				var startInfo = new ProcessStartInfo(uninstallFilePath, uninstallFileArgs);
				GlobalLog.Log(this, GlobalLog.LogLevel.INFO, string.Format("ready to run uninstall. EXE is {0}, ARGS are {1}", uninstallFilePath, uninstallFileArgs));
				Process.Start(startInfo);

			}
			catch (Exception ex)
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "Uninstaller startup has exception: " + ex.ToString());
			}

		}

		/// <summary>
		/// Reconfiguration reuses the step machinery, positioned at the page named by the
		/// ConfigureStepName element.
		/// </summary>
		private bool ReRunConfig(string InstallInfoXmlFileName)
		{
			return SetStepNumber("ConfigureStepName", InstallInfoXmlFileName);
		}

		/// <summary>
		/// Reads the resume record from HKLM SOFTWARE\{CompanyName}\Installer\{ProductGuid}.
		/// Missing branding values or a missing key give null. A missing or unparsable SavedStatus
		/// value throws into the catch, which also gives null.
		/// </summary>
		private XElement ReadSavedStatus(XElement xConfigXml)
		{
			try
			{
				XElement xBranding = xConfigXml.Element(XName.Get("Branding"));
				string productCode = GetBrandingInfo(xBranding, "ProductGuid", String.Empty);
				string companyName = GetBrandingInfo(xBranding, "CompanyName", String.Empty);
				if (String.IsNullOrEmpty(productCode) || String.IsNullOrEmpty(companyName))
				{
					return null;
				}

				string savedStatusKeyPath = string.Format("SOFTWARE\\{0}\\Installer\\{1}", companyName, productCode);

				RegistryKey db = Registry.LocalMachine.OpenSubKey(savedStatusKeyPath);
				if (db == null)
				{
					return null;
				}
				string sSavedStatus = db.GetValue("SavedStatus") as string;
				// The key is closed before parsing, so a parse error does not leave it open.
				db.Close();
				return XElement.Parse(sSavedStatus);
			}

			catch (Exception ex)
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "App.ReadSavedStatus has exception:" + ex.ToString(), xConfigXml);
				return null;
			}
		}

		/// <summary>
		/// Writes the current flow position and the encrypted globals as the resume record, unless
		/// the setup type is non-installing, saving is suppressed or the run is still on step 0.
		/// For example, a GlobalSetupType of "Server|Client" with "Client" among the non-install
		/// types writes nothing.
		/// </summary>
		public void SaveStatusToRegistry()
		{
			GlobalPropertyStore globalProp = (Properties["GlobalProp"] as GlobalPropertyStore);

			if (globalProp.GlobalNonInstallSetupTypes != null && globalProp.GlobalNonInstallSetupTypes.Contains("NoSave"))
			{
				return;
			}

			if (globalProp != null && globalProp.GlobalSetupType != null && globalProp.GlobalNonInstallSetupTypes != null)
			{
				string[] allSetupTypes = globalProp.GlobalSetupType.Split('|');
				foreach (string setupType in allSetupTypes)
				{
					if (globalProp.GlobalNonInstallSetupTypes.Contains(setupType))
					{
						return;
					}
				}
			}

			bool globalPropSave = false;
			// A missing or non-boolean flag leaves saving enabled.
			string suppressGlobalPropertySavestring = VariableStore.Instance["SuppressGlobalPropertySave"];
			if (suppressGlobalPropertySavestring != null)
			{
				Boolean.TryParse(suppressGlobalPropertySavestring, out globalPropSave);
			}
			if (globalPropSave)
			{
				return;
			}
			var xGlobal = globalProp.GlobalEncrypted;
			var xFlowControl = GlobalFlowControl.GenerateSavedStatusXml();


			// A run that never left the first step is not saved, so restarting it does not trigger
			// the resume dialog.
			if (xFlowControl.Element(XName.Get("CurrentStepNumber")) != null && xFlowControl.Element(XName.Get("CurrentStepNumber")).Value == "0")
			{
				return;
			}

			// This layout, a FlowControl element, the global element and a DateTime attribute, is
			// what GetResumePointInfo and SetGlobalBySavedStatus read back.
			var xSaveStatus = new XElement(XName.Get("Status"), xFlowControl, xGlobal);
			// Formatted in the current culture and later shown as-is in the resume dialog.
			xSaveStatus.Add(new XAttribute(XName.Get("DateTime"), DateTime.Now.ToString()));
			XElement xConfigXml = Properties["ConfigXml"] as XElement;
			XElement xBranding = xConfigXml.Element(XName.Get("Branding"));
			string productCode = GetBrandingInfo(xBranding, "ProductGuid", String.Empty);
			string companyName = GetBrandingInfo(xBranding, "CompanyName", String.Empty);
			if (String.IsNullOrEmpty(productCode) || String.IsNullOrEmpty(companyName))
			{
				return;
			}
			string savedStatusKeyPath = string.Format("SOFTWARE\\{0}\\Installer\\{1}", companyName, productCode);

			// CreateSubKey opens the key, or creates it, for writing under HKLM. Exceptions from
			// it are not caught here.
			RegistryKey db = Registry.LocalMachine.CreateSubKey(savedStatusKeyPath);
			if (db == null)
			{
				return;
			}

			// RegistryKey.SetValue stores a non-primitive object as its ToString text, which
			// ReadSavedStatus later parses with XElement.Parse.
			db.SetValue("SavedStatus", xSaveStatus);
			db.Close();
		}

		/// <summary>
		/// Deletes the whole resume key. With throwOnMissingSubKey false, a missing key is not an
		/// error. Missing branding values or other registry errors are only logged.
		/// </summary>
		public void RemoveSavedStatus()
		{
			XElement xConfigXml = Properties["ConfigXml"] as XElement;
			try
			{
				XElement xBranding = xConfigXml.Element(XName.Get("Branding"));
				string productCode = GetBrandingInfo(xBranding, "ProductGuid", String.Empty);
				string companyName = GetBrandingInfo(xBranding, "CompanyName", String.Empty);
				if (String.IsNullOrEmpty(productCode) || String.IsNullOrEmpty(companyName))
				{
					throw new Exception("Product Code and Company Name cannot be found in Branding configuration.");
				}

				string savedStatusKeyPath = string.Format("SOFTWARE\\{0}\\Installer\\{1}", companyName, productCode);
				Registry.LocalMachine.DeleteSubKey(savedStatusKeyPath, false);
			}
			catch (Exception ex)
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "RemoveSavedStatus has exception: " + ex.ToString());
			}
		}

		/// <summary>
		/// Set by SetPasswordResetMode before it calls SetStepNumber, and never cleared in this
		/// class. It forces the sub-step to 0.
		/// </summary>
		private bool _resettingPasswordMode;
		/// <summary>
		/// True after a resume or when an installed product is detected; the Modify choice sets it
		/// back to false.
		/// </summary>
		public bool PrevInstall;

		/// <summary>
		/// Sets the flag before SetStepNumber so the reset page starts at its first sub-step. It
		/// always returns true, whatever SetStepNumber returns.
		/// </summary>
		private bool SetPasswordResetMode(string InstallInfoXmlFileName)
		{
			_resettingPasswordMode = true;
			SetStepNumber("ResetPasswordStepName", InstallInfoXmlFileName);
			SetGlobalAction("PasswordReset");
			return true;
		}

		private bool SetExportKeyMode(string installInfoXmlFileName)
		{
			var result = SetStepNumber("ExportSystemKeyStepName", installInfoXmlFileName);
			SetGlobalAction("ExportSystemKey");
			return result;
		}

		private bool SetImportKeyMode(string installInfoXmlFileName)
		{
			var result = SetStepNumber("ImportSystemKeyStepName", installInfoXmlFileName);
			SetGlobalAction("ImportSystemKey");
			// Only the import mode marks the run as reconfiguring in VariableStore.
			VariableStore.Instance["IsReconfiguring"] = "true";
			return result;
		}

		/// <summary>
		/// Writes to whatever store is in GlobalProp at the moment, so it must follow any call that
		/// replaces that store.
		/// </summary>
		private void SetGlobalAction(string globalAction)
		{
			var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
			globalProp.GlobalAction = globalAction;
		}
		/// <summary>
		/// Loads InstallInfo.xml and puts its InstallGlobal into GlobalProp, then applies any
		/// registry resume record. It then builds a new saved status with the step and sub-step for
		/// stepNodeName plus the InstallInfo globals, and rebuilds GlobalProp from that. The final
		/// globals therefore come from InstallInfo, not from the registry.
		/// </summary>
		private bool SetStepNumber(string stepNodeName, string installInfoXmlFileName)
		{
			var result = true;
			var xConfigXml = ReadConfigxml(installInfoXmlFileName);
			if (xConfigXml == null)
			{
				MessageBox.Show(LocalizationString.GetGeneralString("CannotFindConfigXml", installInfoXmlFileName));
				result = false;
				return result;
			}
			var xGlobal = xConfigXml.Element(XName.Get("InstallGlobal"));
			// This store is temporary, because SetGlobalBySavedStatus below replaces it.
			Application.Current.Properties["GlobalProp"] = new GlobalPropertyStore(xGlobal, true);
			var xSavedStatus = ReadSavedStatus(Properties["ConfigXml"] as XElement);
			if (xSavedStatus != null)
			{
				SetGlobalBySavedStatus(xSavedStatus);
			}
			// The step is looked up in the setup's own ConfigXml FlowControl, not in
			// InstallInfo.xml.
			var stepItem = GetStepNo(stepNodeName);
			if (_resettingPasswordMode)
			{
				stepItem.SubStepNumber = 0;
			}
			var newSavedStatus = new XElement("Status",
				new XElement("FlowControl",
				new XElement("CurrentStepNumber", stepItem.StepNumber),
				new XElement("CurrentSubStepNumber", stepItem.SubStepNumber)),
				xGlobal);
			// The new record has no UI step names and no DateTime, only the step numbers and
			// globals.
			GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "xSavedStatus is ", newSavedStatus);
			Properties["SavedStatus"] = newSavedStatus;
			SetGlobalBySavedStatus(newSavedStatus);
			return result;
		}

		/// <summary>
		/// The culture is changed on the current thread only, and the configuration file read at
		/// start (Setup.xml or the ConfigXml argument) is then reloaded and re-localized, so
		/// ConfigXml text follows the new language.
		/// </summary>
		private void SetLanguage(string language)
		{
			// This is an absolute hack - but it should not be done in code. But we use what we have
			Thread.CurrentThread.CurrentCulture = new CultureInfo(language);
			// An unknown culture name makes the CultureInfo constructor throw; only
			// FileNotFoundException is caught below.
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);

			// This is the path recorded at startup, so the command-line config file is reloaded
			// when one was given.
			string configFilePath = Properties["ConfigXmlFile"] as string;
			try
			{
				// Reloaded from disk rather than reusing ConfigXml, whose text was already
				// substituted in the previous language.
				XElement xml = XElement.Load(configFilePath);
				var localization = new XmlTextLocalizer(InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
				xml = localization.SubstituteResourceStrings(xml);
				Application.Current.Properties["ConfigXml"] = xml;
			}
			catch (FileNotFoundException ex)
			{
				GlobalLog.LogError(ex, "Missing setup.xml file. This should not happen. Application should make sure this XML file exists when starting");
			}
		}

		/// <summary>
		/// Rebuilds GlobalProp from the InstallGlobal child of a saved status. A null status leaves
		/// GlobalProp unchanged.
		/// </summary>
		private void SetGlobalBySavedStatus(XElement xSavedStatus)
		{
			if (xSavedStatus == null)
			{
				return;
			}
			var xGlobalElement = xSavedStatus.Element(XName.Get("InstallGlobal"));
			GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Get GlobalElement", xGlobalElement);
			var globalProp = new GlobalPropertyStore(xGlobalElement, true);
			GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Refresh properties after reading saved state.");
			// The saved setup path is replaced with the folder of the running executable.
			globalProp.GlobalSetupPath = Properties["MainPath"] as string;
			GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Get global", globalProp.GlobalElement);
			Application.Current.Properties["GlobalProp"] = globalProp;
			GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Global Variables are restored from saved status. Attach GlobalElement", globalProp.GlobalElement);
		}

		/// <summary>
		/// Reads the feature flags from the root of ConfigXml, then builds GlobalProp in one of
		/// three ways. If Modify is enabled for the same version, it comes from InstallInfo.xml
		/// with action Modify, or Install when modification is disabled. If an upgradable version
		/// is installed, it comes from the old InstallInfo.xml. Otherwise it comes from Branding
		/// alone. Errors are logged, and GlobalProp may be left unset.
		/// </summary>
		private void SetGlobalByDefault(XElement xConfigXml)
		{
			try
			{
				var useAdvancedEncryption = false;
				// A missing element or a non-boolean value leaves each of these flags false.
				XElement xUseAdvancedEncryption = xConfigXml.Element(XName.Get("UseAdvancedEncryption"));
				if (xUseAdvancedEncryption != null)
				{
					Boolean.TryParse(xUseAdvancedEncryption.Value, out useAdvancedEncryption);
				}

				bool promptForLogin = false;
				XElement xPromptForLogin = xConfigXml.Element(XName.Get("PromptForUserLogin"));
				if (xPromptForLogin != null)
				{
					Boolean.TryParse(xPromptForLogin.Value, out promptForLogin);
				}

				bool retryConfigurationEnabled = false;
				XElement xRetryConfigurationEnabled = xConfigXml.Element(XName.Get("EnableRetryConfigurationStep"));
				if (xRetryConfigurationEnabled != null)
				{
					Boolean.TryParse(xRetryConfigurationEnabled.Value, out retryConfigurationEnabled);
				}

				bool skipConfigurationStepEnabled = false;
				XElement xSkipConfigurationStepEnabled = xConfigXml.Element(XName.Get("EnableSkipConfigurationStep"));
				if (xSkipConfigurationStepEnabled != null)
				{
					Boolean.TryParse(xSkipConfigurationStepEnabled.Value, out skipConfigurationStepEnabled);
				}

				bool retryUpgradeEnabled = false;
				XElement xRetryUpgradeEnabled = xConfigXml.Element(XName.Get("EnableRetryPreUpgradeStep"));
				if (xRetryUpgradeEnabled != null)
				{
					Boolean.TryParse(xRetryUpgradeEnabled.Value, out retryUpgradeEnabled);
				}

				bool skipUpgradeEnabled = false;
				XElement xSkipUpgradeEnabled = xConfigXml.Element(XName.Get("EnableSkipPreUpgradeStep"));
				if (xSkipUpgradeEnabled != null)
				{
					Boolean.TryParse(xSkipUpgradeEnabled.Value, out skipUpgradeEnabled);
				}

				// The suffix is taken verbatim and is empty when the element is absent.
				string dbNameSuffix = String.Empty;
				XElement xDBNameSuffix = xConfigXml.Element(XName.Get("DBNameSuffix"));
				if (xDBNameSuffix != null)
				{
					dbNameSuffix = xDBNameSuffix.Value;
				}

				bool enablePasswordReset = false;
				XElement xEnablePasswordReset = xConfigXml.Element(XName.Get("EnablePasswordReset"));
				if (xEnablePasswordReset != null)
				{
					Boolean.TryParse(xEnablePasswordReset.Value, out enablePasswordReset);
				}

				// whether to continue the upgrade step if it has failed
				bool enableContinueOnFailure = false;
				XElement xEnableContinueOnFailure = xConfigXml.Element(XName.Get("EnableContinueOnPreupgradeFailure"));
				if (xEnableContinueOnFailure != null)
				{
					Boolean.TryParse(xEnableContinueOnFailure.Value, out enableContinueOnFailure);
				}

				XElement xBranding = xConfigXml.Element(XName.Get("Branding"));
				string installLocation;
				// Also returns the InstallLocation from the uninstall key, which the modify branch
				// needs for the InstallInfo.xml path.
				bool isModifiedEnabled = IsModifyEnabled(out installLocation, xBranding);
				GlobalPropertyStore globalProperties;
				// Disable Installation Modification
				bool disableInstallationModification;
				Boolean.TryParse(GetBrandingInfo(xBranding, "DisableModification", "false"), out disableInstallationModification);

				if (isModifiedEnabled)
				{
					// Uses Branding ProductName for the folder. For example, the location
					// C:\Apps\Prod and the ProductName P give
					// C:\Apps\Prod\Uninst_P\InstallInfo.xml.
					var installInfoXmlPath = Path.Combine(installLocation, "Uninst_" + GetBrandingInfo(xBranding, "ProductName", string.Empty), "InstallInfo.xml");
					if (!File.Exists(installInfoXmlPath))
					{
						GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "Unable to locate file: [" + installInfoXmlPath + "]");
						// Returning here skips storing GlobalProp and skips
						// SetApplicationLanguageProperties.
						return;
					}
					var installInfoXml = XElement.Load(installInfoXmlPath);
					// Modification is disabled, so the existing install's globals are reused with
					// the Install action and the Branding identity values.
					if (disableInstallationModification)
					{
						globalProperties = new GlobalPropertyStore(installInfoXml.Element(XName.Get("InstallGlobal")), true)
						{
							GlobalAction = "Install",
							GlobalSetupPath = Properties["MainPath"] as string,
							GlobalProductGuid = GetBrandingInfo(xBranding, "ProductGuid", string.Empty),
							GlobalDisableInstallationModification = disableInstallationModification,
							GlobalDisplayVersion = GetBrandingInfo(xBranding, "DisplayVersion", string.Empty),
							GlobalBrandProductTitle = GetBrandingInfo(xBranding, "ProductTitle", string.Empty),
							GlobalUseAdvancedEncryption = useAdvancedEncryption,
							GlobalEnableRetryConfigurationStep = retryConfigurationEnabled,
							GlobalEnableSkipConfigurationStep = skipConfigurationStepEnabled,
							GlobalEnableRetryPreUpgradeStep = retryUpgradeEnabled,
							GlobalEnableSkipPreUpgradeStep = skipUpgradeEnabled,
							GlobalEnablePasswordReset = enablePasswordReset,
							GlobalDBNameSuffix = dbNameSuffix,
							GlobalEnableContinueOnPreupgradeFailure = enableContinueOnFailure
						};
					}
					else
					{
						// This branch keeps the installed globals' product identity and only
						// overlays the Modify action and the feature flags.
						globalProperties = new GlobalPropertyStore(installInfoXml.Element(XName.Get("InstallGlobal")), isModify: true)
						{
							GlobalIsCurrentVersionInstalled = IsCurrentProductInstalled(xBranding),
							GlobalEnableInstallationModification = true,
							GlobalAction = "Modify",
							GlobalUseAdvancedEncryption = useAdvancedEncryption,
							GlobalEnableRetryConfigurationStep = retryConfigurationEnabled,
							GlobalEnableSkipConfigurationStep = skipConfigurationStepEnabled,
							GlobalEnableRetryPreUpgradeStep = retryUpgradeEnabled,
							GlobalEnableSkipPreUpgradeStep = skipUpgradeEnabled,
							GlobalEnablePasswordReset = enablePasswordReset,
							GlobalDBNameSuffix = dbNameSuffix,
							GlobalEnableContinueOnPreupgradeFailure = enableContinueOnFailure
						};
					}
										
					Application.Current.Properties["GlobalProp"] = globalProperties;
				}
				else if (IsUpgradable(xBranding))
				{
					// _installLocation was set by IsUpgradableVersionInstalled during the
					// IsUpgradable call just above.
					var installInfoXmlPath = Path.Combine(_installLocation, "Uninst_" + GetBrandingInfo(xBranding, "ProductName", string.Empty), "InstallInfo.xml");
					if (!File.Exists(installInfoXmlPath))
					{
						GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "Unable to locate file: [" + installInfoXmlPath + "]");
						return;
					}
					var installInfoXml = XElement.Load(installInfoXmlPath);
					globalProperties = new GlobalPropertyStore(installInfoXml.Element(XName.Get("InstallGlobal")), isModify: true)
					{
						GlobalAction = "Install",
						GlobalSetupPath = Properties["MainPath"] as string,
						GlobalProductGuid = GetBrandingInfo(xBranding, "ProductGuid", string.Empty),
						GlobalDisableInstallationModification = disableInstallationModification,
						GlobalDisplayVersion = GetBrandingInfo(xBranding, "DisplayVersion", string.Empty),
						GlobalBrandProductTitle = GetBrandingInfo(xBranding, "ProductTitle", string.Empty),
						GlobalUseAdvancedEncryption = useAdvancedEncryption,
						GlobalEnableRetryConfigurationStep = retryConfigurationEnabled,
						GlobalEnableSkipConfigurationStep = skipConfigurationStepEnabled,
						GlobalEnableRetryPreUpgradeStep = retryUpgradeEnabled,
						GlobalEnableSkipPreUpgradeStep = skipUpgradeEnabled,
						GlobalEnablePasswordReset = enablePasswordReset,
						GlobalDBNameSuffix = dbNameSuffix,
						GlobalEnableContinueOnPreupgradeFailure = enableContinueOnFailure
					};

					Application.Current.Properties["GlobalProp"] = globalProperties;
				}
				else
				{
					globalProperties = new GlobalPropertyStore()
					{
						GlobalAction = "Install",
						GlobalSetupPath = Properties["MainPath"] as string,
						GlobalProductGuid = GetBrandingInfo(xBranding, "ProductGuid", string.Empty),
						GlobalPublisher = GetBrandingInfo(xBranding, "Publisher", string.Empty),
						GlobalUrlInfoAbout = new Uri(GetBrandingInfo(xBranding, "URLInfoAbout", string.Empty), UriKind.RelativeOrAbsolute),
						GlobalDisplayVersion = GetBrandingInfo(xBranding, "DisplayVersion", string.Empty),
						GlobalInstallProductName = GetBrandingInfo(xBranding, "InstallProductName", string.Empty),
						GlobalPreviousInstallProductName = GetBrandingInfo(xBranding, "PreviousInstallProductName", string.Empty),
						GlobalRegistryUninstallRoot = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
						GlobalMaxInstallPath = GetBrandingInfo(xBranding, "MaxInstallPath", string.Empty),
						GlobalDisableInstallationModification = disableInstallationModification,
						GlobalUseAdvancedEncryption = useAdvancedEncryption,
						GlobalEnableRetryConfigurationStep = retryConfigurationEnabled,
						GlobalEnableSkipConfigurationStep = skipConfigurationStepEnabled,
						GlobalEnableRetryPreUpgradeStep = retryUpgradeEnabled,
						GlobalEnableSkipPreUpgradeStep = skipUpgradeEnabled,
						GlobalEnablePasswordReset = enablePasswordReset,
						GlobalDBNameSuffix = dbNameSuffix,
						GlobalEnableContinueOnPreupgradeFailure = enableContinueOnFailure
					};

					Properties["GlobalProp"] = globalProperties;
					// Branding globals are applied only on the fresh-install branch, after the new
					// store is in Properties.
					GlobalBranding.SetGlobalBranding();
				}

				GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "SetGlobalByDefault", globalProperties.GlobalElement);
				// Runs after GlobalProp is stored, so the default language goes into the same
				// store.
				SetApplicationLanguageProperties(xBranding);
			}
			catch (Exception ee)
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, ee.ToString());
			}
		}

		/// <summary>
		/// True only when the uninstall key exists, its EnableModify DWORD is 1, and its
		/// DisplayVersion matches Branding's, ignoring case. "2.1" against "2.1" passes and "2.0"
		/// fails, although installLocation is still set. A non-integer EnableModify makes the cast
		/// throw, which gives false.
		/// </summary>
		private bool IsModifyEnabled(out string installLocation, XElement xBranding)
		{
			string productName = GetBrandingInfo(xBranding, "ProductName", string.Empty);
			var displayVersion = GetBrandingInfo(xBranding, "DisplayVersion", string.Empty);
			string uninstLoc = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + productName;
			try
			{
				var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstLoc);

				if (rk == null)
				{
					installLocation = string.Empty;
					return false;
				}
				installLocation = (string)rk.GetValue("InstallLocation");
				var prevDisplayVersion = (string)rk.GetValue("DisplayVersion");
				GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "Modify is enabled...Setup can be restarted from the beginning");
				return (int)rk.GetValue("EnableModify", 0) == 1 && String.Compare(displayVersion, prevDisplayVersion, StringComparison.InvariantCultureIgnoreCase) == 0;
			}
			catch (Exception ex)
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Caught exception in IsRestartEnable(): " + ex.Message);
				installLocation = string.Empty;
				return false;
			}
		}

		/// <summary>
		/// UpgradableVersions is a '|' separated list, and Any stops at the first installed match.
		/// For example, "1.0|1.1" with 1.1 installed gives true.
		/// </summary>
		private bool IsUpgradable(XElement xBranding)
		{
			var xUpgradableVersions = xBranding.Element(XName.Get("UpgradableVersions"));
			if (xUpgradableVersions == null) { return false; }
			return xUpgradableVersions.Value.Split('|').Any(upgradableVersion => IsUpgradableVersionInstalled(xBranding, upgradableVersion));
		}

		/// <summary>
		/// Prefers the registry's ActualProductVersion and falls back to DisplayVersion. The
		/// comparison is ordinal, exact and case-sensitive, so "1.1" does not match "1.1.0".
		/// </summary>
		private bool IsUpgradableVersionInstalled(XElement xBranding, string version)
		{
			string productName = GetBrandingInfo(xBranding, "ProductName", string.Empty);
			string uninstLoc = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + productName;
			try
			{
				var rk = Registry.LocalMachine.OpenSubKey(uninstLoc);
				if (rk == null)
				{
					return false;
				}

				_installLocation = (string)rk.GetValue("InstallLocation");
				var prevDisplayVersion = (string)rk.GetValue("ActualProductVersion");
				if (string.IsNullOrWhiteSpace(prevDisplayVersion))
				{
					prevDisplayVersion = (string)rk.GetValue("DisplayVersion");
				}
				return String.CompareOrdinal(version, prevDisplayVersion) == 0;
			}
			catch (Exception ex)
			{
				GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "Caught exception in IsUpgradableVersionInstalled(): " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Any load or parse exception is logged as FATAL and returned as null; callers must check
		/// for null.
		/// </summary>
		private static XElement ReadConfigxml(string xmlConfigFileName)
		{
			try
			{
				return XElement.Load(xmlConfigFileName);
			}
			catch (Exception ex)
			{
				GlobalLog.Log(GlobalLog.LogLevel.FATAL, ex, "Missing XML config file '{0}'. This should not happen. Application should make sure this XML file exists when starting", xmlConfigFileName);
				return null;
			}
		}

		/// <summary>
		/// Returns the text of the named Branding child, or defaultValue when the child is absent.
		/// An empty element returns "", not the default. A null xBranding throws a
		/// NullReferenceException.
		/// </summary>
		private static string GetBrandingInfo(XElement xBranding, string name, string defaultValue)
		{
			if (xBranding.Element(XName.Get(name)) != null)
			{
				return xBranding.Element(XName.Get(name)).Value;
			}
			return defaultValue;
		}
		#endregion

	}
}
