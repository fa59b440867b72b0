using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Installer.InstallerUtil;
using System.Diagnostics.CodeAnalysis;

namespace Installer.SetupInfoInnerPages {
	/// <summary>
	/// This page prompts and configures the directories in the target system
	/// </summary>
	public partial class EEMConfigLocationPage : Page, IPageInFrame {
		#region Private Attributes

		private string pageName = "EEMConfigLocationPage";
		private XElement xmlPageConfig;

		private bool validFolders = false;

		#endregion


		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		public EEMConfigLocationPage() {
			GlobalLog.Log(this, GlobalLog.LogLevel.FINER, "Entering EEMConfigLocationPage Constructor");
			InitializeComponent();
		}

		private void Page_Initialized(object sender , EventArgs e) {
			GlobalLog.Log(this, GlobalLog.LogLevel.FINER, "Entering EEMConfigLocationPage Initialize");
			//Need cast to our defined Global Property Store class
			//Because WPF GUI Framework uses obj inside which will be posison type
			GlobalPropertyStore globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
			Window1 mainWindow = (Window1)Application.Current.MainWindow;
			this.DataContext = globalProp;

			// The page config is read only once per instance; later Initialized events reuse the
			// cached element.
			if(xmlPageConfig == null) {
				xmlPageConfig = mainWindow.PageConfig(this.pageName);
			}

			//If this is a backup or restore, it's set in BkupRestoreOpt
			if(globalProp.GlobalDataFileLocation == null) {
				// Each default is the program files folder joined with a relative path from the
				// page config; a missing config element throws here.
				globalProp.GlobalDataFileLocation = System.IO.Path.Combine(globalProp.GlobalProgramFileFolder, xmlPageConfig.Element("EEMDataMDFLoc").Value);
				globalProp.GlobalDataLogFileLocation = System.IO.Path.Combine(globalProp.GlobalProgramFileFolder, xmlPageConfig.Element("EEMDataLDFLoc").Value);
				globalProp.GlobalSystemLogDataLocation = System.IO.Path.Combine(globalProp.GlobalProgramFileFolder, xmlPageConfig.Element("EEMDataSysLogMDFLoc").Value);
				globalProp.GlobalSystemLogLocation = System.IO.Path.Combine(globalProp.GlobalProgramFileFolder, xmlPageConfig.Element("EEMDataSysLogLDFLoc").Value);
				globalProp.GlobalBackupDir = System.IO.Path.Combine(globalProp.GlobalProgramFileFolder, xmlPageConfig.Element("BackupLoc").Value);
				globalProp.GlobalArchiveDir = System.IO.Path.Combine(globalProp.GlobalProgramFileFolder, xmlPageConfig.Element("ArchiveLoc").Value);

				this.EEMDataMDFDir.ToolTip = LocalizationString.GetGeneralString("EEMDataMDFDir");
				this.EEMDataLDFDir.ToolTip = LocalizationString.GetGeneralString("EEMDataLDFDir");
				this.EEMSyslogMDFDir.ToolTip = LocalizationString.GetGeneralString("EEMSyslogMDFDir");
				this.EEMSyslogLDFDir.ToolTip = LocalizationString.GetGeneralString("EEMSyslogLDFDir");
				this.BackupDir.ToolTip = LocalizationString.GetGeneralString("BackupDir");
				this.ArchiveDir.ToolTip = LocalizationString.GetGeneralString("ArchiveDir");
			}
		}

		#endregion

		#region Control Events Handler

		private void Button_Click(object sender , RoutedEventArgs e) {
			GetDirectoryDlg(ref EEMDataMDFDir);
		}

		private void Button_Click_1(object sender , RoutedEventArgs e) {
			GetDirectoryDlg(ref EEMDataLDFDir);
		}

		private void Button_Click_2(object sender , RoutedEventArgs e) {
			GetDirectoryDlg(ref EEMSyslogMDFDir);
		}

		private void Button_Click_3(object sender , RoutedEventArgs e) {
			GetDirectoryDlg(ref EEMSyslogLDFDir);
		}

		private void Button_Click_4(object sender , RoutedEventArgs e) {
			GetDirectoryDlg(ref BackupDir);
		}

		private void Button_Click_5(object sender , RoutedEventArgs e) {
			GetDirectoryDlg(ref ArchiveDir);
		}

		private void GetDirectoryDlg(ref TextBox initDir) {

			var folderBrowserDlg = new System.Windows.Forms.FolderBrowserDialog();
			// A non-empty text box opens the dialog at that path; otherwise browsing starts at the
			// desktop.
			if(initDir.Text != string.Empty) {
				folderBrowserDlg.SelectedPath = initDir.Text;
			}
			else {
				folderBrowserDlg.RootFolder = System.Environment.SpecialFolder.Desktop;
			}

			//Set Opacity=0.7 for Window1 while folderBrowser dialog is popup
			//Required in integration because dll popup a dialog will
			//Run within same thread. In standalone, it's running in different thread.
			//It'll Lock the Window1 GUI so that other operation cannot performed
			Application.Current.MainWindow.Opacity = 0.7;

			// Cancel or an empty selection leaves the text box unchanged. Writing Text updates the
			// bound property because the binding triggers on PropertyChanged.
			if(folderBrowserDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
				System.String strSelectedPath = folderBrowserDlg.SelectedPath;
				if(strSelectedPath != null && strSelectedPath.Length > 0) {
					initDir.Text = strSelectedPath;
				}
			}
			//Reset the Opacity to 1
			Application.Current.MainWindow.Opacity = 1;
			folderBrowserDlg.Dispose();
		}

		/// <summary>
		/// Check if the path and selected folder is valid.
		/// </summary>
		/// <param name="folder">Selected folder</param>
		/// <param name="assocBtn">Button the validation tooltip is shown on</param>
		/// <returns>false if the path and selected folder is not valid.</returns>
		public bool VerifyInputValue(String folder , Button assocBtn) {
			bool ret = true;
			var globalPropStore = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

			try {
				// Null or empty input fails without prompting; a tooltip is shown on the button
				// for three seconds.
				if(string.IsNullOrEmpty(folder)) {
					ret = false;
					ToolTipFunctions.ShowToolTipsOnDemand(assocBtn ,
						LocalizationString.GetGeneralString("PleaseInputValidDir") , 3 , "Right");

				}
				else {
					// A missing folder is created only if the user answers Yes; No fails
					// validation without a tooltip.
					if(!Directory.Exists(folder)) {
						if(MessageBox.Show(LocalizationString.GetGeneralString("FolderNotExistCreate" , folder) ,
							globalPropStore.GlobalBrandProductTitle , MessageBoxButton.YesNo , MessageBoxImage.Question) == MessageBoxResult.Yes) {
							Directory.CreateDirectory(folder);
							// Existence is checked again after creation, and a failure here shows
							// a different message than empty input.
							if(!Directory.Exists(folder)) {
								ret = false;
								ToolTipFunctions.ShowToolTipsOnDemand(assocBtn ,
									LocalizationString.GetGeneralString("DirectoryInvalid") , 3 , "Right");
							}
						}
						else {
							ret = false;
						}
					}
				}
			}
			catch {
				ret = false;
				ToolTipFunctions.ShowToolTipsOnDemand(assocBtn ,
					LocalizationString.GetGeneralString("PleaseInputValidDir") , 3 , "Right");
			}
			// The field keeps the result of the last folder checked, not of the whole page.
			validFolders = ret;
			return ret;
		}

		#endregion

		#region Interface Implementation
		public bool CanExecuteBackPage() {
			return true;
		}
		public bool CanExecuteNextPage() {
			#region Validation on Page
			// Moving to the next page requires every folder to exist or be created.
			return VerifyInputValues();
			#endregion
		}
		public bool CanCancel() {
			return true;
		}
		public object GetResource(object resourceObject) {
			object resource = null;
			//search for resource requested and return null if not found
			try {
				// FindResource throws when the key is absent; swallowing it gives the null
				// promised above.
				resource = this.FindResource(resourceObject);
			}
			catch { }
			return resource;
		}
		#endregion

		#region Helper Methods
		/// <summary>
		/// Folders are checked in on-screen order and the first failure stops the chain, so at most
		/// one prompt or tooltip appears per attempt.
		/// </summary>
		private bool VerifyInputValues() {
			if(!VerifyInputValue(EEMDataMDFDir.Text , EEMDataMDFBtn)) {
				return false;
			}
			if(!VerifyInputValue(EEMDataLDFDir.Text , EEMDataLDFBtn)) {
				return false;
			}
			if(!VerifyInputValue(EEMSyslogMDFDir.Text , EEMSyslogMDFBtn)) {
				return false;
			}
			if(!VerifyInputValue(EEMSyslogLDFDir.Text , EEMSyslogLDFBtn)) {
				return false;
			}
			if(!VerifyInputValue(BackupDir.Text , BackupBtn)) {
				return false;
			}
			if(!VerifyInputValue(ArchiveDir.Text , ArchiveBtn)) {
				return false;
			}
			return true;
		}
		#endregion
	}
}
