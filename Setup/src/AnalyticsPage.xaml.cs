/*
 * Shows the two opt-in choices of the analytics page, the cloud-agent connection and the customer
 * experience program, and keeps them in the shared GlobalPropertyStore held under the "GlobalProp"
 * application property. At initialization the page takes its defaults from that store, and on an
 * upgrade it first tries the values the earlier installation left in the registry. Each combo
 * box's selection handler writes its choice straight back to the store, with index 0 meaning opt
 * in. The Next button from the main window's button panel stays disabled until the cloud-agent
 * choice has a value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Installer
{
    /// <summary>
    /// Interaction logic for AnalyticsPage.xaml
    /// </summary>
    public partial class AnalyticsPage : Page, IPageInFrame
    {
        /// <summary>
        /// Next button of the shared button panel, kept so the connected-services handler can
        /// enable it once a choice is made.
        /// </summary>
        private Button _nextButton;

        public AnalyticsPage()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            // The button must be fetched before the SelectedIndex assignments below, because the
            // connected-services selection handler uses _nextButton.
            ButtonPanel buttonPanel = (ButtonPanel)((Window1)System.Windows.Application.Current.MainWindow).ButtonFrame.Content;
            _nextButton = buttonPanel.NextButton;
            var globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            DataContext = globalProp;

            bool? cloudAgentOptIn = null;
            bool? customerExperienceOptIn = null;

            // On an upgrade the registry values win, and a null result means the key or value is
            // absent, so the store default is used. Only the cloud-agent value can stay null, and
            // only when the store's own value is null.
            if (globalProp.GlobalAction == "Upgrade")
            {
                cloudAgentOptIn = getBoolFromUpgradeRegistry(globalProp.GlobalUpgradeFromRegKey + @"\Cloud Agent", "AllowConnection");
                customerExperienceOptIn = getBoolFromUpgradeRegistry(globalProp.GlobalUpgradeFromRegKey + @"\CustomerExperienceProgram", "Enabled");

                if (!cloudAgentOptIn.HasValue)
                {
                    cloudAgentOptIn = globalProp.GlobalCloudAgentAllowConnection;
                }
            }
            else
            {
                cloudAgentOptIn = globalProp.GlobalCloudAgentAllowConnection;
            }

            if (!customerExperienceOptIn.HasValue)
            {
                customerExperienceOptIn = globalProp.GlobalCustomerExperienceProgramOptIn;
            }

            // Index 0 is the opt-in entry and 1 the opt-out entry. Index -1 leaves the
            // connected-services box empty so the user must pick, and Next stays disabled until
            // then.
            CustomerExperienceProgramOptInComboBox.SelectedIndex = customerExperienceOptIn.Value ? 0 : 1;
            ConnectedServicesOptInComboBox.SelectedIndex = cloudAgentOptIn.HasValue ? (cloudAgentOptIn.Value ? 0 : 1) : -1;
            _nextButton.IsEnabled = cloudAgentOptIn.HasValue;
        }

        /// <summary>
        /// Reads a value under HKLM and returns true for the integer 1 and false for any other
        /// integer, so 0 and 2 both give false. It returns null when the key is missing, or when
        /// the value is absent or not stored as an integer.
        /// </summary>
        private bool? getBoolFromUpgradeRegistry(
            string regKey,
            string regValue)
        {
            using (var upgradeRegistryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey))
            {
                if (upgradeRegistryKey != null)
                {
                    var registryValue = upgradeRegistryKey.GetValue(regValue) as int?;
                    return registryValue.HasValue ? registryValue == 1 : (bool?)null;
                }
            }

            return null;
        }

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

        private void PrivacyPolicyHyperLink_OnClick(object sender, RoutedEventArgs e)
        {            
            GlobalPropertyStore globalPropertyStore = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            string filePath = Path.Combine(globalPropertyStore.GlobalSetupPath, @"help\PrivacyPolicy_HyperLink.xml");
            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, DTDs and external entities referenced by the file are not fetched
            // while it loads.
            xmldoc.XmlResolver = null;
            xmldoc.Load(filePath);

            XmlNodeList hyperlinkNodes = xmldoc.GetElementsByTagName("hyperlink");
            // Takes the text of the first hyperlink element and strips every space, so a link
            // broken by spaces in the XML still forms one string. With no such element the result
            // is null.
            string hyperLinkString = hyperlinkNodes.Item(0)?.InnerText.Replace(" ", string.Empty);
            
            // With no hyperlink element the handler throws instead of showing a box. Only a
            // failure to open the link is reported to the user.
            if (hyperLinkString == null)
            {
                throw new ArgumentNullException("hyperLinkString");
            }

            try
            {
                // Hands the string to the shell, which opens it with its default handler. Any
                // failure is shown with the XML file path as the caption.
                Process.Start(hyperLinkString);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    exception.Message,
                    filePath,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand,
                    MessageBoxResult.OK,
                    MessageBoxOptions.None);
            }
        }

        private void ConnectedServicesOptInComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null)
            {
                return;
            }
            
            var globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            // Any index other than 0, including -1 for no selection, records an opt-out. Any
            // change enables Next.
            globalProp.GlobalCloudAgentAllowConnection = comboBox.SelectedIndex == 0;
            _nextButton.IsEnabled = true;
        }

        private void CustomerExperienceOptInComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null)
            {
                return;
            }

            var globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            // As above, only index 0 opts in. This choice does not gate the Next button.
            globalProp.GlobalCustomerExperienceProgramOptIn = comboBox.SelectedIndex == 0;
        }
    }
}
