/*
 * Builds the WPF input element for a form item: custom items are parsed from their XAML markup,
 * and all others get a text box whose Text is two-way bound to the item's Value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Installer.DynamicForms
{
    public class DynamicFormInputControlFactory
    {
        public static FrameworkElement CreateInputElement(DynamicFormItem item)
        {
            if (item.InputType == DynamicFormInputTypes.Custom)
            {
                return CreateCustomElement(item);
            }
            else
            {
                return CreateTextBox(item);
            }
        }

        protected static FrameworkElement CreateCustomElement(DynamicFormItem item)
        {
            // The cast throws if the parsed root is not a FrameworkElement, and no binding to the
            // item is added here.
            return (FrameworkElement)XamlReader.Parse(item.InputControlXaml);
        }

        protected static TextBox CreateTextBox(DynamicFormItem item)
        {
            var inputControl = new TextBox();

            var valueBinding = new Binding("Value");
            valueBinding.BindsDirectlyToSource = true;
            valueBinding.Mode = BindingMode.TwoWay;
            // Every keystroke is pushed to Value at once, not only when focus leaves the box.
            valueBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            valueBinding.Source = item;
            // If the item reports errors through IDataErrorInfo, they are shown on the text box.
            valueBinding.ValidatesOnDataErrors = true;
            inputControl.SetBinding(TextBox.TextProperty, valueBinding);

            return inputControl;
        }
    }
}
