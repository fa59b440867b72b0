/*
 * Kinds of input control a form item can use; Custom is fixed at 100.
 */
namespace Installer.DynamicForms
{
    public enum DynamicFormInputTypes
    {
        TextBox,
        Custom = 100
    }
}
