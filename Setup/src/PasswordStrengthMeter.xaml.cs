using System.Windows.Controls;
using System.Windows.Media;

namespace Installer
{
    /// <summary>
    /// A bar showing how strong the password in a password or text box is.
    /// </summary>
    public partial class PasswordStrengthMeter : UserControl
    {
        public PasswordStrengthMeter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rates the text of a PasswordBox or TextBox and shows it on the bar. Returns true when the
        /// password is acceptable. A disabled box holds no new password (it is kept unchanged), so it
        /// passes and the bar is cleared.
        /// </summary>
        public bool Rate(Control passwordControl)
        {
            if (!passwordControl.IsEnabled)
            {
                StrengthBar.Value = 0;
                return true;
            }

            string password = passwordControl is PasswordBox passwordBox
                ? passwordBox.Password
                : (passwordControl as TextBox)?.Text;

            PasswordStrengthLevel level = PasswordStrength.Evaluate(password);
            StrengthBar.Value = string.IsNullOrEmpty(password) ? 0 : (int)level + 1;
            StrengthBar.Foreground = level == PasswordStrengthLevel.Strong ? Brushes.Green
                : level == PasswordStrengthLevel.Medium ? Brushes.Orange : Brushes.Red;
            return level != PasswordStrengthLevel.Weak;
        }
    }
}
