/*
 * Lets the user set database size values in the setup wizard and accepts only digits as typed
 * input. The constructor fetches this page's XML configuration from the main window before
 * InitializeComponent. Page_Initialized then gets the shared ConfigureDatabaseSizeViewModel from
 * the "Locator" resource, makes this page its owner and data context, and seeds it from that
 * configuration and the global property store. On Next, the view model checks the entered values
 * and saves them into the global store, and the page advances only when that returns true.
 */
using System;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Installer.ViewModel;
using System.Windows.Markup;

namespace Installer.SetupInfoInnerPages {
    /// <summary>
    /// Interaction logic for EEMConfigDbSizePage.xaml
    /// </summary>
    public partial class EEMConfigDbSizePage : Page, IPageInFrame {
        private string pageName = "EEMConfigDbSizePage";
        private XElement xmlPageConfig = null;

        public EEMConfigDbSizePage() {
            Window1 window1 = (Window1)Application.Current.MainWindow;

            if(xmlPageConfig == null)
                xmlPageConfig = window1.PageConfig(pageName);

            // The configuration is fetched first so that it is already set when Page_Initialized
            // passes it to the view model.
            InitializeComponent();
        }

        private void Page_Initialized(object sender, System.EventArgs e) {
            GlobalPropertyStore GlobalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            Window1 window1 = (Window1)Application.Current.MainWindow;
            ConfigureDatabaseSizeViewModel configDatabaseSizeViewModel =
                (Application.Current.Resources["Locator"] as ViewModelLocator).ConfigDatabaseSizeViewModel;

            configDatabaseSizeViewModel.Owner = this;

            this.DataContext = configDatabaseSizeViewModel;
            configDatabaseSizeViewModel.SetInitValue(xmlPageConfig, GlobalProp);
        }

        public bool CanExecuteBackPage() {
            return true;
        }

        public bool CanExecuteNextPage() {
            // Leaving the page forward depends on the view model accepting the values, so invalid
            // input keeps the wizard on this page.
            return VerifyAndSaveValue();
        }

        /// <summary>
        /// Verify the input value, and save them to global data
        /// </summary>
        /// <returns></returns>
        private bool VerifyAndSaveValue() {
            ConfigureDatabaseSizeViewModel configDatabaseSizeViewModel =
                this.DataContext as ConfigureDatabaseSizeViewModel;
            GlobalPropertyStore GlobalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];


            return configDatabaseSizeViewModel.VerifyAndSaveValue(GlobalProp);
        }

        public bool CanCancel() {
            return true;
        }

        public object GetResource(object resourceObject) {
            object ret = null;
            try {
                // FindResource throws when the key cannot be found, so a missing resource yields
                // null instead of an exception.
                ret = FindResource(resourceObject);
            } catch {
                //ignored
            }
            return ret;
        }

        /// <summary>
        /// An empty string yields true because the loop never runs; "12a" yields false once 'a' is
        /// reached.
        /// </summary>
        private bool AreAllValidNumericChars(string str) {
            bool ret = true;
            foreach (Char c in str)
                ret = ret && Char.IsDigit(c);
            return ret;
        }

        private void PreviewTextInputHandler(object sender, TextCompositionEventArgs e) {
            // Marking the event handled drops the typed text, so "7" goes through while "-" or "."
            // is discarded.
            e.Handled = !AreAllValidNumericChars(e.Text);
        }

    }
}
