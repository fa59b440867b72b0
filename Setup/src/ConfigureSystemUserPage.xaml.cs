/*
 * Collects the supervisor password and keeps it as plain text in the shared GlobalPropertyStore.
 * Page_Initialized loads the page config and the global store, fixes the supervisor name and fills
 * the login control from the stored values. On Next, VerifyInputValue validates the control every
 * time and writes the password back only when it is valid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

namespace Installer
{
    /// <summary>
    /// Interaction logic for ConfigureSystemUserPage.xaml
    ///
    /// </summary>
    public partial class ConfigureSystemUserPage : Page, IPageInFrame
    {
        string pageName = "ConfigureSystemUserPage";
        private XElement xmlPageConfig;
        private GlobalPropertyStore globalProp;
        /// <summary>
        /// Stays false unless the page config has a Meter element whose Show attribute parses as a
        /// boolean.
        /// </summary>
        private bool showPasswordMeter;


        public ConfigureSystemUserPage()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            Window1 topWin = (Window1)Application.Current.MainWindow;

            xmlPageConfig = topWin.PageConfig(this.pageName);
            globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            DataContext = globalProp;

            XElement x = xmlPageConfig.Element("Meter");

            if (x != null)
            {
                XAttribute xa = x.Attribute("Show");

                if (xa != null)
                {
                    Boolean.TryParse(xa.Value, out showPasswordMeter);
                }
            }

            // for now we hardcode the supervisor name to be "supervisor" as per requirements. 
            globalProp.GlobalSupervisorName = "supervisor";
            SupervisorLoginControl.Username = globalProp.GlobalSupervisorName;
            // Prefilling from the global store brings back the value entered earlier when the user
            // returns to this page.
            SupervisorLoginControl.Password = globalProp.GlobalSupervisorPassword;
            SupervisorLoginControl.ShowPasswordStrengthMeter = showPasswordMeter;
            // Unlike the secure page, this page lets the user reveal the typed password.
            SupervisorLoginControl.ShowPlaintextPasswordToggle = true;
        }

        /// <summary>
        /// Evaluate if the setting in this page is valid
        /// </summary>
        /// <returns>Return true if settings are ok</returns>
        public bool VerifyInputValue()
        {
            // The control is validated even when nothing changed, so an empty or invalid prefilled
            // password still blocks Next.
            bool valid = SupervisorLoginControl.IsValid();

            if (valid)
            {
                globalProp.GlobalChangeSupervisorPassword = true;
                // Stores the password exactly as the control holds it, without hashing, and marks
                // it for change.
                globalProp.GlobalSupervisorPassword = SupervisorLoginControl.Password;
            }

            return valid;
        }

        public bool CanExecuteBackPage()
        {
            // Back is always allowed here, because this page has no reset mode.
            return true;
        }

        public bool CanExecuteNextPage()
        {
            return VerifyInputValue();
        }

        public bool CanCancel()
        {
            return true;
        }
    }
}
