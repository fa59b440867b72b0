/*
 * Lets the user choose where database files are placed. The choice is offered only when the page
 * configuration's DatabasePathInfo element names a setup type that is currently selected.
 * Page_Initialized binds to ProgramFileLocationVM, caches the configuration and global store in
 * fields, decides once whether the choice is enabled, and fills in a default folder. On Next,
 * VerifySaveInputValue checks the format against whether the database server is local and checks
 * the folder on that server through ConfigureSQL, offering to create it there. The result is
 * written to GlobalDatabaseFolder, or an empty string when the choice is not offered.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using System.Windows.Threading;
using Installer.ViewModel;
using Installer.InstallerUtil;
using Installer.InstallTools;
using InstResources;
using Installer.InstallTools.Utility;

namespace Installer
{
    /// <summary>
    /// Interaction logic for DatabaseFileDestPage.xaml
    /// </summary>
    public partial class DatabaseFileDestPage : Page, IPageInFrame
    {
        #region Private Contants
        /// <summary>
        /// Key under which Window1.PageConfig finds this page's configuration element.
        /// </summary>
        private const string PageName = "DatabaseFileDestPage";
        #endregion

        #region Public Contants
        /// <summary>
        /// Appended to the view model's DatabaseLocation to build the default folder shown on the
        /// page.
        /// </summary>
        public const string DefaultDatabaseFolderName = "Database";
        #endregion

        #region Private member variables
        /// <summary>
        /// Null when the page configuration has no DatabasePathInfo element, which disables the
        /// folder choice.
        /// </summary>
        private XElement _xDbPathInfo = null;
        private XElement _pageConfig = null;
        /// <summary>
        /// Cached during Page_Initialized, so VerifySaveInputValue depends on initialization having
        /// run first.
        /// </summary>
        private GlobalPropertyStore _globalProp = null;
        /// <summary>
        /// Computed once at initialization and read by both SetupDbSelectionOptions and
        /// VerifySaveInputValue, so the shown grid and the validation always agree.
        /// </summary>
        private bool _dbInfoEnabled = false;
        #endregion

        public DatabaseFileDestPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        ///  Initialize var and other stuff
        ///  Bind ProgramFileLocationVM to controls
        /// </summary>
        private void Page_Initialized(object sender, EventArgs e)
        {
            Window1 window = (Window1)System.Windows.Application.Current.MainWindow;
            ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
            _globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            this.DataContext = locator.ProgramFileLocationVM;

            // Get the databasefiledestpage configuration.
            _pageConfig = window.PageConfig(PageName);
            _xDbPathInfo = _pageConfig.Element("DatabasePathInfo");

            // The order matters: CheckDBPathSetupType reads _xDbPathInfo set just above, and
            // SetupDbSelectionOptions reads the flag set here.
            _dbInfoEnabled = CheckDBPathSetupType();
            SetupDbSelectionOptions();
        }

        private void SetupDbSelectionOptions()
        {
            string defaultDbFolder = GetDefaultDatabaseFolder();

            // The text box gets the default path even when the grid containing it is collapsed.
            Databasedestination.Text = defaultDbFolder;

            if (_dbInfoEnabled)
            {
                UserSelectedDBLocationGrid.Visibility = Visibility.Visible;

                // For AppServer setups, the folder lives on another machine. The local browse
                // button is hidden, using Hidden rather than Collapsed so its layout space is
                // kept, and the label switches to remote-location text.
                if (SetupTypesUtility.IsSetupTypeInGlobalSetupType("AppServer"))
                {
                    // The browse button is hidden for the app server setup type.
                    DbFolderSelectButton.Visibility = Visibility.Hidden;
                    DatabaseLocationText.Text = LocalizationString.GetGeneralString("DbFolderLocationOnRemoteMachine");
                }
            }
            else
            {
                UserSelectedDBLocationGrid.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// For example, a DatabaseLocation of D:\Data gives D:\Data\Database.
        /// </summary>
        private string GetDefaultDatabaseFolder()
        {
            ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
            return string.Format("{0}\\{1}", locator.ProgramFileLocationVM.DatabaseLocation, DefaultDatabaseFolderName);
        }

        /// <summary>
        /// If the Locator resource is missing, nothing is checked or stored, and the page still
        /// allows Next.
        /// </summary>
        public bool VerifySaveInputValue()
        {
            ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;

            if (locator != null)
            {
                string databaseLocation = locator.ProgramFileLocationVM.DatabaseLocation;
                // One ConfigureSQL instance answers both whether the server is local and whether
                // the folder exists on that server.
                ConfigureSQL objSQL = new ConfigureSQL();

                if (_dbInfoEnabled)
                {
                    if (string.IsNullOrEmpty(databaseLocation) || string.IsNullOrEmpty(databaseLocation.Trim()))
                    {
                        ToolTipFunctions.ShowToolTipsOnDemand(Databasedestination, LocalizationString.GetGeneralString("InputValidFolderName"), 3, "Right");
                        return false;
                    }

                    // The format check is told whether GlobalSystemDatabaseServer is the local
                    // machine. As with the backup page, the location is passed by ref and may be
                    // rewritten.
                    if (!CommonFuncs.IsPathFormatValid(ref databaseLocation, objSQL.IsServerLocal(_globalProp.GlobalSystemDatabaseServer)))
                    {
                        ToolTipFunctions.ShowToolTipsOnDemand(Databasedestination,
                            string.Format("[ {0} ] {1}", databaseLocation, LocalizationString.GetLogString("GeneralUtilities_rul_2")),
                            3, "Right");
                        return false;
                    }

                    // Only a shown location is checked and created on the server.
                    try
                    {
                        // Surrounding whitespace and every trailing backslash are removed before
                        // the server check, and this trimmed value is what gets stored. For
                        // example, "D:\Data\\ " becomes "D:\Data", and a drive root "D:\" becomes
                        // "D:".
                        databaseLocation = databaseLocation.Trim().TrimEnd('\\');

                        // The tooltip first reports the missing folder. CreateDirectoryOnServer
                        // then gets the prompt text, the failure text and the window title, and a
                        // false result keeps the user on the page.
                        if (!objSQL.FolderExistsOnServer(databaseLocation))
                        {
                            ToolTipFunctions.ShowToolTipsOnDemand(Databasedestination, LocalizationString.GetGeneralString("FolderDoesNotExists"), 
                                3, "Right");

                            string folderExistMsg = LocalizationString.GetGeneralString("FolderExist");
                            string errMsg = LocalizationString.GetGeneralString("FolderCreateFailOnRemote");
                            if (!DirectoryUtilities.CreateDirectoryOnServer(databaseLocation, folderExistMsg, errMsg, _globalProp.GlobalBrandProductTitle))
                            {
                                return false;
                            }
                        }
                    }
                    catch
                    {
                        // Any exception from the server calls rejects the page without a message.
                        return false;
                    }
                }

                // When the choice is not offered, any earlier value is replaced with an empty
                // string.
                _globalProp.GlobalDatabaseFolder = _dbInfoEnabled ? databaseLocation : string.Empty;
            }

            return true;
        }

        /// <summary>
        /// Returns false when either the DatabasePathInfo element or its SetupTypes attribute is
        /// missing. Otherwise it returns whether the attribute value matches the global setup type.
        /// </summary>
        private bool CheckDBPathSetupType()
        {
            if(_xDbPathInfo == null)
            {
                return false;
            }

            XAttribute attrSetupTypes = _xDbPathInfo.Attribute("SetupTypes");

            if (attrSetupTypes == null)
            {
                return false;
            }

            return SetupTypesUtility.IsSetupTypeInGlobalSetupType(attrSetupTypes.Value);
        }

        #region IPageInFrame Members
        public bool CanExecuteBackPage()
        {
            return true;
        }

        public bool CanExecuteNextPage()
        {
            // Next is allowed only when VerifySaveInputValue succeeds, so each click repeats the
            // server checks.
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
