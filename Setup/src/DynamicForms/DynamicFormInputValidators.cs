/*
 * Two string validators, one requiring a regex match and one bounding the length; both treat null
 * as empty and return their fixed error message on failure.
 */
using System.Text.RegularExpressions;

namespace Installer.DynamicForms
{
    public class DynamicFormInputRegexValidator : IDynamicFormInputValidator<string>
    {
        private readonly Regex _regex;
        private readonly string _errorMessage;

        public DynamicFormInputRegexValidator(Regex regex, string errorMessage)
        {
            _regex = regex;
            _errorMessage = errorMessage;
        }

        public Regex Expression => _regex;

        public DynamicFormInputValidationResult Validate(string value)
        {
            if (value == null)
            {
                value = string.Empty;
            }

            // IsMatch accepts a match anywhere in the value unless the pattern is anchored, so
            // "\d+" accepts "ab1".
            if (!Expression.IsMatch(value))
            {
                // The stored message is passed through string.Format with no arguments.
                return new DynamicFormInputValidationResult(false, _errorMessage);
            }

            return new DynamicFormInputValidationResult(true);
        }
    }

    public class DynamicFormInputLengthValidator : IDynamicFormInputValidator<string>
    {
        #region Ctor.

        public DynamicFormInputLengthValidator(int? minLength, int? maxLength, string errorMessage)
        {
            _minLength = minLength;
            _maxLength = maxLength;
            _errorMessage = errorMessage;
        }

        #endregion

        #region Fields.

        private readonly int? _minLength;
        private readonly int? _maxLength;
        private readonly string _errorMessage;

        #endregion

        #region Properties.

        public int? MinLength => _minLength;
        public int? MaxLength => _maxLength;
        #endregion

        public DynamicFormInputValidationResult Validate(string value)
        {
            if (value == null)
            {
                // Null counts as length 0, so it fails any MinLength above 0.
                value = string.Empty;
            }

            // Both bounds are inclusive, and a null bound is not checked; with min 2 and max 5,
            // "abc" passes while "a" and "abcdef" fail.
            if ((MinLength.HasValue && value.Length < MinLength.Value) ||
                (MaxLength.HasValue && MaxLength.Value < value.Length))
            {
                return new DynamicFormInputValidationResult(false, _errorMessage);
            }

            return new DynamicFormInputValidationResult(true);
        }
    }
}
