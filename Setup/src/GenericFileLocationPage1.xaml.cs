/*
 * Asks for a folder that is used exactly as typed, with no subfolder appended. Initialization
 * reads resource keys for the title and message from the page configuration and passes the
 * configured FileDestination to the view model's FileLocation. On Next, the path must be non-blank
 * and must exist. For the restore setup types a missing folder is rejected outright, while for
 * other types the user is offered to create it. The accepted path is stored in
 * GlobalGenericFileLocation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using System.Resources;
using System.Text;
using Installer.ViewModel;
using Installer.InstallerUtil;
using InstResources;

namespace Installer
{
    /// <summary>
    /// Interaction logic for GenericFileLocationPage1.xaml
    /// </summary>
    public partial class GenericFileLocationPage1 : Page, IPageInFrame
    {
        #region Private Constants
        private const string PageName = "GenericFileLocationPage1";
        #endregion

        #region Constructor
        public GenericFileLocationPage1()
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
            ResourceManager rm = ResourceStrings.ResourceManager;

            ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
            if (locator != null)
            {
                this.DataContext = locator.GenericFileLocationViewModel;
            }

            Window1 window = (Window1)System.Windows.Application.Current.MainWindow;

            // Get the GenericFileLocationPage configuration.
            var pageConfig = window.PageConfig(PageName);

            // Stays empty when the locator, the configuration or its FileDestination element is
            // missing.
            string fileDest = string.Empty;

            if (locator != null)
            {
                if (pageConfig != null)
                {
                    // A missing title or message element makes Value throw. The error is only
                    // logged, and fileDest has already been read by then.
                    try
                    {
                        var fileDestination = pageConfig.Element("FileDestination");
                        fileDest = fileDestination != null ? fileDestination.Value : string.Empty;
                        var dialogTitleText = pageConfig.Element("DialogTitleText");
                        tbTitle.Text = rm.GetString(dialogTitleText.Value, CultureInfo.CurrentUICulture);
                        var dialogMsg = pageConfig.Element("DialogMessageText");
                        tbMessage.FontWeight = FontWeights.Bold;
                        tbMessage.Text = rm.GetString(dialogMsg.Value, CultureInfo.CurrentUICulture);
                    }
                    catch (Exception ex)
                    {
                        GlobalLog.Log(GlobalLog.LogLevel.Error, ex, "GenericFileLocationPage encountered a problem");
                    }
                }

                locator.GenericFileLocationViewModel.FileLocation = fileDest;
            }
        }

        /// <summary>
        /// Unlike GenericFileLocationPage, no path-format pattern is applied here, only the blank
        /// check and the existence check.
        /// </summary>
        public bool VerifySaveInputValue()
        {
            ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
            GlobalPropertyStore globalprop = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            if (locator != null)
            {
                string location = locator.GenericFileLocationViewModel.GenericFileLocation;

                if (string.IsNullOrEmpty(location) || string.IsNullOrEmpty(location.Trim()))
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(FileDestinationLocation, ResourceStrings.InputValidFolderName, 3, "Right");
                    return false;
                }
                try
                {
                    if (Directory.Exists(location) == false)
                    {
                        // When IsCurrentSetupType accepts this restore list, a missing folder is
                        // reported and rejected without offering to create it, because a restore
                        // needs existing content.
                        if(globalprop.IsCurrentSetupType("Restore|RestoreDatabase|RestoreFiles"))
                        {
                            string invalidFolderMsg = string.Format(LocalizationString.GetGeneralString("FolderNotExistNotCreate"), "'" + location + "'");
                            // Unlike the other pages, this page uses GlobalBrandProductName, not
                            // GlobalBrandProductTitle, as the dialog caption.
                            MessageBox.Show(invalidFolderMsg, globalprop.GlobalBrandProductName);
                            return false;
                        }

                        // Answering No returns false so the user can enter another folder. Only
                        // Yes attempts creation.
                        if (MessageBox.Show(LocalizationString.GetGeneralString("FolderExist"), globalprop.GlobalBrandProductName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            try
                            {
                                if (Directory.CreateDirectory(location).Exists == false)
                                {
                                    // An unexpected Exists of false is routed into the inner catch
                                    // so that it gets the same message box as a real creation
                                    // failure.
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
                    // Any exception from the existence check, the setup-type test or the dialog
                    // rejects the page without a message.
                    return false;
                }

                // The location is stored as typed, untrimmed, because only the blank check
                // examined the trimmed form.
                globalprop.GlobalGenericFileLocation = location;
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
            // Next is allowed only when VerifySaveInputValue succeeds, so each click may prompt
            // again.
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
