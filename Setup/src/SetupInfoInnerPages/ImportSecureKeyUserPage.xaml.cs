/*
 * Sets up the system encryption key for the install, either by generating a new one or by
 * importing one from a .key file. The key ends up in GlobalAdvancedEncryptionKey. The constructor
 * relies on Page_Initialized having set _globalProp during InitializeComponent. It then chooses
 * which panel to show, restores a previously imported key, and loads stored account cipher texts
 * from the registry path. The radio-button and import handlers keep _nextEnabled in step with
 * whether a key is present and push that state to the main window's Next button. Importing hides
 * the export-key page, generating unhides it, and both paths can clear stored passwords through
 * ResetEncryptedPasswords.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Installer.InstallerUtil;
using InstResources;

namespace Installer.SetupInfoInnerPages
{
    /// <summary>
    /// Interaction logic for ImportSecureKeyUserPage.xaml
    /// </summary>
    public partial class ImportSecureKeyUserPage : Page, IPageInFrame
    {
        public const string PageName = "ImportSecureKeyUserPage";
        public const string SetupFlowControlStepNodeName = "ImportSystemKeyStepName";

        private bool _nextEnabled;
        private XElement _xmlPageConfig;
        private GlobalPropertyStore _globalProp;
        private string _registryPath;

        public ImportSecureKeyUserPage()
        {
            InitializeComponent();

            // Generating is offered only when the setup type supports it and the action is not
            // ImportSystemKey. Otherwise only the import panel is shown.
            var generateEnabled = CommonFuncs.SetupTypeGeneratesKey(_globalProp.GlobalSetupType) && _globalProp.GlobalAction != "ImportSystemKey";
            var importToggle = true;

            ImportGeneratePanel.Visibility = generateEnabled ? Visibility.Visible : Visibility.Collapsed;
            ImportPanel.Visibility = generateEnabled ? Visibility.Collapsed : Visibility.Visible;

            if (generateEnabled)
            {
                // A remembered key file name, such as one from an earlier visit to this page,
                // preselects import instead of generate.
                importToggle = !string.IsNullOrEmpty(_globalProp.GlobalSecurityKeyFilename);
                GenerateKeyRadioButton.IsChecked = !importToggle;
                ImportKeyRadioButtton.IsChecked = importToggle;
            }

            if (importToggle)
            {
                _nextEnabled = VerifyAndLoadKeyFromFile(_globalProp.GlobalSecurityKeyFilename);
            }
            // Whatever path ran above, Next ends up enabled exactly when a key is already in the
            // store.
            _nextEnabled = !string.IsNullOrEmpty(_globalProp.GlobalAdvancedEncryptionKey);

            // The path is the brand registry root and display version joined by a backslash: root
            // "R" and version "V" give "R\V".
            _registryPath = _globalProp.GlobalBrandRegistryRoot + "\\" + _globalProp.GlobalDisplayVersion;
            // Stored cipher text is loaded only when the password is still empty, so a value
            // already in the store is kept.
            if (string.IsNullOrEmpty(_globalProp.GlobalWindowsAccountPassword) && CommonFuncs.WindowsCipherTextExists(_registryPath))
            {
                _globalProp.GlobalWindowsAccountPassword = CommonFuncs.LoadWindowsCipherText(_registryPath);
            }

            if (string.IsNullOrEmpty(_globalProp.GlobalDatabaseAccountPassword) && CommonFuncs.SqlCipherTextExists(_registryPath))
            {
                _globalProp.GlobalDatabaseAccountPassword = CommonFuncs.LoadSQLCipherText(_registryPath);
            }

            EnableNextButton(_nextEnabled);
            // When the action is ImportSystemKey, Back is disabled, which matches
            // CanExecuteBackPage.
            EnableBackButton(_globalProp.GlobalAction != "ImportSystemKey");
        }

        public bool CanCancel()
        {
            return true;
        }

        public bool CanExecuteBackPage()
        {
            return _globalProp.GlobalAction != "ImportSystemKey";
        }

        public bool CanExecuteNextPage()
        {
            return _nextEnabled;
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            Window1 window1 = (Window1)Application.Current.MainWindow;
            _xmlPageConfig = window1.PageConfig(PageName);
            _globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            this.DataContext = _globalProp;
        }

        private void GenerateRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // A fresh key is generated, and the file name is cleared so the import path no longer
            // counts as satisfied. The export page is unhidden, undoing what an import sets.
            _globalProp.GlobalAdvancedEncryptionKey = CommonFuncs.GenerateSystemKey();

            ResetEncryptedPasswords();

            _globalProp.GlobalHideExportKeyPage = false;
            _globalProp.GlobalSecurityKeyFilename = string.Empty;
            AnotherImportKeyBtn.IsEnabled = false;
            Message1.Text = Message2.Text = string.Empty;
            _nextEnabled = true;
            EnableNextButton(_nextEnabled);
        }

        private void ImportRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            AnotherImportKeyBtn.IsEnabled = true;
            // Next requires both a file name and an extracted key, so returning to import after
            // generating leaves Next off until a file is loaded.
            _nextEnabled = !string.IsNullOrEmpty(_globalProp.GlobalSecurityKeyFilename) && !string.IsNullOrEmpty(_globalProp.GlobalAdvancedEncryptionKey);
            EnableNextButton(_nextEnabled);
        }

        private void ImportKeyBtn_OnClick(object sender, RoutedEventArgs e)
        {
            // State is cleared before the dialog opens, so cancelling it leaves no key and Next
            // disabled.
            _globalProp.GlobalSecurityKeyFilename = string.Empty;
            Message1.Text = Message2.Text = string.Empty;
            _globalProp.GlobalAdvancedEncryptionKey = string.Empty;
            _nextEnabled = false;
            _globalProp.GlobalIsOverwritingKey = false;

            var openFileDialog = new System.Windows.Forms.OpenFileDialog()
            {
                Filter = "Key (*.key)|*.key"
            };

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // If a key already exists at the registry path, the user must confirm. Declining
                // returns with Next disabled and the key cleared, and GlobalIsOverwritingKey
                // becomes true only on a Yes.
                if (CommonFuncs.SystemKeyAlreadyExists(_registryPath))
                {
                    if (MessageBox.Show(ResourceStrings.KeyExistsOverwrite, ResourceStrings.KeyExists, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        EnableNextButton(_nextEnabled);
                        return;
                    }
                    _globalProp.GlobalIsOverwritingKey = true;
                }

                _nextEnabled = VerifyAndLoadKeyFromFile(openFileDialog.FileName);

                if (!_nextEnabled)
                {
                    MessageBox.Show(ResourceStrings.KeyFileInvalidKey, ResourceStrings.InvalidKey, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            EnableNextButton(_nextEnabled);
        }

        /// <summary>
        /// The key is cleared first so that an invalid file leaves it empty and the result false.
        /// Passwords are reset only for Install. A valid file sets both messages and the file name,
        /// extracts the key and hides the export page, and the result is true only when the
        /// extraction gave a non-empty key.
        /// </summary>
        private bool VerifyAndLoadKeyFromFile(string filePath)
        {
            var result = false;
            _globalProp.GlobalAdvancedEncryptionKey = string.Empty;

            if (_globalProp.GlobalAction == "Install")
            {
                ResetEncryptedPasswords();
            }

            if (CommonFuncs.KeyFileIsValid(filePath))
            {
                Message1.Text = Message2.Text = filePath;
                _globalProp.GlobalSecurityKeyFilename = filePath;
                _globalProp.GlobalAdvancedEncryptionKey = CommonFuncs.ExtractSystemKeyFromFile(filePath);
                _globalProp.GlobalHideExportKeyPage = true;
                result = !string.IsNullOrEmpty(_globalProp.GlobalAdvancedEncryptionKey);
            }
            return result;
        }

        private void EnableNextButton(bool enable)
        {
            Window1 window1 = (Window1)Application.Current.MainWindow;
            _xmlPageConfig = window1.PageConfig(PageName);

            //find next button
            ButtonPanel btnPanel = (ButtonPanel)window1.ButtonFrame.Content;
            // The button panel is taken from the main window's ButtonFrame, so this page toggles
            // Next directly instead of waiting for CanExecuteNextPage.
            btnPanel.NextButton.IsEnabled = enable;
        }

        private void EnableBackButton(bool enable)
        {
            Window1 window1 = (Window1)Application.Current.MainWindow;
            _xmlPageConfig = window1.PageConfig(PageName);

            //find back button
            ButtonPanel btnPanel = (ButtonPanel)window1.ButtonFrame.Content;
            btnPanel.BackButton.IsEnabled = enable;
        }

        private void ResetEncryptedPasswords()
        {
            // The supervisor password, its change flag, and the database and Windows account
            // passwords are all cleared, so they must be entered again.
            _globalProp.GlobalSupervisorPassword = string.Empty;
            _globalProp.GlobalChangeSupervisorPassword = false;
            _globalProp.GlobalDatabaseAccountPassword = string.Empty;
            _globalProp.GlobalWindowsAccountPassword = string.Empty;
        }
    }
}
