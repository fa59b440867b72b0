//------------------------------------------------------------------------------
// Strongly-typed resource class for InstResources.ResourceStrings.resx, written in the form
// the resx code generator gives (public, so Setup and the libraries can read it).
//------------------------------------------------------------------------------

namespace InstResources
{
	using System.Globalization;
	using System.Resources;

	/// <summary>
	/// Setup's English texts; XmlTextLocalizer and LocalizationString also read keys that have no property here.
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
					resourceMan = new ResourceManager("InstResources.ResourceStrings", typeof(ResourceStrings).Assembly);
				}
				return resourceMan;
			}
		}

		public static CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		public static string Acceptlanguagechange
		{
			get { return ResourceManager.GetString("Acceptlanguagechange", resourceCulture); }
		}

		public static string AdminPrivsReq
		{
			get { return ResourceManager.GetString("AdminPrivsReq", resourceCulture); }
		}

		public static string BackPage
		{
			get { return ResourceManager.GetString("BackPage", resourceCulture); }
		}

		public static string Backuplogs
		{
			get { return ResourceManager.GetString("Backuplogs", resourceCulture); }
		}

		public static string BackupSystem
		{
			get { return ResourceManager.GetString("BackupSystem", resourceCulture); }
		}

		public static string BrokerFileMissingRequestsTag
		{
			get { return ResourceManager.GetString("BrokerFileMissingRequestsTag", resourceCulture); }
		}

		public static string BrokerHasMalformedXml
		{
			get { return ResourceManager.GetString("BrokerHasMalformedXml", resourceCulture); }
		}

		public static string BrokerRequestIsNotDefined
		{
			get { return ResourceManager.GetString("BrokerRequestIsNotDefined", resourceCulture); }
		}

		public static string Cancel
		{
			get { return ResourceManager.GetString("Cancel", resourceCulture); }
		}

		public static string CannotInstallAtDriveRoot
		{
			get { return ResourceManager.GetString("CannotInstallAtDriveRoot", resourceCulture); }
		}

		public static string CheckPendingReboot
		{
			get { return ResourceManager.GetString("CheckPendingReboot", resourceCulture); }
		}

		public static string CheckUserPrivilegesRequirement
		{
			get { return ResourceManager.GetString("CheckUserPrivilegesRequirement", resourceCulture); }
		}

		public static string ComputingSpaceRequirements
		{
			get { return ResourceManager.GetString("ComputingSpaceRequirements", resourceCulture); }
		}

		public static string ConfigRS
		{
			get { return ResourceManager.GetString("ConfigRS", resourceCulture); }
		}

		public static string ConfiguringRS
		{
			get { return ResourceManager.GetString("ConfiguringRS", resourceCulture); }
		}

		public static string ConfirmFileExit
		{
			get { return ResourceManager.GetString("ConfirmFileExit", resourceCulture); }
		}

		public static string CopyingNewFiles
		{
			get { return ResourceManager.GetString("CopyingNewFiles", resourceCulture); }
		}

		public static string CouldNotLoadBroker
		{
			get { return ResourceManager.GetString("CouldNotLoadBroker", resourceCulture); }
		}

		public static string DetectedVer
		{
			get { return ResourceManager.GetString("DetectedVer", resourceCulture); }
		}

		public static string DisplayNoteForEngineeringClientFolderSharePME
		{
			get { return ResourceManager.GetString("DisplayNoteForEngineeringClientFolderSharePME", resourceCulture); }
		}

		public static string DisplayNoteForEngineeringClientFolderShareWinPM
		{
			get { return ResourceManager.GetString("DisplayNoteForEngineeringClientFolderShareWinPM", resourceCulture); }
		}

		public static string DisplayNoteForSecondaryServerFolderSharePME
		{
			get { return ResourceManager.GetString("DisplayNoteForSecondaryServerFolderSharePME", resourceCulture); }
		}

		public static string DisplayNoteForSecondaryServerFolderShareWinPM
		{
			get { return ResourceManager.GetString("DisplayNoteForSecondaryServerFolderShareWinPM", resourceCulture); }
		}

		public static string DynamicFormInputLengthDefaultValidationError
		{
			get { return ResourceManager.GetString("DynamicFormInputLengthDefaultValidationError", resourceCulture); }
		}

		public static string DynamicFormInputRegexDefaultValidationError
		{
			get { return ResourceManager.GetString("DynamicFormInputRegexDefaultValidationError", resourceCulture); }
		}

		public static string Enter
		{
			get { return ResourceManager.GetString("Enter", resourceCulture); }
		}

		public static string ExportError
		{
			get { return ResourceManager.GetString("ExportError", resourceCulture); }
		}

		public static string ExportKey
		{
			get { return ResourceManager.GetString("ExportKey", resourceCulture); }
		}

		public static string Exportlogs
		{
			get { return ResourceManager.GetString("Exportlogs", resourceCulture); }
		}

		public static string ExportSuccess
		{
			get { return ResourceManager.GetString("ExportSuccess", resourceCulture); }
		}

		public static string FirstInstance
		{
			get { return ResourceManager.GetString("FirstInstance", resourceCulture); }
		}

		public static string FullyQualifiedUserNameFormat
		{
			get { return ResourceManager.GetString("FullyQualifiedUserNameFormat", resourceCulture); }
		}

		public static string GenerateScriptOperationsForAction
		{
			get { return ResourceManager.GetString("GenerateScriptOperationsForAction", resourceCulture); }
		}

		public static string GetTheUserCredentials
		{
			get { return ResourceManager.GetString("GetTheUserCredentials", resourceCulture); }
		}

		public static string GetTheUserCredentials2
		{
			get { return ResourceManager.GetString("GetTheUserCredentials2", resourceCulture); }
		}

		public static string GetTheUserCredentials3
		{
			get { return ResourceManager.GetString("GetTheUserCredentials3", resourceCulture); }
		}

		public static string Help
		{
			get { return ResourceManager.GetString("Help", resourceCulture); }
		}

		public static string Importlogs
		{
			get { return ResourceManager.GetString("Importlogs", resourceCulture); }
		}

		public static string Initializing
		{
			get { return ResourceManager.GetString("Initializing", resourceCulture); }
		}

		public static string InputValidFolderName
		{
			get { return ResourceManager.GetString("InputValidFolderName", resourceCulture); }
		}

		public static string InstallerCannotUpgradeThisVersion
		{
			get { return ResourceManager.GetString("InstallerCannotUpgradeThisVersion", resourceCulture); }
		}

		public static string installerEncounteredError
		{
			get { return ResourceManager.GetString("installerEncounteredError", resourceCulture); }
		}

		public static string InstallSQLExpress
		{
			get { return ResourceManager.GetString("InstallSQLExpress", resourceCulture); }
		}

		public static string InstanceRunning
		{
			get { return ResourceManager.GetString("InstanceRunning", resourceCulture); }
		}

		public static string InvalidKey
		{
			get { return ResourceManager.GetString("InvalidKey", resourceCulture); }
		}

		public static string InvalidOS
		{
			get { return ResourceManager.GetString("InvalidOS", resourceCulture); }
		}

		public static string InvalidOSMessage
		{
			get { return ResourceManager.GetString("InvalidOSMessage", resourceCulture); }
		}

		public static string KeyExists
		{
			get { return ResourceManager.GetString("KeyExists", resourceCulture); }
		}

		public static string KeyExistsOverwrite
		{
			get { return ResourceManager.GetString("KeyExistsOverwrite", resourceCulture); }
		}

		public static string KeyFileInvalidKey
		{
			get { return ResourceManager.GetString("KeyFileInvalidKey", resourceCulture); }
		}

		public static string Languagechosen
		{
			get { return ResourceManager.GetString("Languagechosen", resourceCulture); }
		}

		public static string Languagedetected
		{
			get { return ResourceManager.GetString("Languagedetected", resourceCulture); }
		}

		public static string LocalAcctRecommended
		{
			get { return ResourceManager.GetString("LocalAcctRecommended", resourceCulture); }
		}

		public static string Log
		{
			get { return ResourceManager.GetString("Log", resourceCulture); }
		}

		public static string NeedSASQLAccountPermissions
		{
			get { return ResourceManager.GetString("NeedSASQLAccountPermissions", resourceCulture); }
		}

		public static string NextPage
		{
			get { return ResourceManager.GetString("NextPage", resourceCulture); }
		}

		public static string NoExistingInstall
		{
			get { return ResourceManager.GetString("NoExistingInstall", resourceCulture); }
		}

		public static string NoExistingInstallMessage
		{
			get { return ResourceManager.GetString("NoExistingInstallMessage", resourceCulture); }
		}

		public static string NoReportServSelected
		{
			get { return ResourceManager.GetString("NoReportServSelected", resourceCulture); }
		}

		public static string NoresultofConfig
		{
			get { return ResourceManager.GetString("NoresultofConfig", resourceCulture); }
		}

		public static string NoteUpgradeTime
		{
			get { return ResourceManager.GetString("NoteUpgradeTime", resourceCulture); }
		}

		public static string Password
		{
			get { return ResourceManager.GetString("Password", resourceCulture); }
		}

		public static string Password2
		{
			get { return ResourceManager.GetString("Password2", resourceCulture); }
		}

		public static string Password3
		{
			get { return ResourceManager.GetString("Password3", resourceCulture); }
		}

		public static string PasswordEmpty
		{
			get { return ResourceManager.GetString("PasswordEmpty", resourceCulture); }
		}

		public static string PasswordsDontMatch
		{
			get { return ResourceManager.GetString("PasswordsDontMatch", resourceCulture); }
		}

		public static string Pleaseenteravalidservername
		{
			get { return ResourceManager.GetString("Pleaseenteravalidservername", resourceCulture); }
		}

		public static string Prepareforupgradecompletedwithunsucc
		{
			get { return ResourceManager.GetString("Prepareforupgradecompletedwithunsucc", resourceCulture); }
		}

		public static string Prepareforupgradeunsuccessfulsteps
		{
			get { return ResourceManager.GetString("Prepareforupgradeunsuccessfulsteps", resourceCulture); }
		}

		public static string ProblemCheckingRS
		{
			get { return ResourceManager.GetString("ProblemCheckingRS", resourceCulture); }
		}

		public static string PublishingProductInformation
		{
			get { return ResourceManager.GetString("PublishingProductInformation", resourceCulture); }
		}

		public static string ReconfigureYesNo
		{
			get { return ResourceManager.GetString("ReconfigureYesNo", resourceCulture); }
		}

		public static string RegisterProduct
		{
			get { return ResourceManager.GetString("RegisterProduct", resourceCulture); }
		}

		public static string RemoteRS
		{
			get { return ResourceManager.GetString("RemoteRS", resourceCulture); }
		}

		public static string RemovingBackupFiles
		{
			get { return ResourceManager.GetString("RemovingBackupFiles", resourceCulture); }
		}

		public static string RemovingFiles
		{
			get { return ResourceManager.GetString("RemovingFiles", resourceCulture); }
		}

		public static string Replacelanguage
		{
			get { return ResourceManager.GetString("Replacelanguage", resourceCulture); }
		}

		public static string Restorelogs
		{
			get { return ResourceManager.GetString("Restorelogs", resourceCulture); }
		}

		public static string RSVDirNotFound
		{
			get { return ResourceManager.GetString("RSVDirNotFound", resourceCulture); }
		}

		public static string ServicePack
		{
			get { return ResourceManager.GetString("ServicePack", resourceCulture); }
		}

		public static string SetupDetectedAPendingReboot
		{
			get { return ResourceManager.GetString("SetupDetectedAPendingReboot", resourceCulture); }
		}

		public static string SetupHasMalformedXml
		{
			get { return ResourceManager.GetString("SetupHasMalformedXml", resourceCulture); }
		}

		public static string Stoppedatmainstep
		{
			get { return ResourceManager.GetString("Stoppedatmainstep", resourceCulture); }
		}

		public static string Stoppedatsubstep
		{
			get { return ResourceManager.GetString("Stoppedatsubstep", resourceCulture); }
		}

		public static string Summaryofthebackuphasbeensavedhere
		{
			get { return ResourceManager.GetString("Summaryofthebackuphasbeensavedhere", resourceCulture); }
		}

		public static string Summaryoftheexporthasbeensavedhere
		{
			get { return ResourceManager.GetString("Summaryoftheexporthasbeensavedhere", resourceCulture); }
		}

		public static string Summaryoftheimporthasbeensavedhere
		{
			get { return ResourceManager.GetString("Summaryoftheimporthasbeensavedhere", resourceCulture); }
		}

		public static string Summaryoftherestorehasbeensavedhere
		{
			get { return ResourceManager.GetString("Summaryoftherestorehasbeensavedhere", resourceCulture); }
		}

		public static string Timeoflastinstall
		{
			get { return ResourceManager.GetString("Timeoflastinstall", resourceCulture); }
		}

		public static string ToProceed
		{
			get { return ResourceManager.GetString("ToProceed", resourceCulture); }
		}

		public static string UninstallStepFailed
		{
			get { return ResourceManager.GetString("UninstallStepFailed", resourceCulture); }
		}

		public static string UpdateComponentRegistration
		{
			get { return ResourceManager.GetString("UpdateComponentRegistration", resourceCulture); }
		}

		public static string UpgradeCannotContinue
		{
			get { return ResourceManager.GetString("UpgradeCannotContinue", resourceCulture); }
		}

		public static string UpgradeText1
		{
			get { return ResourceManager.GetString("UpgradeText1", resourceCulture); }
		}

		public static string UpgradeUsingCMTool
		{
			get { return ResourceManager.GetString("UpgradeUsingCMTool", resourceCulture); }
		}

		public static string UserCredentials
		{
			get { return ResourceManager.GetString("UserCredentials", resourceCulture); }
		}

		public static string UserCredentials2
		{
			get { return ResourceManager.GetString("UserCredentials2", resourceCulture); }
		}

		public static string UserCredentials3
		{
			get { return ResourceManager.GetString("UserCredentials3", resourceCulture); }
		}

		public static string UserMustBeDifferentThanInstallerName
		{
			get { return ResourceManager.GetString("UserMustBeDifferentThanInstallerName", resourceCulture); }
		}

		public static string UserName
		{
			get { return ResourceManager.GetString("UserName", resourceCulture); }
		}

		public static string UserName2
		{
			get { return ResourceManager.GetString("UserName2", resourceCulture); }
		}

		public static string UserName3
		{
			get { return ResourceManager.GetString("UserName3", resourceCulture); }
		}

		public static string UserNameEmpty
		{
			get { return ResourceManager.GetString("UserNameEmpty", resourceCulture); }
		}

		public static string UserNameInvalid
		{
			get { return ResourceManager.GetString("UserNameInvalid", resourceCulture); }
		}

		public static string UserNameOrPasswordIncorrect
		{
			get { return ResourceManager.GetString("UserNameOrPasswordIncorrect", resourceCulture); }
		}

		public static string UseSQLIntegratedAuthDescription
		{
			get { return ResourceManager.GetString("UseSQLIntegratedAuthDescription", resourceCulture); }
		}

		public static string UseSQLMixedModeAuthDescription
		{
			get { return ResourceManager.GetString("UseSQLMixedModeAuthDescription", resourceCulture); }
		}

		public static string ValidatingInstall
		{
			get { return ResourceManager.GetString("ValidatingInstall", resourceCulture); }
		}

		public static string Warning
		{
			get { return ResourceManager.GetString("Warning", resourceCulture); }
		}

		public static string WasDetected
		{
			get { return ResourceManager.GetString("WasDetected", resourceCulture); }
		}

		public static string XMLFiles
		{
			get { return ResourceManager.GetString("XMLFiles", resourceCulture); }
		}

		public static string Xmlisinvalid
		{
			get { return ResourceManager.GetString("Xmlisinvalid", resourceCulture); }
		}

		public static string Yourbackupprocesscompletesuccessfully
		{
			get { return ResourceManager.GetString("Yourbackupprocesscompletesuccessfully", resourceCulture); }
		}

		public static string Yourexportprocesscompletesuccessfully
		{
			get { return ResourceManager.GetString("Yourexportprocesscompletesuccessfully", resourceCulture); }
		}

		public static string Yourimportprocesscompletesuccessfully
		{
			get { return ResourceManager.GetString("Yourimportprocesscompletesuccessfully", resourceCulture); }
		}

		public static string Yourrestoreprocesscompletesuccessfully
		{
			get { return ResourceManager.GetString("Yourrestoreprocesscompletesuccessfully", resourceCulture); }
		}

		public static string GenerateKey
		{
			get { return ResourceManager.GetString("GenerateKey", resourceCulture); }
		}

		public static string ImportKeyFromFile
		{
			get { return ResourceManager.GetString("ImportKeyFromFile", resourceCulture); }
		}

		public static string ImportKey
		{
			get { return ResourceManager.GetString("ImportKey", resourceCulture); }
		}

		public static string ImportKeyDescription
		{
			get { return ResourceManager.GetString("ImportKeyDescription", resourceCulture); }
		}

		public static string ExportKeyDescription
		{
			get { return ResourceManager.GetString("ExportKeyDescription", resourceCulture); }
		}

		public static string Yoursetupcompletedsuccessfully
		{
			get { return ResourceManager.GetString("Yoursetupcompletedsuccessfully", resourceCulture); }
		}

		public static string Summaryofthesetuphasbeensavedhere
		{
			get { return ResourceManager.GetString("Summaryofthesetuphasbeensavedhere", resourceCulture); }
		}

		public static string Setuplogs
		{
			get { return ResourceManager.GetString("Setuplogs", resourceCulture); }
		}

		public static string FinishText
		{
			get { return ResourceManager.GetString("FinishText", resourceCulture); }
		}

		public static string FinishTextReboot
		{
			get { return ResourceManager.GetString("FinishTextReboot", resourceCulture); }
		}
	}
}
