namespace Installer
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// The help column of the main window: shows the help file that Setup.xml names for the
    /// current page, from the help folder of the setup.
    /// </summary>
    public partial class HelpPage : Page
    {
        public HelpPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows help\&lt;helpUri&gt; of the setup folder; a trailing '*' of the HelpUri is not part
        /// of the file name.
        /// </summary>
        public void SetHelpPage(string helpUri)
        {
            GlobalPropertyStore globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            string helpFile = Path.Combine(globalProp.GlobalSetupPath, "help", helpUri.TrimEnd('*'));
            HelpContent.Navigate(File.Exists(helpFile) ? new Uri(helpFile) : null);
        }
    }
}
