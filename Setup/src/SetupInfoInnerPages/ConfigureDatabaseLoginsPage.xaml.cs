namespace Installer.SetupInfoInnerPages
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Xml.Linq;
    using Installer.InstallerUtil;

    /// <summary>
    /// Interaction logic for ConfigureDatabaseLoginsPage.xaml
    /// This page is used to get user database login credentials
    /// </summary>
    public partial class ConfigureDatabaseLoginsPage : Page, IPageInFrame
    {
        /// <summary>
        /// pageName default value is "ConfigureDatabaseLoginsPage"
        /// </summary>
        private readonly string pageName = "ConfigureDatabaseLoginsPage";

        /// <summary>
        /// xmlPageConfig refers to the config for this page.
        /// </summary>
        private XElement xmlPageConfig;

        /// <summary>
        /// Registry key under which the stored SQL cipher text is looked up; set in
        /// Page_Initialized and replaced by the upgrade source key when upgrading.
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
        /// True when the wizard runs the PasswordReset action; it locks the auth mode choice and
        /// the integrated user name.
        /// </summary>
        private bool _isPasswordReset;
        private bool _isReconfiguring;

        /// <summary>
        /// Initializes a new instance of the ConfigureDatabaseLoginsPage class.
        /// </summary>
        public ConfigureDatabaseLoginsPage()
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
            // The main window and the "GlobalProp" entry are read here, not in the constructor, so
            // this page needs both to exist before it is initialized.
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
                    // A missing or unparsable Show attribute leaves the meter off, because
                    // TryParse writes false on failure.
                    bool.TryParse(attribute.Value, out this.showPasswordMeter);
                }
            }

            this._isPasswordReset = this.globalProp.GlobalAction == "PasswordReset";
            // A missing or non-boolean IsReconfiguring value parses as false.
            bool.TryParse(InstallTools.VariableStore.Instance["IsReconfiguring"], out this._isReconfiguring);

            // The default root is "<brand root>\<display version>", for example "Root\5.1" from
            // root "Root" and version "5.1".
            this._registryPasswordRoot = $"{this.globalProp.GlobalBrandRegistryRoot}\\{this.globalProp.GlobalDisplayVersion}";
            if (string.Equals(this.globalProp.GlobalAction, "Upgrade", StringComparison.InvariantCultureIgnoreCase))
            {
                // An upgrade reads the password from the previous install's key; a null key
                // becomes an empty root, not a null one.
                this._registryPasswordRoot = this.globalProp.GlobalUpgradeFromRegKey ?? "";
            }

            // Without a value from this run or stored cipher text a fresh random password is
            // encrypted here, so the null check below finds a value and skips the registry load.
            if (string.IsNullOrEmpty(this.globalProp.GlobalDatabaseAccountPassword) && !CommonFuncs.SqlCipherTextExists(this._registryPasswordRoot))
            {
                this.GenerateDefaultPassword();
            }

            if (string.IsNullOrEmpty(this.globalProp.GlobalDatabaseAccountPassword))
            {
                // A value already present from an earlier visit to this page is kept, so going
                // Back and Next does not discard a password the user changed.
                this.globalProp.GlobalDatabaseAccountPassword = CommonFuncs.LoadSQLCipherText(this._registryPasswordRoot);
            }

           

            // Set various properties
            this.DbLoginControl.ShowUsername = false;
            this.DbLoginControl.Mode = "Database";
            this.DbLoginControl.ShowPasswordStrengthMeter = this.showPasswordMeter;
            this.DbLoginControl.ShowPlaintextPasswordToggle = false;
            this.DbLoginControl.PromptToChangePassword = true;
            this.DbLoginControl.WarnOnPasswordChange = true;
            // Outside a password reset the login control is flagged as a configure action.
            if (!this._isPasswordReset)
            {
                this.DbLoginControl.GlobalActionConfigure = true;
            }

            if (this.globalProp.GlobalSQLIntegratedAuthEnabled)
            {
                this.DbIntegratedAuthLoginControl.UserFullyQualifiedName = this.globalProp.GlobalSQLIntegratedAuthUserFullyQualifiedName;
                this.UseSqlIntegratedAuthOption.IsChecked = true;
            }

            // On reset or reconfigure only the mode already in use stays selectable, so the
            // authentication mode cannot be switched there.
            if (this._isPasswordReset || this._isReconfiguring)
            {
                this.UseSqlMixedModeAuthOption.IsEnabled = !this.globalProp.GlobalSQLIntegratedAuthEnabled;
                this.UseSqlIntegratedAuthOption.IsEnabled = this.globalProp.GlobalSQLIntegratedAuthEnabled;
                this.DbIntegratedAuthLoginControl.UserNameIsReadOnly = this._isPasswordReset;
            }

            // This call also writes GlobalSQLIntegratedAuthEnabled back, so it must come after
            // every read of that flag above.
            this.SetAuthControlsState(!this.globalProp.GlobalSQLIntegratedAuthEnabled);
        }

        /// <summary>
        /// function to verify input value 
        /// </summary>
        /// <returns>returns true if verified successfully</returns>
        public bool VerifyInputValue()
        {
            bool isValid = false;

            // The branch follows the global flag, which the radio button handlers keep in step
            // with the visible choice.
            if (this.globalProp.GlobalSQLIntegratedAuthEnabled)
            {
                isValid = this.DbIntegratedAuthLoginControl.IsValid;
                if (isValid)
                {
                    this.globalProp.GlobalSQLIntegratedAuthUserName = this.DbIntegratedAuthLoginControl.UserName;
                    this.globalProp.GlobalSQLIntegratedAuthUserFullyQualifiedName = this.DbIntegratedAuthLoginControl.UserFullyQualifiedName;
                    this.globalProp.GlobalSQLIntegratedAuthPassword = this.DbIntegratedAuthLoginControl.Password;
                }
            }
            else
            {
                isValid = this.DbLoginControl.IsValid();
                // The stored cipher text is replaced only when the user changed the password;
                // otherwise the loaded or generated value is kept as is.
                if (isValid && this.DbLoginControl.PasswordHasChanged)
                {
                    var systemKey = CommonFuncs.RetrieveSystemKey(this.globalProp);
                    byte[] cipherBytes = CommonFuncs.EncryptSecureString(systemKey, this.DbLoginControl.SecurePassword);
                    // The password is stored as Base64 of the cipher bytes encrypted with the
                    // system key, never as plain text.
                    this.globalProp.GlobalDatabaseAccountPassword = Convert.ToBase64String(cipherBytes);
                    this.globalProp.GlobalChangeDatabaseAccountPassword = true;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Generates a new password for use by the user
        /// </summary>
        private void GenerateDefaultPassword()
        {
            // A GUID-based secure string is used as a default the user does not have to enter.
            var defaultPassword = CommonFuncs.GenerateSecureStringGuid();
            var systemKey = CommonFuncs.RetrieveSystemKey(this.globalProp);
            var passwordBytes = CommonFuncs.EncryptSecureString(systemKey, defaultPassword);
            this.globalProp.GlobalDatabaseAccountPassword = Convert.ToBase64String(passwordBytes);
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

        // **************************************************
        // * Control events and handlers
        // **************************************************

        private void UseSqlMixedModeAuthOption_Click(object sender, RoutedEventArgs e)
        {
            // The default argument true selects mixed mode.
            this.SetAuthControlsState();
        }

        private void UseSqlIntegratedAuthOption_Click(object sender, RoutedEventArgs e)
        {
            this.SetAuthControlsState(false);
        }

        /// <summary>
        /// Keeps the two login controls mutually exclusive and stores the chosen mode in the global
        /// store.
        /// </summary>
        private void SetAuthControlsState(bool isMixedMode = true)
        {
            this.DbLoginControl.IsEnabled = isMixedMode;
            this.DbIntegratedAuthLoginControl.SetControlState(!isMixedMode);
            this.globalProp.GlobalSQLIntegratedAuthEnabled = !isMixedMode;
        }

        /// <summary>
        /// Display tooltip information
        /// </summary>
        /// <param name="sender">sender argument</param>
        /// <param name="e">event argument</param>
        private void SqlMixedModeAuthHelp_MouseEnter(object sender, MouseEventArgs e)
        {
            this.SqlMixedModeAuthHelp.ToolTip = new ToolTip
            {
                Content = InstResources.ResourceStrings.UseSQLMixedModeAuthDescription,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Left
            };
        }

        /// <summary>
        /// Display tooltip information
        /// </summary>
        /// <param name="sender">sender argument</param>
        /// <param name="e">event argument</param>
        private void SqlIntegratedAuthHelp_MouseEnter(object sender, MouseEventArgs e)
        {
            this.SqlIntegratedAuthHelp.ToolTip = new ToolTip
            {
                Content = InstResources.ResourceStrings.UseSQLIntegratedAuthDescription,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Left
            };
        }
    }
}
