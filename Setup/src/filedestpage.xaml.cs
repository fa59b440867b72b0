namespace Installer
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using InstallerUtil;

    using Installer.ViewModel;
    using InstResources;

    /// <summary>
    /// Interaction logic for FileDestPage.xaml
    /// </summary>
    public partial class FileDestPage : Page, IPageInFrame
    {
        private const string PageName = "FileDestPage";
        private GlobalPropertyStore _globalProp;

        public FileDestPage()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            Window1 wnd = (Window1)Application.Current.MainWindow;

            var viewModelLocator = (Application.Current.Resources["Locator"] as ViewModelLocator);
            _globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            // The text box binds two-way to this view model, so the value read during validation
            // is the text as the user typed it.
            this.DataContext = viewModelLocator.ProgramFileLocationVM;
            ((ButtonPanel)wnd.ButtonFrame.Content).NextButton.IsEnabled = true;
        }

        public bool VerifySaveInputValue()
        {
            var locator = (Application.Current.Resources["Locator"] as ViewModelLocator);
            if (locator != null)
            {
                string programFileLocation = locator.ProgramFileLocationVM.ProgramFileLocation;

                // Runs before the null check below, which then rejects a null location.
                if (!IsCorrectProgramFilesFolderSelected(programFileLocation))
                {
                    return false;
                }

                if (programFileLocation == null || programFileLocation.Trim() == string.Empty)
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(ProgramFilesLocation, LocalizationString.GetGeneralString("PleaseInputValidProgramFilesFolder"), 3, "Right");//"Please enter a valid Program Files folder."
                    return false;
                }

                // With a maximum install path length configured, the length is checked first; the
                // format and drive-root checks always follow. A non-numeric GlobalMaxInstallPath
                // makes Convert.ToInt32 throw.
                if (!string.IsNullOrEmpty(_globalProp.GlobalMaxInstallPath))
                {
                    if (programFileLocation.Length > Convert.ToInt32(_globalProp.GlobalMaxInstallPath))
                    {
                        ToolTipFunctions.ShowToolTipsOnDemand(ProgramFilesLocation, string.Format(LocalizationString.GetGeneralString("PleaseAdjustInstallPath"), programFileLocation.Length.ToString(), _globalProp.GlobalMaxInstallPath), 3, "Right");
                        return false;
                    }
                }

                // Code Analysis false positive: CA2109: SecurityTransparentCodeShouldNotReferenceNonpublicMethods
                // programFileLocation has not yet been validated.
                if (CommonFuncs.IsPathFormatValid(ref programFileLocation, true) == false)
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(ProgramFilesLocation, string.Format("[ {0} ] {1}", programFileLocation, LocalizationString.GetLogString("GeneralUtilities_rul_2")), 3, "Right"); //"Please enter a valid install location.( Disk designator and colon followed by folder names separated by slashes and no illegal characters )"
                    return false;
                }

                // Rejects a drive root such as "C:\", whose full path equals its own root.
                if (Path.GetFullPath(programFileLocation) == Path.GetPathRoot(programFileLocation))
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(ProgramFilesLocation, ResourceStrings.CannotInstallAtDriveRoot, 3, "Right");//"You have selected a drive root folder. Please enter a valid directory.",
                    return false;
                }

                // check for program files folder
                try
                {
                    string FolderExistString = LocalizationString.GetGeneralString("FolderExist");
                    // Trailing separators are removed so the folder that is checked, created and
                    // stored is the same string, for example "C:\App\" becomes "C:\App".
                    programFileLocation = programFileLocation.Trim().TrimEnd(Path.DirectorySeparatorChar);
                    // this should fail when the path is longer than 260 chars, but just in case...
                    if (!Directory.Exists(programFileLocation))
                    {
                        // A false result from CreateDirectory, or any exception while checking or
                        // creating the folder (its message is shown), blocks moving to the next page
                        // without storing the path.
                        if (!InstallTools.Utility.DirectoryUtilities.CreateDirectory(programFileLocation, FolderExistString, _globalProp.GlobalBrandProductTitle))
                        {
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(ProgramFilesLocation, ex.Message, 3, "Right");
                    return false;
                }

                // The global folder is set only after every check passes and the folder exists.
                _globalProp.GlobalProgramFileFolder = programFileLocation;
            }
            return true;
        }

        private bool IsCorrectProgramFilesFolderSelected(string programFilesLocation)
        {
            //Deny installing the 32-bit version under the 64-bit Program Files folder on an x64 platform.
            if (!Environment.Is64BitProcess && GlobalPropertyStore.GlobalIs64Bit && Environment.GetEnvironmentVariable("ProgramW6432") != string.Empty && programFilesLocation != null && programFilesLocation.Contains(Environment.GetEnvironmentVariable("ProgramW6432") + "\\"))
            {
                ToolTipFunctions.ShowToolTipsOnDemand(ProgramFilesLocation, LocalizationString.GetGeneralString("PleaseInputValidProgramFilesFolder"), 3, "Right");//"Please enter a valid Program Files folder."
                return false;
            }
            return true;
        }

        #region -->Page-level functions
        public bool CanExecuteBackPage() { return true; }
        /// <summary>
        /// Next triggers full validation and creates the folder, so navigating forward can have
        /// side effects on disk.
        /// </summary>
        public bool CanExecuteNextPage() { return VerifySaveInputValue(); }
        public bool CanCancel() { return true; }

        public object GetResource(object resourceObject)
        {
            object returnResource = null;
            try
            {
                returnResource = this.FindResource(resourceObject);
            }
            catch
            {
            }
            return returnResource;
        }
        #endregion
    }
}
