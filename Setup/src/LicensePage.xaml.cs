/*
 * Shows the license text in an embedded frame and is the wizard step that leads to the pre-install
 * check page. On initialization it reads the license file name from this page's configuration,
 * resolves it against the folder of the running assembly, and loads it into the frame only if the
 * file exists. On load it either moves straight on in admin mode, or reads EnableBackButton from
 * the same configuration to set up the shared button panel. The IPageInFrame members then answer
 * the frame's back, next and cancel queries, and going forward creates a new PreInstCheckPage.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Installer
{
    /// <summary>
    /// Interaction logic for LicensePage.xaml
    /// </summary>
    public partial class LicensePage : Page, IPageInFrame
    {
        /// <summary>
        /// Key passed to the main window's PageConfig to find this page's configuration element.
        /// </summary>
        string pageName = "LicensePage";
        /// <summary>
        /// Set in Page_Loaded and returned by CanExecuteBackPage, so it reads false until
        /// Page_Loaded has run.
        /// </summary>
        bool enableBackButton = false;

        public LicensePage()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            Window1 mainWindow = (Window1)Application.Current.MainWindow;
            // The page configuration must hold a LicenseFile element with a Name attribute, and
            // that name is taken as relative to the folder the executing assembly sits in.
            string licenseFile = mainWindow.PageConfig(this.pageName).Element("LicenseFile").Attribute("Name").Value;
            string eulaPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + Path.DirectorySeparatorChar + licenseFile;

            // When the file is absent the frame's Source is left unchanged.
            if (File.Exists(eulaPath))
            {
                EulaFrame.Source = new Uri(eulaPath);
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Window1 mainWindow = (Window1)Application.Current.MainWindow;
            System.Xml.Linq.XElement xmlPageConfig = mainWindow.PageConfig(this.pageName);

            // In admin mode the license step is passed without user input: it goes straight to a
            // new check page and returns before the button panel is touched.
            if (mainWindow.IsAdminMode())
            {
                NavigationService navigationService = NavigationService.GetNavigationService(this);
                PreInstCheckPage preInstCheckPage = new PreInstCheckPage();
                navigationService.Navigate(preInstCheckPage);
                return;
            }

            string configValue = null;
            System.Xml.Linq.XElement xmlEnableBackButton = xmlPageConfig.Element("EnableBackButton");
            if (xmlEnableBackButton != null)
            {
                configValue = xmlEnableBackButton.Value;
            }
            // A missing or empty EnableBackButton enables Back; otherwise the text is parsed, and
            // an unparsable value such as "yes" leaves the field false because TryParse writes
            // false on failure.
            if (!String.IsNullOrEmpty(configValue))
            {
                Boolean.TryParse(configValue, out this.enableBackButton);
            }
            else
            {
                this.enableBackButton = true;
            }

            ButtonPanel panel = (ButtonPanel)mainWindow.ButtonFrame.Content;
            panel.SetNextText("IAgree");
            panel.BackButton.IsEnabled = this.enableBackButton;
        }

        public bool ExecuteBackPage()
        {
            // Never navigates back by itself and always reports false.
            return false;
        }

        public bool ExecuteNextPage()
        {
            NavigationService navigationService = NavigationService.GetNavigationService(this);
            PreInstCheckPage preInstCheckPage = new PreInstCheckPage();
            return navigationService.Navigate(preInstCheckPage);
        }

        public bool CanExecuteBackPage()
        {
            return this.enableBackButton;
        }

        public bool CanExecuteNextPage()
        {
            return true;
        }

        public bool CanCancel()
        {
            return true;
        }

        /// <summary>
        /// Returns null instead of throwing when FindResource cannot resolve the key, since any
        /// exception is swallowed.
        /// </summary>
        public object GetResource(object resourceObject)
        {
            object foundResource = null;
            try
            {
                foundResource = this.FindResource(resourceObject);
            }
            catch
            {
            }

            return foundResource;
        }
    }
}
