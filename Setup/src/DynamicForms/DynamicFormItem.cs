/*
 * Builds and holds one field of a form described in XML. CreateFromXElement reads the label,
 * target property name, input type, required flag, optional control XAML and any Length or Regex
 * validators from an element. It seeds the field's value from the global property store and then
 * calls the full constructor. Every shorter constructor chains down to that one, defaulting to
 * TextBox, empty XAML, no validators and an empty value. Validation runs through IDataErrorInfo:
 * each read of Error or the indexer runs every validator against Value. Any property change also
 * raises a change for Error, so bound UI re-reads the error text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using InstResources;
using System.Windows;

namespace Installer.DynamicForms
{
    public class DynamicFormItem : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Run in enumeration order on each validation read; each failing validator contributes one
        /// line of error text.
        /// </summary>
        readonly IEnumerable<IDynamicFormInputValidator<string>> _validators;
        readonly DynamicFormInputTypes _inputType;
        readonly string _inputControlXaml;
        readonly string _propertyName;
        readonly bool _required;

        string _label;
        string _value;

        public DynamicFormItem(string label, string propertyName)
            : this(label, propertyName, false, DynamicFormInputTypes.TextBox) { }
        public DynamicFormItem(string label, string propertyName, bool required)
            : this(label, propertyName, required, DynamicFormInputTypes.TextBox) { }
        public DynamicFormItem(string label, string propertyName, bool required, DynamicFormInputTypes inputType)
            : this(label, propertyName, required, inputType, string.Empty) { }
        public DynamicFormItem(string label, string propertyName, bool required, string inputControlXaml)
            : this(label, propertyName, required, DynamicFormInputTypes.Custom, inputControlXaml) { }
        public DynamicFormItem(string label, string propertyName, bool required, DynamicFormInputTypes inputType, string inputControlXaml)
            : this(label, propertyName, required, inputType, inputControlXaml, Enumerable.Empty<IDynamicFormInputValidator<string>>()) { }
        public DynamicFormItem(string label, string propertyName, bool required, DynamicFormInputTypes inputType, string inputControlXaml, IEnumerable<IDynamicFormInputValidator<string>> validators)
            : this(label, propertyName, required, inputType, inputControlXaml, validators, string.Empty) { }
        public DynamicFormItem(string label, string propertyName, bool required, DynamicFormInputTypes inputType, string inputControlXaml, IEnumerable<IDynamicFormInputValidator<string>> validators, string propertyValue)
        {
            _label = label;
            _propertyName = propertyName;
            _required = required;
            _inputType = inputType;
            _inputControlXaml = inputControlXaml;
            _validators = validators;
            _value = propertyValue;
            // The item listens to its own event, so a change to Label or Value is always followed
            // by a change notification for Error.
            PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// Re-raises every notification except Error as an Error notification.
        /// </summary>
        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // make sure this is not the property changed event caused by the NotifyPropertyChanged("Error") call
            if (!e.PropertyName.Equals("Error"))
            {
                // Without the guard above, this call would re-enter the handler with "Error" and
                // recurse without end.
                NotifyPropertyChanged("Error");
            }
        }

        public static DynamicFormItem CreateFromXElement(System.Xml.Linq.XElement formItemElement)
        {
            // extract the xml atributes to get the propertyName, displaylabel, inputcontrolType, required status
            var label = BrokerXml.GetAttributeValue(formItemElement, "Label", "");
            var propertyName = BrokerXml.GetAttributeValue(formItemElement, "SetProperty", "");
            var propertyValue = FindPropertyValue(propertyName);
            // Enum.Parse is case-sensitive here and throws ArgumentException for a name not in
            // DynamicFormInputTypes; a missing attribute falls back to TextBox.
            var inputType = (DynamicFormInputTypes)Enum.Parse(typeof(DynamicFormInputTypes), BrokerXml.GetAttributeValue(formItemElement, "InputType", "TextBox"));

            bool required = false;
            if (formItemElement.Attribute("Required") != null)
            {
                // TryParse accepts only "true" or "false" in any letter case; any other text
                // leaves required at false.
                bool.TryParse(formItemElement.Attribute("Required").Value, out required);
            }

            // if there is any inputcontrol xaml, extract it
            string controlXaml = string.Empty;
            if (formItemElement.Element("InputControlXaml") != null)
            {
                // Only the first child node inside InputControlXaml is kept, as its XML text;
                // further nodes are dropped.
                controlXaml = formItemElement.Element("InputControlXaml").FirstNode.ToString();
            }

            List<IDynamicFormInputValidator<string>> validationRules = new List<IDynamicFormInputValidator<string>>();
            if (formItemElement.Element("Validators") != null)
            {
                // there can be mutiple type of validators in a form item so need to iterate through them
                foreach (var valid in formItemElement.Element("Validators").Elements())
                {
                    // length validator has either a min or max or both
                    if (valid.Name.LocalName.Equals("Length"))
                    {
                        string minString = BrokerXml.GetAttributeValue(valid, "Min", "");
                        string maxString = BrokerXml.GetAttributeValue(valid, "Max", "");
                        // A missing or empty Min or Max means no bound on that side; non-numeric
                        // text makes int.Parse throw FormatException and stops the whole item from
                        // being built.
                        int? min = string.IsNullOrEmpty(minString) ? (int?)null : int.Parse(minString);
                        int? max = string.IsNullOrEmpty(maxString) ? (int?)null : int.Parse(maxString);
                        validationRules.Add(new DynamicFormInputLengthValidator(min, max, BrokerXml.GetAttributeValue(valid, "ErrorMessage", InstResources.ResourceStrings.DynamicFormInputLengthDefaultValidationError)));
                    }
                    else if (valid.Name.LocalName.Equals("Regex"))
                    {
                        // The pattern is compiled here, so an invalid Pattern throws
                        // ArgumentException while the form is built. Child elements named anything
                        // other than Length or Regex match neither branch and are ignored.
                        validationRules.Add(new DynamicFormInputRegexValidator(new Regex(BrokerXml.GetAttributeValue(valid, "Pattern", string.Empty)), BrokerXml.GetAttributeValue(valid, "ErrorMessage", InstResources.ResourceStrings.DynamicFormInputRegexDefaultValidationError)));
                    }
                }
            }

            return new DynamicFormItem(label, propertyName, required, inputType, controlXaml, validationRules, propertyValue);
        }

        private static string FindPropertyValue(string propertyName)
        {
            // The store is read from application-wide properties under the key "GlobalProp" and
            // cast to GlobalPropertyStore.
            GlobalPropertyStore propertyStore = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            // Initialize explicitly to ensure that a value is set.
            string propVal = string.Empty;
            // A stored entry is used only when it is non-null, and the cast requires it to be a
            // string; otherwise the field starts with an empty string.
            if (propertyName != null && propertyStore.CustomPropertiesDictionary[propertyName] != null)
            {
                propVal = (string)propertyStore.CustomPropertiesDictionary[propertyName];
            }
            return propVal;
        }

        public DynamicFormInputTypes InputType
        {
            get { return _inputType; }
        }

        public string InputControlXaml
        {
            get { return _inputControlXaml; }
        }

        public string PropertyName
        {
            get { return _propertyName; }
        }

        public bool Required
        {
            get { return _required; }
        }

        public string Label
        {
            get { return _label; }
            set
            {
                // Strings compare by content here, so assigning equal text raises no notification.
                if (value != _label)
                {
                    _label = value;
                    NotifyPropertyChanged("Label");
                }
            }
        }

        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Only a real change notifies; that notification then triggers an Error
                // notification through OnPropertyChanged.
                if (value != _value)
                {
                    _value = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// Depends only on the validators: an item with none is always valid, whatever Required
        /// says.
        /// </summary>
        public bool IsValid { get { return string.IsNullOrEmpty(Error); } }

        void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region IDataErrorInfo

        /// <summary>
        /// Asks the indexer with an empty column name, which validates Value, so Error and
        /// this["Value"] return the same text.
        /// </summary>
        public string Error { get { return this[string.Empty]; } }

        /// <summary>
        /// For any column other than empty or "Value" this returns an empty string. Failure
        /// messages are joined with Environment.NewLine, and Trim drops the final line break. For
        /// example, failures reading "Too short" and "Bad format" give "Too short", a line break,
        /// then "Bad format".
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                StringBuilder errors = new StringBuilder();
                // validation only makes sense on value
                if (string.IsNullOrEmpty(columnName) || columnName.Equals("Value"))
                {
                    foreach (IDynamicFormInputValidator<string> validator in _validators)
                    {
                        DynamicFormInputValidationResult validationResult = validator.Validate(Value);
                        if (!validationResult.IsValid)
                        {
                            errors.AppendLine(validationResult.Message);
                        }
                    }
                }

                return errors.ToString().Trim();
            }
        }

        #endregion
    }
}
