/*
 * Contract for checking a value of type T and returning a result.
 */
namespace Installer.DynamicForms
{
    public interface IDynamicFormInputValidator<T>
    {
        DynamicFormInputValidationResult Validate(T value);
    }
}
