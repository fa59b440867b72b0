/*
 * Collects a new supervisor password and stores it in the shared GlobalPropertyStore as a hashed,
 * encrypted, Base64 string. Page_Initialized must run before any navigation method, because it
 * loads the page config and the shared global store that the rest of the code reads. It also fixes
 * the supervisor name and sets up the login control. On Next, VerifyInputValue only validates and
 * stores a password the user actually changed. Back is blocked while the global action is a
 * password reset.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

namespace Installer
{
    /// <summary>
    /// Interaction logic for ConfigureSecureSystemUserPage.xaml
    ///
    /// </summary>
    public partial class ConfigureSecureSystemUserPage : Page, IPageInFrame
    {
        string pageName = "ConfigureSecureSystemUserPage";
        private XElement xmlPageConfig;
        private GlobalPropertyStore globalProp;
        /// <summary>
        /// Stays false unless the page config has a Meter element whose Show attribute parses as a
        /// boolean.
        /// </summary>
        private bool showPasswordMeter;


        public ConfigureSecureSystemUserPage()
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
                    // TryParse ignores case, so "True" and "true" both turn the meter on, while a
                    // value such as "yes" fails and leaves the meter hidden.
                    Boolean.TryParse(xa.Value, out showPasswordMeter);
                }
            }

            // for now we hardcode the supervisor name to be "supervisor" as per requirements. 
            globalProp.GlobalSupervisorName = "supervisor";
            SupervisorLoginControl.Username = globalProp.GlobalSupervisorName;
            SupervisorLoginControl.ShowPasswordStrengthMeter = showPasswordMeter;

            // The meter is tagged and then rated against the control's current password box, so
            // its display matches the box from the start.
            SupervisorLoginControl.StrengthMeter.Tag = "SupervisorLoginControl";
            SupervisorLoginControl.StrengthMeter.Rate(SupervisorLoginControl.pbPassword);
            SupervisorLoginControl.ShowPlaintextPasswordToggle = false;

            // Asks for a password change when resetting, or when the global store already holds a
            // supervisor password from an earlier step.
            SupervisorLoginControl.PromptToChangePassword = IsPasswordResetMode() || !String.IsNullOrEmpty(globalProp.GlobalSupervisorPassword);
        }

        /// <summary>
        /// Evaluate if the setting in this page is valid
        /// </summary>
        /// <returns>Return true if settings are ok</returns>
        public bool VerifyInputValue()
        {
            // An unchanged password is accepted as it is, and the stored value and change flag are
            // left untouched.
            bool valid = false;

            if (SupervisorLoginControl.PasswordHasChanged)
            {
                valid = SupervisorLoginControl.IsValid();

                if (valid)
                {
                    globalProp.GlobalChangeSupervisorPassword = true;
                    // Replaces any earlier stored value with the hashed and encrypted form, never
                    // the plain text.
                    globalProp.GlobalSupervisorPassword = GetHashedAndEncryptedPassword();
                }
            }
            else
            {
                valid = true;
            }

            return valid;
        }

        /// <summary>
        /// Passes the secure password, the encryption purpose and the system key as named
        /// parameters to a static method invoked by name through MethodHandler.
        /// </summary>
        private string GetHashedAndEncryptedPassword()
        {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms.Add("value", SupervisorLoginControl.SecurePassword);
            parms.Add("purpose", InstallTools.Globals.c_EncryptionPurpose);
            parms.Add("encryptionKey", CommonFuncs.RetrieveSystemKey(globalProp));

            // The result must be a byte array, because any other type makes the cast throw, and a
            // null result makes ToBase64String throw.
            return Convert.ToBase64String((byte[])MethodHandler.RunStaticMethod("Security.Cryptography","ValreNex.Security.Cryptography.Hash.SaltedHashProvider", "HashAndEncryptPassword", parms));
        }

        public bool CanExecuteBackPage()
        {
            // Blocking Back in reset mode keeps the user on this page until a password is set or
            // the run is cancelled.
            return !IsPasswordResetMode();
        }

        public bool CanExecuteNextPage()
        {
            return VerifyInputValue();
        }

        public bool CanCancel()
        {
            return true;
        }

        public bool IsPasswordResetMode()
        {
            // The comparison ignores case, so a GlobalAction of "passwordreset" also counts as
            // reset mode.
            return globalProp.GlobalAction.Equals("PasswordReset", StringComparison.OrdinalIgnoreCase);
        }
    }
}
