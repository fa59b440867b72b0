using System.Linq;

namespace Installer
{
    public enum PasswordStrengthLevel
    {
        Weak,
        Medium,
        Strong
    }

    /// <summary>
    /// The complex-password rule the strength meter shows: at least 8 characters drawn from at
    /// least three of lower case, upper case, digits and symbols. All four classes rate Strong.
    /// </summary>
    public static class PasswordStrength
    {
        public const int MinimumLength = 8;

        public static PasswordStrengthLevel Evaluate(string password)
        {
            if (password == null || password.Length < MinimumLength)
            {
                return PasswordStrengthLevel.Weak;
            }
            int classes = (password.Any(char.IsLower) ? 1 : 0)
                + (password.Any(char.IsUpper) ? 1 : 0)
                + (password.Any(char.IsDigit) ? 1 : 0)
                + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            if (classes == 4)
            {
                return PasswordStrengthLevel.Strong;
            }
            return classes == 3 ? PasswordStrengthLevel.Medium : PasswordStrengthLevel.Weak;
        }
    }
}
