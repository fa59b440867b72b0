/*
 * Holds the outcome of validating one input: a pass or fail flag and a message formatted once when
 * the result is built.
 */
namespace Installer.DynamicForms
{
    public class DynamicFormInputValidationResult
    {
        public DynamicFormInputValidationResult(bool isValid) : this(isValid, string.Empty)
        {
        }

        public DynamicFormInputValidationResult(bool isValid, string message, params object[] args)
        {
            _isValid = isValid;
            // The message always goes through string.Format, even with no args, so literal braces
            // must be written as {{ and }}.
            _message = string.Format(message, args);
        }

        #region Fields.

        private readonly string _message;
        private readonly bool _isValid;

        #endregion

        #region Properties.

        public string Message => _message;
        public bool IsValid => _isValid;

        #endregion
    }
}
