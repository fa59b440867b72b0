/*
 * Collects whether database backup is enabled and which folder backups go to. When the user
 * presses Next, it checks that folder, offering to create it if it is missing, and records both
 * values in the shared GlobalPropertyStore. On initialization the page binds to the
 * DatabaseBackupVM from the application-wide "Locator" resource and shows one of its two views,
 * depending on whether the AppServer setup type is selected. It also seeds the view model's
 * BackupVal from the page's configuration. Validation runs through CanExecuteNextPage. A false
 * result keeps the user on the page after a tooltip or message box explains why.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using Installer.InstallTools.Utility;
using Installer.ViewModel;
using Installer.InstallerUtil;
using InstResources;

namespace Installer
{
    /// <summary>
    /// Interaction logic for DatabaseBackupPage.xaml
    /// </summary>
    public partial class DatabaseBackupPage : Page, IPageInFrame
    {
        #region Private Constants
        /// <summary>
        /// Key under which Window1.PageConfig finds this page's configuration element.
        /// </summary>
        private string pageName = "DatabaseBackupPage";
        #endregion

        #region Constructor
        public DatabaseBackupPage()
        {
            this.InitializeComponent();
        }
        #endregion
        
        /// <summary>
        ///  Initialize var and other stuff
        ///  Bind DatabaseBackupVM to controls
        /// </summary>
        private void Page_Initialized(object sender, EventArgs e)
        {
            // The view model comes from the shared Locator resource, so VerifySaveInputValue reads
            // the user's choices back from the same source rather than from the controls.
            ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
            this.DataContext = locator.DatabaseBackupVM;
            Window1 window = (Window1)System.Windows.Application.Current.MainWindow;

            // Get the DatabaseBackupPage configuration.
            var pageConfig = window.PageConfig(pageName);
            // Exactly one of the two views stays visible: AppServer setups hide the standalone
            // view, and every other setup type hides the AppServer view.
            if (SetupTypesUtility.IsSetupTypeInGlobalSetupType("AppServer"))
            {
                StandaloneView.Visibility = Visibility.Collapsed;
            }
            else
            {
                AppServerView.Visibility = Visibility.Collapsed;
            }
            // The page configuration must contain a BackupLoc element, because Element returns
            // null when it is missing and reading Value would then throw.
            locator.DatabaseBackupVM.BackupVal = pageConfig.Element("BackupLoc").Value;
            locator.DatabaseBackupVM.DatabaseBackupLocation = locator.DatabaseBackupVM.DatabaseBackupLocation;
        }

        /// <summary>
        /// When backup is disabled, all checks are skipped and the location and flag are stored as
        /// they are. When it is enabled, the location must be non-blank and well formed, and it
        /// must exist or be created after the user agrees.
        /// </summary>
        public bool VerifySaveInputValue()
        {
            ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
            GlobalPropertyStore globalprop = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            string databaseBackupLocation = locator.DatabaseBackupVM.DatabaseBackupLocation;
            bool databaseBackupEnabled = locator.DatabaseBackupVM.DatabaseBackupEnabled;

            if (databaseBackupEnabled)
            {
                // The Trim check also rejects whitespace-only input, such as "   ", which
                // IsNullOrEmpty alone would accept.
                if (string.IsNullOrEmpty(databaseBackupLocation) || string.IsNullOrEmpty(databaseBackupLocation.Trim()))
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(DatabaseBackupLocation, ResourceStrings.InputValidFolderName, 3, "Right");
                    return false;
                }

                // The location is passed by ref, so IsPathFormatValid may rewrite it. The
                // rewritten value is the one shown in the tooltip and later stored. This page
                // always passes true, while the database-file page passes whether the database
                // server is local.
                if (!CommonFuncs.IsPathFormatValid(ref databaseBackupLocation, true))
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(DatabaseBackupLocation,
                        string.Format("[{0}] {1}", databaseBackupLocation, LocalizationString.GetLogString("GeneralUtilities_rul_2")),
                        3, "Right");
                    return false;
                }

                // Any exception from the existence check or the dialog falls to the outer catch,
                // which rejects the page without showing a message.
                try
                {
                    if (Directory.Exists(databaseBackupLocation) == false)
                    {
                        // Answering No returns false so the user can enter another folder. Only
                        // Yes attempts creation.
                        if (MessageBox.Show(LocalizationString.GetGeneralString("FolderExist"), globalprop.GlobalBrandProductTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // An unexpected Exists of false is turned into an exception so
                                // that it shares the inner catch's message box with real creation
                                // failures.
                                if (Directory.CreateDirectory(databaseBackupLocation).Exists == false)
                                {
                                    throw new Exception(string.Format(LocalizationString.GetGeneralString("CantCreateFolder") + "{0}", databaseBackupLocation));
                                }
                            }
                            catch (Exception exp)
                            {
                                string canNotCreateFolderMsg = LocalizationString.GetGeneralString("CantCreateFolder");
                                MessageBox.Show(string.Format(canNotCreateFolderMsg + " {0}, {1}", databaseBackupLocation, exp.Message));
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }
            
            // Reached when backup is disabled or the folder exists or was created. The location is
            // stored even when backup is disabled.
            globalprop.GlobalDatabaseBackupFolder = databaseBackupLocation;
            globalprop.GlobalIsDatabaseBackupEnabled = databaseBackupEnabled;
            
            return true;
        }

        #region IPageInFrame Members
        public bool CanExecuteBackPage()
        {
            return true;
        }

        public bool CanExecuteNextPage()
        {
            // Each Next click reruns the full validation, including the create-folder prompt and
            // the update of the global store.
            return VerifySaveInputValue();
        }

        public bool CanCancel()
        {
            return true;
        }
        /// <summary>
        /// Return a resource object based on the key provided
        /// </summary>
        /// <param name="resourceObject"></param>
        /// <returns></returns>
        public object GetResource(object resourceObject)
        {
            object retObj = null;

            try
            {
                // FindResource throws when the key is not found. The empty catch turns that into a
                // null result.
                retObj = FindResource(resourceObject);
            }
            catch
            {
            }
            return retObj;
        }
        #endregion
    }
}
