namespace Installer.SetupInfoInnerPages
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Xml.Linq;
    using Installer.InstallerUtil;

    /// <summary>
    /// Interaction logic for ConfigureWindowsUsersPage.xaml
    /// This page is used to get user windows login credentials
    /// </summary>
    public partial class ConfigureWindowsUsersPage : Page, IPageInFrame
    {
        /// <summary>
        /// pageName default value is "ConfigureWindowsUsersPage"
        /// </summary>
        private readonly string pageName = "ConfigureWindowsUsersPage";

        /// <summary>
        /// xmlPageConfig refers to the config for this page.
        /// </summary>
        private XElement xmlPageConfig;

        /// <summary>
        /// Registry key used to find the stored Windows account cipher text; the upgrade source key
        /// when upgrading.
        /// </summary>
        private string _registryPasswordRoot = string.Empty;

        /// <summary>
        /// The globalProp holds various properties
        /// </summary>
        private GlobalPropertyStore globalProp;

        /// <summary>
        /// showPasswordMeter indicates whether the password strength meter
        /// should be shown.
        /// </summary>
        private bool showPasswordMeter;

        /// <summary>
        /// Initializes a new instance of the ConfigureWindowsUsersPage class.
        /// </summary>
        public ConfigureWindowsUsersPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// function to initialize the page
        /// </summary>
        /// <param name="sender">sender argument</param>
        /// <param name="e">event argument</param>
        private void Page_Initialized(object sender, EventArgs e)
        {
            var window = (Window1)Application.Current.MainWindow;
            this.xmlPageConfig = window.PageConfig(this.pageName);
            this.globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            this.DataContext = this.globalProp;

            XElement element = this.xmlPageConfig.Element(XName.Get("Meter"));
            if (element != null)
            {
                XAttribute attribute = element.Attribute(XName.Get("Show"));
                if (attribute != null)
                {
                    bool.TryParse(attribute.Value, out this.showPasswordMeter);
                }
            }

            // Same root rule as the database page: "<brand root>\<display version>", replaced on
            // upgrade by the old key, or by an empty string when that is null.
            this._registryPasswordRoot = $"{this.globalProp.GlobalBrandRegistryRoot}\\{this.globalProp.GlobalDisplayVersion}";
            if (string.Equals(this.globalProp.GlobalAction, "Upgrade", StringComparison.InvariantCultureIgnoreCase))
            {
                this._registryPasswordRoot = this.globalProp.GlobalUpgradeFromRegKey ?? "";
            }

            // Without a value from this run or stored cipher text a random default is encrypted,
            // so the load below is skipped because the value is now set.
            if (string.IsNullOrEmpty(this.globalProp.GlobalWindowsAccountPassword) && !CommonFuncs.WindowsCipherTextExists(this._registryPasswordRoot))
            {
                this.GenerateDefaultPassword();
            }

            // A value set earlier in this run is kept so returning to the page does not overwrite
            // it.
            if (string.IsNullOrEmpty(this.globalProp.GlobalWindowsAccountPassword))
            {
                this.globalProp.GlobalWindowsAccountPassword = CommonFuncs.LoadWindowsCipherText(this._registryPasswordRoot);
            }
            

            // Set various properties
            this.WindowsLoginControl.ShowUsername = false;
            this.WindowsLoginControl.Mode = "Windows";
            this.WindowsLoginControl.ShowPasswordStrengthMeter = this.showPasswordMeter;
            this.WindowsLoginControl.ShowPlaintextPasswordToggle = false;
            this.WindowsLoginControl.PromptToChangePassword = true;
            this.WindowsLoginControl.WarnOnPasswordChange = true;
            // The configure flag is set for every action but PasswordReset.
            if (this.globalProp.GlobalAction != "PasswordReset")
            {
                this.WindowsLoginControl.GlobalActionConfigure = true;
            }
        }

        /// <summary>
        /// function to verify input value 
        /// </summary>
        /// <returns>returns true if verified successfully</returns>
        public bool VerifyInputValue()
        {
            var valid = this.WindowsLoginControl.IsValid();
            // Only a changed password is re-encrypted; an unchanged one keeps the existing cipher
            // text.
            if (valid && this.WindowsLoginControl.PasswordHasChanged)
            {
                var securePassword = this.WindowsLoginControl.SecurePassword;
                var systemKey = CommonFuncs.RetrieveSystemKey(this.globalProp);
                var cipherBytes = CommonFuncs.EncryptSecureString(systemKey, securePassword);
                // Stored as Base64 of the bytes encrypted with the system key.
                this.globalProp.GlobalWindowsAccountPassword = Convert.ToBase64String(cipherBytes);
                this.globalProp.GlobalChangeWindowsAccountPassword = true;
            }
            return valid;
        }

        /// <summary>
        /// Generates a new password for use by the user
        /// </summary>
        private void GenerateDefaultPassword()
        {
            // A GUID-based default password, encrypted before it is stored.
            var defaultPassword = CommonFuncs.GenerateSecureStringGuid();
            var systemKey = CommonFuncs.RetrieveSystemKey(this.globalProp);
            var passwordBytes = CommonFuncs.EncryptSecureString(systemKey, defaultPassword);
            this.globalProp.GlobalWindowsAccountPassword = Convert.ToBase64String(passwordBytes);
        }

        /// <summary>
        /// validates the return value
        /// </summary>
        /// <returns>returns true if validated successfully</returns>
        public bool CanExecuteBackPage()
        {
            return true;
        }

        /// <summary>
        /// validates the return value
        /// </summary>
        /// <returns>returns true if validated successfully</returns>
        public bool CanExecuteNextPage()
        {
            return this.VerifyInputValue();
        }

        /// <summary>
        /// validates the return value
        /// </summary>
        /// <returns>returns true if validated successfully</returns>
        public bool CanCancel()
        {
            return true;
        }
    }
}
