using Microsoft.Win32;
using System;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Security.Principal;
using System.Windows.Interop;
using Installer.InstallTools;

namespace Installer
{
    public partial class ReconfigUninstWindow : Window
    {
        /// <summary>
        /// Result
        /// </summary>
        public enum Result
        {
            /// <summary>
            /// The numeric values are fixed explicitly, so callers can compare or store the result
            /// as an int; renumbering changes that meaning.
            /// </summary>
            ReConfig = 0,
            Uninst = 1,
            Cancel = 2,
            Modify = 3,
            ResetPassword = 4,
            ExportSystemKey = 5,
            ImportSystemKey = 6,
        }

        /// <summary>
        /// Get or set the title text
        /// </summary>
        public string Desciption { get; set; }

        /// <summary>
        /// Get or set the message text string
        /// </summary>
        public string ReConfigTextString { get; set; }

        /// <summary>
        /// Get or set the message text string
        /// </summary>
        public string UninstTextString { get; set; }

        /// <summary>
        /// Get or set the message text string
        /// </summary>
        public string CancelTextString { get; set; }

        /// <summary>
        /// Get or set the message text string
        /// </summary>
        public string ModifyTextString { get; set; }

        ///<summary>
        /// Caller can get the result of this dialog
        ///</summary>
        public ReconfigUninstWindow.Result result { get; set; } = Result.Cancel;

        ///<summary>
        /// Constructor
        ///</summary>
        public string DialogId = "ReConfigWindow";
        /// <summary>
        /// Reads settings from the "GlobalProp" entry of Application.Current.Properties, so that
        /// entry must hold a GlobalPropertyStore before this window is built, or the cast fails or
        /// gp is null.
        /// </summary>
        public ReconfigUninstWindow()
        {
            this.InitializeComponent();

            //Init properties
            GlobalPropertyStore gp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            //Set caption
            this.Title = gp.GlobalBrandProductTitle;

            // set Product name
            ProductName.Text = gp.GlobalBrandProductTitle;            

            // check if modify is to be visible or not
            bool isModEnabled = gp.GlobalEnableInstallationModification;
            // When CopyUninstallFile is false the Uninstall button is hidden rather than
            // collapsed, so it still takes up its place in the stack.
            bool isCopyUnInstallFile = gp.CopyUninstallFile;

            if (isModEnabled)
            {
                this.BtnModify.Visibility = Visibility.Visible;
            }

            if (!isCopyUnInstallFile)
            {
                this.BtnUninstall.Visibility = Visibility.Hidden;
            }

            var useAdvancedEncryption = gp.GlobalUseAdvancedEncryption;
            bool enablePasswordReset = gp.GlobalEnablePasswordReset;
            string regValPath = gp.GlobalRegistryUninstallRoot + "\\" + gp.GlobalInstallProductName;
            // OpenSubKey returns null when the key is absent, which leaves val at "0" and keeps
            // all key and password buttons hidden.
            RegistryKey ok = Registry.LocalMachine.OpenSubKey(regValPath);

            string val = "0";
            if (ok != null)
            {
                // "Configured" defaults to 0 when the value is missing; only the exact string "1"
                // counts as configured.
                val = ok.GetValue("Configured", 0).ToString();
                ok.Close();
            }
            string regVersionPath = gp.GlobalBrandRegistryRoot + "\\" + gp.GlobalDisplayVersion;
            RegistryKey ro = Registry.LocalMachine.OpenSubKey(regVersionPath);

            string typeValue = string.Empty;
            if (ro != null)
            {
                // A version key without a "SetupType" value gives an empty type.
                typeValue = ro.GetValue("SetupType", string.Empty).ToString();
                ro.Close();
            }

            // export and import entry handling
            if (typeValue.Contains("Standalone") || typeValue.Contains("AppServer") || typeValue.Contains("Secondary") || typeValue.Contains("EngClient"))
            {
                // Key and password actions appear only on a configured install of one of the four
                // listed setup types.
                if (val == "1")
                {
                    if (useAdvancedEncryption)
                    {
                        // Import is offered to all four types, but export only to Standalone and
                        // AppServer.
                        if (IsStandaloneOrAppServer(typeValue))
                        {
                            BtnExportSecureKey.Visibility = Visibility.Visible;
                        }
                        BtnImportSecureKey.Visibility = Visibility.Visible;
                    }

                    if (IsStandaloneOrAppServer(typeValue) && enablePasswordReset)
                    {
                        BtnPasswordReset.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Substring match, so any setup type containing "Standalone" or "AppServer" counts, not
        /// only exact names.
        /// </summary>
        private bool IsStandaloneOrAppServer(string setupType)
        {
            return setupType.Contains("Standalone") || setupType.Contains("AppServer");
        }

        /// <summary>
        /// Configure Click handler
        /// </summary>
        /// <param name="sender">Object type sender</param>
        /// <param name="e">RoutedEventArgs type e</param>
        private void Configure_Click(object sender, RoutedEventArgs e)
        {
            // Every button handler sets result before Close, so the caller reads it after the
            // dialog returns; closing by other means leaves the default, Cancel.
            this.result = Result.ReConfig;
            var vStore = VariableStore.Instance;

            // Marks the shared variable store so later install steps can tell a reconfiguration
            // from a first install.
            vStore["IsReconfiguring"] = "true";

            this.Close();
        }

        /// <summary>
        /// Uninstall Button Click handler
        /// </summary>
        /// <param name="sender">Object type sender</param>
        /// <param name="e">RoutedEventArgs type e</param>
        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            this.result = Result.Uninst;
            this.Close();
        }

        /// <summary>
        /// Cancel Button Click handler
        /// </summary>
        /// <param name="sender">Object type sender</param>
        /// <param name="e">RoutedEventArgs type e</param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.result = Result.Cancel;
            this.Close();
        }

        /// <summary>
        /// Modify Button Click handler
        /// </summary>
        /// <param name="sender">Object type sender</param>
        /// <param name="e">RoutedEventArgs type e</param>
        private void Modify_Click(object sender, RoutedEventArgs e)
        {
            this.result = Result.Modify;
            this.Close();
        }

        private void PasswordReset_Click(object sender, RoutedEventArgs e)
        {
            this.result = Result.ResetPassword;
            this.Close();
        }

        private void BtnExportSecureKey_Click(object sender, RoutedEventArgs routedEventArgs)
        {
            this.result = Result.ExportSystemKey;
            this.Close();
        }

        private void BtnImportSecureKey_OnClick(object sender, RoutedEventArgs e)
        {
            this.result = Result.ImportSystemKey;
            this.Close();
        }

    }
}
