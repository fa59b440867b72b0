/*
 * Asks for a parent folder and appends a fixed subfolder name, taken from the page configuration's
 * FileDestination element, to it. Initialization reads resource keys for the title and message
 * from the configuration and looks up their localized text. It also builds a preview in
 * tbFileDestinationComplete showing the subfolder in bold, and the TextChanged handler rebuilds
 * that preview as the user types. On Next, the path must match a rooted-path pattern. The combined
 * parent-plus-subfolder path must then exist or be created after the user agrees. The parent and
 * combined paths are both stored in the global property store.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using Installer.ViewModel;
using Installer.InstallerUtil;
using InstResources;

namespace Installer
{
    /// <summary>
    /// Interaction logic for GenericFileLocationPage.xaml
    /// </summary>
    public partial class GenericFileLocationPage : Page, IPageInFrame
    {
        #region Private Constants
        private const string PageName = "GenericFileLocationPage";
        #endregion

        #region Private Memebr variables
        /// <summary>
        /// Subfolder name set in Page_Initialized and used by the preview and by validation. It
        /// stays empty when the configuration lacks FileDestination.
        /// </summary>
        private string _fileDest = string.Empty;
        #endregion

        #region Constructor
        public GenericFileLocationPage()
        {
            this.InitializeComponent();
        }
        #endregion

        /// <summary>
        ///  Initialize var and other stuff
        ///  Bind GenericFileLocationVM to controls
        /// </summary>
        private void Page_Initialized(object sender, EventArgs e)
        {
            // Culture used for both resource lookups below, so the title and message match the
            // current UI language.
            CultureInfo culture = CultureInfo.CurrentUICulture;
            ResourceManager rm = ResourceStrings.ResourceManager;

            ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
            if (locator != null)
            {
                this.DataContext = locator.GenericFileLocationViewModel;
            }

            Window1 window = (Window1)System.Windows.Application.Current.MainWindow;

            // Get the GenericFileLocationPage configuration.
            var pageConfig = window.PageConfig(PageName);

            if (locator != null)
            {
                if (pageConfig != null)
                {
                    // If DialogTitleText or DialogMessageText is missing, reading Value throws and
                    // the error is only logged. _fileDest is read first, so it survives that
                    // failure.
                    try
                    {
                        var fileDestination = pageConfig.Element("FileDestination");
                        _fileDest = fileDestination != null ? fileDestination.Value : string.Empty;
                        var dialogTitleText = pageConfig.Element("DialogTitleText");
                        // The configuration holds resource keys, not display text.
                        tbTitle.Text = rm.GetString(dialogTitleText.Value, culture);
                        var dialogMsg = pageConfig.Element("DialogMessageText");
                        tbMessage.FontWeight = FontWeights.Bold;
                        tbMessage.Text = rm.GetString(dialogMsg.Value, culture);
                    }
                    catch (Exception ex)
                    {
                        Installer.InstallerUtil.GlobalLog.LogError(ex, "GenericFileLocationPage encountered a problem");
                    }
                }

                // A backslash separator is added only when the typed text does not already end in
                // one. For example, "D:\Apps" gives a bold "\Data" and "D:\Apps\" gives a bold
                // "Data".
                if (FileDestinationLocation.Text.Length > 0)
                {
                    tbFileDestinationComplete.Inlines.Add((FileDestinationLocation.Text[FileDestinationLocation.Text.Length - 1] != '\\') ? new Bold(new Run("\\" + _fileDest)) : new Bold(new Run(_fileDest)));
                }
                else
                {
                    tbFileDestinationComplete.Inlines.Add(new Bold(new Run(_fileDest)));
                }

                locator.GenericFileLocationViewModel.FileLocation = _fileDest;
            }
        }

        public bool VerifySaveInputValue()
        {
            ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
            GlobalPropertyStore globalprop = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            if (locator != null)
            {
                string location = locator.GenericFileLocationViewModel.GenericFileLocation;

                // The path must start with a drive letter and colon, or with a backslash. It must
                // then be either a single backslash or segments that each start with a backslash
                // followed by a non-backslash. The characters / : * ? < > " | are excluded after
                // that. "C:\" and "D:\Apps\Data" pass, while "Apps\Data", "C:Apps" and "C:\\"
                // fail.
                Regex r = new Regex(@"^(([a-zA-Z]\:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>" + "\"" + @"|]*))+)$");

                // Blank, whitespace-only and pattern-failing input all get the same tooltip.
                if (string.IsNullOrEmpty(location) || string.IsNullOrEmpty(location.Trim()) || !r.IsMatch(location))
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(FileDestinationLocation, ResourceStrings.InputValidFolderName, 3, "Right");
                    return false;
                }

                try
                {
                    // The check and creation apply to the combined path, not to the typed folder.
                    // Path.Combine("D:\Apps", "Data") gives D:\Apps\Data, and an empty _fileDest
                    // leaves the typed folder unchanged.
                    if (Directory.Exists(System.IO.Path.Combine(location, _fileDest)) == false)
                    {
                        if (MessageBox.Show(LocalizationString.GetGeneralString("FolderExist"), globalprop.GlobalBrandProductTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            try
                            {
                                if (Directory.CreateDirectory(System.IO.Path.Combine(location, _fileDest)).Exists == false)
                                {
                                    // An unexpected Exists of false is routed into the inner
                                    // catch, whose message names the typed parent folder.
                                    throw new Exception(string.Format(LocalizationString.GetGeneralString("CantCreateFolder") + "{0}", location));
                                }
                            }
                            catch (Exception exp)
                            {
                                string canNotCreateFolderMsg = LocalizationString.GetGeneralString("CantCreateFolder");
                                MessageBox.Show(string.Format(canNotCreateFolderMsg + " {0}, {1}", location, exp.Message));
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
                    // Any exception from the existence check or the dialog rejects the page
                    // without a message.
                    return false;
                }

                // Both the parent folder and the combined path are saved, so the combined path is
                // always derived from the parent just stored.
                globalprop.GlobalSystemDriveFolder = location;
                globalprop.GlobalGenericFileLocation = System.IO.Path.Combine(globalprop.GlobalSystemDriveFolder, _fileDest);
            }

            return true;
        }

        #region IPageInFrame Members
        public bool CanExecuteBackPage()
        {
            return true;
        }

        public bool CanExecuteNextPage()
        {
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
                retObj = FindResource(resourceObject);
            }
            catch
            {
            }
            return retObj;
        }
        #endregion

        /// <summary>
        /// The preview is rebuilt from scratch on every change: the typed text appears plain,
        /// followed by the bold subfolder with a separator only when needed. Empty input shows just
        /// the subfolder.
        /// </summary>
        private void FileDestinationLocation_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbFileDestinationComplete.Inlines.Clear();
            tbFileDestinationComplete.Inlines.Add(new Run(FileDestinationLocation.Text));
            if (FileDestinationLocation.Text.Length > 0)
            {
                tbFileDestinationComplete.Inlines.Add((FileDestinationLocation.Text[FileDestinationLocation.Text.Length - 1] != '\\') ? new Bold(new Run("\\" + _fileDest)) : new Bold(new Run(_fileDest)));
            }
            else
            {
                tbFileDestinationComplete.Inlines.Add(new Bold(new Run(_fileDest)));
            }
        }
    }
}
