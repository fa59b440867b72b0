using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Security;
using System.Security.Principal;
using Installer.InstallTools;
using InstResources;

namespace Installer
{
    /// <summary>
    /// Interaction logic for DatabaseIntegratedAuthentication.xaml
    /// </summary>
    public partial class DatabaseIntegratedAuthentication : UserControl
    {
        #region Fields

        /// <summary>
        /// Static, so each new instance replaces the utilities object used by all existing
        /// instances.
        /// </summary>
        static InstallTools.WinUtilities _winUtilities;
        /// <summary>
        /// Static, so setting UserNameIsReadOnly on one instance affects all instances; it only
        /// takes effect when SetControlState runs.
        /// </summary>
        static bool _userNameIsReadOnly = false;

        #endregion

        #region Constructors

        public DatabaseIntegratedAuthentication()
        {
            InitializeComponent();
            _winUtilities = new InstallTools.WinUtilities();
        }

        #endregion

        #region Member Properties

        /// <summary>
        /// The logon-name part of the entered text, split out by WinUtilities.
        /// </summary>
        public string UserName
        {
            get
            {
                return _winUtilities.ParseLogonName(DbIntegratedAuthLoginId.Text);
            }
        }

        /// <summary>
        /// The domain part of the entered text, split out by WinUtilities.
        /// </summary>
        public string DomainName
        {
            get
            {
                return _winUtilities.ParseDomainName(DbIntegratedAuthLoginId.Text);
            }
        }

        public string UserFullyQualifiedName
        {
            get
            {
                return DbIntegratedAuthLoginId.Text;
            }
            set
            {
                DbIntegratedAuthLoginId.Text = value;
            }
        }

        public string Password
        {
            get
            {
                return DbIntegratedAuthLoginPassword.Password;
            }
            set
            {
                DbIntegratedAuthLoginPassword.Password = value;
            }
        }

        string ConfirmPassword
        {
            get
            {
                return DbIntegratedAuthLoginPasswordConfirm.Password;
            }
        }

        public SecureString SecurePassword
        {
            get
            {
                return DbIntegratedAuthLoginPassword.SecurePassword;
            }
        }

        public bool UserNameIsReadOnly
        {
            get
            {
                return _userNameIsReadOnly;
            }
            set
            {
                _userNameIsReadOnly = value;
            }
        }

        /// <summary>
        /// Evaluates every rule, including the account lookup, each time it is read.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return IsLoginValid(UserFullyQualifiedName, Password, ConfirmPassword);
            }
        }

        #endregion

        #region Class Methods

        public bool IsLoginSameAsCurrentUser(string userName)
        {
            string currentUserName = WindowsIdentity.GetCurrent().Name;

            return userName.ToLowerInvariant().Equals(currentUserName.ToLowerInvariant());
        }

        /// <summary>
        /// The &amp;&amp; chain stops at the first failing rule, so the account lookup in
        /// IsUserValid runs only after all cheaper checks pass. IsUserValid reads the name and
        /// password from the controls, not from these arguments.
        /// </summary>
        public bool IsLoginValid(string userName, string password, string confirmPassword)
        {
            return !string.IsNullOrEmpty(userName) &&
                   !string.IsNullOrEmpty(password) && 
                   !string.IsNullOrEmpty(confirmPassword) &&
                   !IsLoginSameAsCurrentUser(userName) &&
                   _winUtilities.IsUserNameFullyQualified(userName, true) &&
                   PasswordsMatch(password, confirmPassword) &&
                   IsUserValid();
        }
        #endregion

        #region Event Handlers

        private void Page_Initialized(object sender, EventArgs e)
        {
            SetControlState();
        }

        private void DbIntegratedAuthLoginId_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLoginStatusMessage(UserFullyQualifiedName, Password, ConfirmPassword);
        }

        private void DbIntegratedAuthLoginPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdateLoginStatusMessage(UserFullyQualifiedName, Password, ConfirmPassword);
        }

        private void DbIntegratedAuthLoginPasswordConfirm_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdateLoginStatusMessage(UserFullyQualifiedName, Password, ConfirmPassword);
        }
        #endregion

        #region Utility Functions
        /// <summary>
        /// When disabled, the message is cleared and no validation runs. When enabled, a valid
        /// login clears the message, otherwise the first failing rule is shown; the login box also
        /// stays disabled while the user name is read-only.
        /// </summary>
        public void SetControlState(bool isEnabled = true)
        {
            DbIntegratedAuthLoginId.IsEnabled = !UserNameIsReadOnly && isEnabled;
            DbIntegratedAuthLoginPassword.IsEnabled = isEnabled;
            DbIntegratedAuthLoginPasswordConfirm.IsEnabled = isEnabled;

            if (!isEnabled || IsValid)
            {
                ClearValidationMessage();
            }
            else
            {
                UpdateLoginStatusMessage(UserFullyQualifiedName, Password, ConfirmPassword);
            }
        }

        /// <summary>
        /// Runs on every keystroke. Rules are checked one at a time, so only the first failure
        /// is shown; the final IsLoginValid call catches a rejected account.
        /// </summary>
        void UpdateLoginStatusMessage(string userName, string password, string confirmPassword)
        {
            if (string.IsNullOrEmpty(userName))
            {
                ValidationMessage.Text = InstResources.ResourceStrings.UserNameEmpty;
                return;
            }

            if (!_winUtilities.IsUserNameFullyQualified(userName, true))
            {
                ValidationMessage.Text = InstResources.ResourceStrings.UserNameInvalid;
                ToolTipFunctions.ShowToolTipsOnDemand(DbIntegratedAuthLoginId, InstResources.ResourceStrings.FullyQualifiedUserNameFormat, 3, "Right");
                return;
            }

            if (IsLoginSameAsCurrentUser(userName))
            {
                ValidationMessage.Text = ResourceStrings.UserMustBeDifferentThanInstallerName;
                return;
            }

            // Both password fields must be filled before the match check, so a half-entered pair
            // reports the empty message rather than a mismatch.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(confirmPassword))
            {
                ValidationMessage.Text = InstResources.ResourceStrings.PasswordEmpty;
                return;
            }

            if (!PasswordsMatch(password, confirmPassword))
            {
                ValidationMessage.Text = InstResources.ResourceStrings.PasswordsDontMatch;
                return;
            }

            // Reached only when every earlier rule passed, so a failure here comes from the
            // account lookup in IsUserValid.
            if (!IsLoginValid(userName, password, confirmPassword))
            {
                ValidationMessage.Text = InstResources.ResourceStrings.UserNameOrPasswordIncorrect;
                return;
            }

            ClearValidationMessage();
        }

        void ClearValidationMessage()
        {
            ValidationMessage.Text = string.Empty;
        }

        bool PasswordsMatch(string password, string confirmPassword)
        {
            // Ordinal, case-sensitive comparison.
            return string.Equals(password, confirmPassword);
        }

        /// <summary>
        /// Tries the directory first and falls back to a local-account check with the same domain,
        /// user and password taken from the controls.
        /// </summary>
        bool IsUserValid()
        {
            bool userIsValid = _winUtilities.CheckValidUserInActiveDirectory(DomainName, UserName, Password);
            if (!userIsValid)
                userIsValid = _winUtilities.CheckLocalUserExists(DomainName, UserName, Password);

            return userIsValid;
        }
        #endregion
    }
}
