/*
 * Code-behind for a WPF page that collects a username and a password with a confirmation copy.
 * Each password exists twice, in a masked PasswordBox and a plain TextBox, and the show-characters
 * toggle copies values between the pairs while swapping which pair is visible. Setting the option
 * properties reruns SetControlVisibility. PromptToChangePassword locks the password fields until
 * ChangePassword_Click clears and unlocks them. The Next button is taken from the main window
 * during Page_Initialized and is then enabled or disabled from the strength meter's rating as the
 * user types, while IsValid runs the final checks.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Installer
{
    public partial class UsernameLoginPrompt
    {

        /// <summary>
        /// Compared against Mode in ChangePassword_Click to choose which warning strings to show;
        /// any other Mode shows no warning at all.
        /// </summary>
        public const string DATABASE = "Database";
        public const string WINDOWS = "Windows";

        /// <summary>
        /// Filled in Page_Initialized and dereferenced by SetControlState and the change handlers,
        /// so PromptToChangePassword, Password and those handlers must only run after the page has
        /// initialized.
        /// </summary>
        private Button _nextButton;
        private bool _showUsername = true;
        private bool _showPasswordStrengthMeter = false;
        private bool _showPlaintextPasswordToggle = false;
        private bool _promptToChangePassword = false;
        /// <summary>
        /// When true, ChangePassword_Click asks for OK/Cancel confirmation before discarding the
        /// current password.
        /// </summary>
        public bool WarnOnPasswordChange = false;
        /// <summary>
        /// Picks the dialog body in CallMsgBox: the installer text when true, the reset-password
        /// text when false.
        /// </summary>
        public bool GlobalActionConfigure = false;

        public bool ShowUsername
        {
            get { return _showUsername; }
            set
            {
                _showUsername = value;
                SetControlVisibility();
            }
        }

        public bool ShowPasswordStrengthMeter
        {
            get
            {
                return _showPasswordStrengthMeter;
            }
            set
            {
                _showPasswordStrengthMeter = value;
                SetControlVisibility();
            }
        }

        public bool ShowPlaintextPasswordToggle
        {
            get
            {
                return _showPlaintextPasswordToggle;
            }
            set
            {
                _showPlaintextPasswordToggle = value;
                SetControlVisibility();
            }
        }

        public string Mode { get; set; }

        public bool PromptToChangePassword
        {
            get
            {
                return _promptToChangePassword;
            }
            set
            {
                _promptToChangePassword = value;
                if (_promptToChangePassword)
                {
                    pbPassword.IsEnabled = false;
                    pbPasswordConfirm.IsEnabled = false;
                    tbPassword.IsEnabled = false;
                    tbPasswordConfirm.IsEnabled = false;
                    Password = string.Empty;
                }
                SetControlVisibility();
                // Setting Password above calls SetControlState(true), so this final call decides
                // the outcome. When prompting, it leaves the fields disabled and Next enabled.
                // Otherwise it enables the fields and disables Next until typing is rated.
                SetControlState(!PromptToChangePassword);
            }
        }

        private string _username;
        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                _username = value;
                // The getter returns the stored field, not tbUserName.Text, so edits typed into
                // the box are not seen through Username.
                tbUserName.Text = _username;
            }
        }

        public string Password
        {
            // Reads the masked box only; text typed while plain view is shown reaches it when the
            // view is switched back or the input is validated.
            get
            {
                return pbPassword.Password;
            }
            set
            {
                // Fills both pairs so either view shows the same value. SetControlState(true) then
                // makes the fields editable and disables Next.
                tbPassword.Text = value;
                tbPasswordConfirm.Text = value;
                pbPassword.Password = value;
                pbPasswordConfirm.Password = value;
                this.StrengthMeter.Rate(tbPassword);
                SetControlState(true);
            }
        }

        /// <summary>
        /// Read from the masked box, so it has the same sync rule as Password.
        /// </summary>
        public SecureString SecurePassword { get { return this.pbPassword.SecurePassword; } }



        public UsernameLoginPrompt()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            if (_nextButton == null)
            {
                // Assumes the main window is a Window1 whose ButtonFrame hosts a ButtonPanel; any
                // other arrangement makes a cast throw here.
                var p = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
                _nextButton = p.NextButton;
            }
            StrengthMeter.Rate(pbPassword);
        }

        private void SetControlVisibility()
        {
            if (ShowUsername)
            {
                tbUserName.Visibility = Visibility.Visible;
                UserNameLabel.Visibility = Visibility.Visible;
            }
            else
            {
                tbUserName.Visibility = Visibility.Collapsed;
                UserNameLabel.Visibility = Visibility.Collapsed;
            }

            if (ShowPasswordStrengthMeter)
            {
                tbFiller.Visibility = Visibility.Visible;
                StrengthMeter.Visibility = Visibility.Visible;
            }
            else
            {
                tbFiller.Visibility = Visibility.Collapsed;
                StrengthMeter.Visibility = Visibility.Collapsed;
            }

            if (ShowPlaintextPasswordToggle)
            {
                ShowPasswordChars.Visibility = Visibility.Visible;
            }
            else
            {
                ShowPasswordChars.Visibility = Visibility.Collapsed;
            }

            if (PromptToChangePassword)
            {
                ChangePassword.Visibility = Visibility.Visible;
            }
            else
            {
                ChangePassword.Visibility = Visibility.Collapsed;
            }
        }

        private void SetControlState(bool enabled)
        {
            pbPassword.IsEnabled = enabled;
            tbPassword.IsEnabled = enabled;
            pbPasswordConfirm.IsEnabled = enabled;
            tbPasswordConfirm.IsEnabled = enabled;
            // Next mirrors the fields inversely. While they are editable, Next waits for the
            // change handlers' rating; while they are locked, the existing password is kept and
            // Next is allowed.
            _nextButton.IsEnabled = !enabled;
            // This shows the meter whenever the fields are enabled, whatever
            // ShowPasswordStrengthMeter says, until SetControlVisibility runs again.
            StrengthMeter.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        }

        public bool IsValid()
        {
            var isValid = true;

            // In plain view the text boxes hold what was typed, so the masked boxes checked below
            // (and SecurePassword) take their values first.
            if (ShowPasswordChars.IsChecked == true)
            {
                pbPassword.Password = tbPassword.Text;
                pbPasswordConfirm.Password = tbPasswordConfirm.Text;
            }

            // The checks form one else-if chain, so only the first failure gets a tooltip, in this
            // order: username, unchanged password, spaces, empty, empty confirm, mismatch. For
            // example, "a b" with an empty confirm reports only the space.
            if (ShowUsername && string.IsNullOrWhiteSpace(tbUserName.Text))
            {
                isValid = false;
                ToolTipFunctions.ShowToolTipsOnDemand(tbUserName, InstallerUtil.LocalizationString.GetGeneralString("PleaseInputValidUserName"),3, "Right" );
            }
            else if (!PasswordHasChanged)
            {
                // Keeping the current password skips every password check, but the strength rating
                // below still runs and can still fail validation.
                isValid = true;
            }
            else if (pbPassword.Password.Contains(' '))
            {
                // Only the space character is caught here; a password made only of tabs falls
                // through to the whitespace check below.
                isValid = false;
                if (ShowPasswordChars.IsChecked == true)
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(tbPassword, InstResources.ResourceStrings.ResourceManager.GetString("Passwordsmaynotcontainspaces", CultureInfo.CurrentUICulture), 1, "Right");
                }
                else
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(pbPassword, InstResources.ResourceStrings.ResourceManager.GetString("Passwordsmaynotcontainspaces", CultureInfo.CurrentUICulture), 1, "Right");
                }
            }
            else if (string.IsNullOrWhiteSpace(pbPassword.Password))
            {
                isValid = false;
                if (ShowPasswordChars.IsChecked == true)
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(tbPassword, InstallerUtil.LocalizationString.GetGeneralString("Pleaseenteravalidpassword"), 3, "Right");
                }
                else
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(pbPassword, InstallerUtil.LocalizationString.GetGeneralString("Pleaseenteravalidpassword"), 3, "Right");
                }
            }
            else if (string.IsNullOrWhiteSpace(pbPasswordConfirm.Password))
            {
                // An empty confirmation is reported with the mismatch message rather than a
                // separate one.
                isValid = false;
                if (ShowPasswordChars.IsChecked == true)
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(tbPasswordConfirm, InstallerUtil.LocalizationString.GetGeneralString("Passwordmismatch"), 3, "Right");
                }
                else
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(pbPasswordConfirm, InstallerUtil.LocalizationString.GetGeneralString("Passwordmismatch"), 3, "Right");
                }
            }
            else if (!ComparePasswords(pbPassword.Password, pbPasswordConfirm.Password))
            {
                isValid = false;

                if (ShowPasswordChars.IsChecked == true)
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(tbPasswordConfirm, InstallerUtil.LocalizationString.GetGeneralString("Passwordmismatch"), 3, "Right");
                }
                else
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(pbPasswordConfirm, InstallerUtil.LocalizationString.GetGeneralString("Passwordmismatch"), 3, "Right");
                }
            }
            


            // Rates whichever confirm control is currently visible. A false rating fails
            // validation even when every check above passed.
            var passwordBox = this.tbPasswordConfirm as Control;

            if (ShowPasswordChars.IsChecked != true)
            {
                passwordBox = pbPasswordConfirm;
            }

            // Always evaluate password strength
            if (!StrengthMeter.Rate(passwordBox))
            {
                isValid = false;
            }
            
            return isValid;
        }

        public bool PasswordHasChanged
        {
            get
            {
                if (!PromptToChangePassword)
                    return true;

                // Within this code only ChangePassword_Click disables the button, so a disabled
                // button means the user chose to replace the password.
                return !ChangePassword.IsEnabled;
            }
        }

        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Each edit re-rates the primary password and gates Next on the result; edits to the
            // confirm box are not rated here.
            _nextButton.IsEnabled = StrengthMeter.Rate(pbPassword);
        }

        private void Password_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Plain-view counterpart of the handler above, rating the visible text box instead.
            _nextButton.IsEnabled = StrengthMeter.Rate(tbPassword);
        }

        private void ShowPasswordChars_Checked(object sender, RoutedEventArgs e)
        {
            ShowPassword(true);
        }

        private void ShowPasswordChars_Unchecked(object sender, RoutedEventArgs e)
        {
            ShowPassword(false);
        }

        private void ShowPassword(bool showPlainText)
        {
            if (showPlainText)
            {
                // Copying happens before the visibility swap so the pair about to appear holds
                // what was typed into the pair being hidden.
                tbPassword.Text = pbPassword.Password;
                tbPasswordConfirm.Text = pbPasswordConfirm.Password;
            }
            else
            {
                pbPassword.Password = tbPassword.Text;
                pbPasswordConfirm.Password = tbPasswordConfirm.Text;
            }

            var textBoxVisibility = showPlainText ? Visibility.Visible : Visibility.Collapsed;
            var passwordBoxVisibility = showPlainText ? Visibility.Collapsed : Visibility.Visible;

            pbPassword.Visibility = passwordBoxVisibility;
            pbPasswordConfirm.Visibility = passwordBoxVisibility;

            tbPassword.Visibility = textBoxVisibility;
            tbPasswordConfirm.Visibility = textBoxVisibility;

            // Set Focus on a newly visible object
            if (showPlainText)
                tbPassword.Focus();
            else
                pbPassword.Focus();
        }

        private bool ComparePasswords(string password, string confirmedPassword)
        {
            // Ordinal, case-sensitive comparison: "Abc" and "abc" differ, and two nulls count as
            // equal.
            return string.Equals(password, confirmedPassword);
        }

        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            if(WarnOnPasswordChange)
            {
                // Cancel returns early and leaves the password, the lock and the button unchanged.
                if (Mode == WINDOWS && !CallMsgBox("PasswordWarningInstallerText", "PasswordWarningResetPasswordText", "PasswordPolicyWarningTitle"))
                {
                    return;
                }
                if (Mode == DATABASE && !CallMsgBox("DatabasePasswordWarningInstallerText", "DatabasePasswordWarningResetPasswordText", "DatabasePasswordPolicyWarningTitle"))
                {
                    return;
                }
            }
            
            // Clearing through Password empties both views and already calls
            // SetControlState(true). Disabling the button is what makes PasswordHasChanged report
            // true.
            Password = string.Empty;
            ChangePassword.IsEnabled = false;
            SetControlState(true);
        }

        private bool CallMsgBox(string warningInstallerText, string warningResetPasswordText, string warningTitle)
        {
            // Only OK yields true. Cancel or closing the dialog yields false, which stops
            // ChangePassword_Click.
            var msgBoxResult = MessageBox.Show(GlobalActionConfigure ? InstallerUtil.LocalizationString.GetGeneralString(warningInstallerText) : InstallerUtil.LocalizationString.GetGeneralString(warningResetPasswordText),
                                                InstallerUtil.LocalizationString.GetGeneralString(warningTitle), MessageBoxButton.OKCancel, MessageBoxImage.Warning);

            if (msgBoxResult == MessageBoxResult.OK)
                return true;
            return false;
        }
    }
}
