/*
 * Lets the user save the system key to a .key file and gates the wizard's Next button on that
 * export. Page_Initialized reads the shared GlobalPropertyStore and either keeps Next disabled or,
 * for the standalone "ExportSystemKey" action, turns the shared button panel into a single Close
 * step. ExportKeyBtn_OnClick first tries the advanced encryption key, then falls back to the
 * external security updater, then checks the written file. The CanCancel and CanExecuteNextPage
 * methods read the same action to decide whether to close the application instead of navigating.
 */
namespace Installer.SetupInfoInnerPages
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Controls;
    using System.Xml.Linq;
    using Installer.InstallerUtil;
    using Installer.SetupInfoInnerPages.Security;

    /// <summary>
    /// Interaction logic for ExportSecureKeyUserPage.xaml
    /// This page is used to export the system key to a file
    /// </summary>
    public partial class ExportSecureKeyUserPage : Page, IPageInFrame
    {
        #region Public Constants

        /// <summary>
        /// Key used to fetch this page's configuration element from the main window.
        /// </summary>
        public const string PageName = "ExportSecureKeyUserPage";
        public const string SetupFlowControlStepNodeName = "ExportSystemKeyStepName";

        #endregion

        #region Private Members

        /// <summary>
        /// xmlPageConfig refers to the config for this page.
        /// </summary>
        private XElement _xmlPageConfig;

        /// <summary>
        /// The global property which stores various properties of the installation.
        /// </summary>
        private GlobalPropertyStore _globalProp;

        /// <summary>
        /// Indicates whether the next button is enabled.
        /// </summary>
        private bool _nextEnabled;
        
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ExportSecureKeyUserPage class.
        /// </summary>
        public ExportSecureKeyUserPage()
        {
            this.InitializeComponent();
            // Starts false so Next stays disabled until an export call reports success.
            _nextEnabled = false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// For "ExportSystemKey" cancelling shuts the whole application down and returns false, so
        /// the wizard does not handle the cancel itself. Any other action allows a normal cancel.
        /// </summary>
        public bool CanCancel()
        {
            if (_globalProp.GlobalAction == "ExportSystemKey")
            {
                System.Windows.Application.Current.Shutdown();
                return false;
            }
            else
            {
                return true;
            }
        }

        public bool CanExecuteBackPage()
        {
            var canExecuteBack = true;

            if (_globalProp.GlobalAction == "ExportSystemKey")
            {
                canExecuteBack = false;
            }

            return canExecuteBack;
        }

        /// <summary>
        /// For "ExportSystemKey" Next is labelled Close: it closes the main window and returns
        /// false so no page change follows. Otherwise it returns whether an export has succeeded.
        /// </summary>
        public bool CanExecuteNextPage()
        {
            if (_globalProp.GlobalAction == "ExportSystemKey")
            {
                System.Windows.Application.Current.MainWindow.Close();
                _nextEnabled = false;
            }

            return _nextEnabled;
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            var window = (Window1)System.Windows.Application.Current.MainWindow;
            this._xmlPageConfig = window.PageConfig(PageName);
            this._globalProp = (GlobalPropertyStore) System.Windows.Application.Current.Properties["GlobalProp"];
            DataContext = this._globalProp;
            if (_globalProp.GlobalAction == "ExportSystemKey")
            {
                // The button panel belongs to the main window, so these changes affect the shared
                // wizard buttons while this page is shown.
                var buttonPanel = (ButtonPanel)window.ButtonFrame.Content;
                buttonPanel.BackButton.IsEnabled = false;
                buttonPanel.SetNextText("Close");
                buttonPanel.CancelButton.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                // In the normal flow Next is disabled here because _nextEnabled is still false.
                EnableNextButton(_nextEnabled);
            }
        }

        private void ExportKeyBtn_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clears the result text from any earlier attempt before a new export.
            Message.Text = string.Empty;

            var saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            // Produces the filter "Key (*.key)|*.key".
            saveFileDialog.Filter = String.Format("Key (*.{0})|*.{0}","key");
            var result = saveFileDialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                bool success = false;
                // using advanced encryption if it is supported
                if (!string.IsNullOrEmpty(_globalProp.GlobalAdvancedEncryptionKey))
                {
                    success = CommonFuncs.ExportKeyToFile(_globalProp.GlobalAdvancedEncryptionKey, saveFileDialog.FileName);
                }

                // attempt to export using install-side crypto capabilities
                if (!success)
                {
                    // Runs if no advanced key is set or that export failed, using the "exportkey"
                    // command with the chosen path and the program folder.
                    success = Installer.SetupInfoInnerPages.Security.SecureKeyOperator.RunSecurityUpdater(
                        "exportkey",
                        saveFileDialog.FileName, 
                        _globalProp.GlobalProgramFileFolder);
                }

                if (success) // this can take an indeterminate amount of time so recheck it here
                {
                    success = CommonFuncs.KeyFileIsValid(saveFileDialog.FileName);
                    // Next is enabled as soon as either export call reports success, whatever the
                    // file check above returns.
                    _nextEnabled = true;
                    EnableNextButton(_nextEnabled);
                }

                if (success)
                {
                    Message.Text = string.Format(InstResources.ResourceStrings.ExportSuccess, saveFileDialog.FileName);
                    return;
                }

                // Reached when both exports fail or the written file fails the check. If the
                // dialog is cancelled, none of this runs and the message stays empty.
                System.Windows.MessageBox.Show(InstResources.ResourceStrings.ExportError, InstResources.ResourceStrings.ExportKey, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }

            return;
        }

        private void EnableNextButton(bool enable)
        {
            // Also refreshes _xmlPageConfig from the main window each time it is called.
            var window = (Window1)System.Windows.Application.Current.MainWindow;
            _xmlPageConfig = window.PageConfig(PageName);
            var buttonPanel = (ButtonPanel)window.ButtonFrame.Content;
            buttonPanel.NextButton.IsEnabled = enable;
        }
        #endregion Public Methods
    }
}
