/*
 * Lets the user opt in or out of the customer experience program, using the GlobalPropertyStore
 * kept in application properties under "GlobalProp". On initialization the page binds to the store
 * and mirrors its opt-in flag in the combo box. Selection changes write the flag back to the
 * store, and a hyperlink opens a documentation PDF.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using InstResources;

namespace Installer
{
    public partial class CustomerExperienceProgram : Page, IPageInFrame
    {
        public CustomerExperienceProgram()
        {
            InitializeComponent();
        }

        void Page_Initialized(object sender, EventArgs e)
        {
            var globalPropertyStore = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            DataContext = globalPropertyStore;
            // Index 0 stands for opted in and index 1 for opted out, the same mapping the
            // selection handler uses.
            OptInComboBox.SelectedIndex = globalPropertyStore.GlobalCustomerExperienceProgramOptIn ? 0 : 1;
        }

        #region IPageInFrame Members

        /// <summary>
        /// All three checks return true, so this page never blocks Back, Next or Cancel.
        /// </summary>
        public bool CanExecuteBackPage()
        {
            return true;
        }

        public bool CanExecuteNextPage()
        {
            return true;
        }

        public bool CanCancel()
        {
            return true;
        }

        #endregion



        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            var globalPropertyStore = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            var setupPath = globalPropertyStore.GlobalSetupPath;
            // The Documentation folder sits beside the setup folder, one level up from
            // GlobalSetupPath.
            var pdfPath = Path.Combine(setupPath, "..", "Documentation", "Diagnostics And Usage.pdf");
            try
            {
                Process.Start(pdfPath);
            }
            catch (Exception ex)
            {
                // Any launch failure, such as a missing file or no PDF handler, is shown in a
                // dialog titled with the path instead of propagating.
                MessageBox.Show(ex.Message, pdfPath, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OptInComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            // A sender that is not a ComboBox leaves the stored choice unchanged.
            if (comboBox == null)
            {
                return;
            }
            ((GlobalPropertyStore)Application.Current.Properties["GlobalProp"]).GlobalCustomerExperienceProgramOptIn = comboBox.SelectedIndex == 0;
        }
    }
}
