/*
 * Builds the summary shown before the final wizard step. On initialization it reads this page's
 * configuration elements, matches them against the shared global attributes and the current setup
 * types, and fills a two-column table bound to the list view. It also relabels the Next button and
 * the title for restore, backup, export and import runs, and hides two stack panels for those
 * runs. When loaded in admin mode it moves straight on to PreInstCheckPage, and the Save button
 * writes the bound table to an XML file the user picks.
 */
namespace Installer
{
    using System;
    using System.Data;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using System.Xml.Linq;

    using InstResources;

    using Microsoft.Win32;

    /// <summary>
    /// Interaction logic for ReadyPage.xaml
    /// </summary>
    /// 
    public partial class ReadyPage : Page, IPageInFrame
    {
       
        private string pageName = "ReadyPage";
        /// <summary>
        /// Static, so each new page instance replaces the table for all instances;
        /// Save_Button_Click reads the table back through the list view's DataContext rather than
        /// through this field.
        /// </summary>
        private static DataTable tblSettings = null;

        public ReadyPage()
        {
            InitializeComponent();
        }

        #region <-- Init Functions -->
        /// <summary>
        /// Page initialization - page name, embedded UI strings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Initialized(object sender, EventArgs e)
        {
            Window1 wnd = (Window1)Application.Current.MainWindow;
            // get the XMLElement for "this" page
            XElement thisPageElement = wnd.PageConfig(pageName);


            // The table name becomes the element name of each row when WriteXml saves the table.
            tblSettings = new DataTable("Selection");
            tblSettings.Columns.Add("Name", typeof(string));
            tblSettings.Columns.Add("Description", typeof(string));

            GlobalPropertyStore globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            XElement globalElement = globalProp.GlobalElement;
            if (thisPageElement != null)
            {
                // Each child element of the page configuration names a global attribute; a child
                // with no matching attribute on the global element, or with no SetupType
                // attribute, adds no row.
                foreach (XElement sessionVar in thisPageElement.Elements())
                {
                    if (globalElement.Attribute(sessionVar.Name) != null)
                    {
                        XAttribute hideAttr = sessionVar.Attribute("Hide");
                        XAttribute uiRowName = sessionVar.Attribute("UIRowName");
                        XAttribute setupTypeAttribute = sessionVar.Attribute("SetupType");

                        if (setupTypeAttribute != null)
                        {
                            // Example: a SetupType of "A|B" matches when GlobalSetupType is "B" or
                            // "C|B", since both sides are split on '|'.
                            string[] setupTypeArray = setupTypeAttribute.Value.Split('|');

                            // GlobalSetupType may hold several '|'-separated types; a row is
                            // added once, for the first type that matches.
                            foreach (string setupType in globalProp.GlobalSetupType.Split('|'))
                            {
                                if (Array.IndexOf(setupTypeArray, setupType) > -1)
                                {
                                    // A matching element without UIRowName adds nothing, but the
                                    // break below still ends the search over setup types.
                                    if ((uiRowName != null))
                                    {
                                        // A hidden value is shown as a fixed mask instead of its
                                        // real text; a visible value that is empty adds no row.
                                        if ((hideAttr != null) && hideAttr.Value == "true")
                                        {
                                            tblSettings.Rows.Add(new object[] { uiRowName.Value, "*****" });
                                        }
                                        else if (globalElement.Attribute(sessionVar.Name).Value != string.Empty)
                                        {
                                            string valueName = globalElement.Attribute(sessionVar.Name).Value;
                                            // A value that is a key in GlobalSetupTypesStrings is
                                            // shown as its mapped display string; any other value
                                            // is shown as stored.
                                            if ( globalProp.GlobalSetupTypesStrings.ContainsKey( valueName ) )
                                            {
                                                tblSettings.Rows.Add(new object[] { uiRowName.Value, globalProp.GlobalSetupTypesStrings[valueName] });
                                            }
                                            else
                                            {
                                                tblSettings.Rows.Add(new object[] { uiRowName.Value, valueName });
                                            }
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Binding happens after the loop, so the list view gets the complete table.
            ReadyListView.DataContext = tblSettings;

            // The button panel is the page hosted in the main window's button frame.
            ButtonPanel bp = (ButtonPanel)wnd.ButtonFrame.Content;

            if (thisPageElement != null)
            {
                try
                {
                    XElement dialogNextButtonText = thisPageElement.Element("DialogNextButtonText");
                    // The configured DialogNextButtonText is only the default label; the
                    // setup-type checks below can override it.
                    string nextButtonText = dialogNextButtonText != null ? dialogNextButtonText.Value : string.Empty;

                    // Hard code next button label values per SetupType
                    if (globalProp.IsCurrentSetupType("Restore|RestoreDatabase|RestoreFiles"))
                    {
                        // These checks are not exclusive and run in order, so if several match,
                        // the last matching one sets both the label and the title.
                        nextButtonText = "RestoreText";
                        this.tbTitle.Text = ResourceStrings.ResourceManager.GetString("Readytorestore", CultureInfo.CurrentUICulture); // "Ready to Restore";
                    }
                    if (globalProp.IsCurrentSetupType("Backup|BackupDatabase|BackupFiles"))
                    {
                        // "_Backup"
                        nextButtonText = "BackupText";
                        this.tbTitle.Text = ResourceStrings.ResourceManager.GetString("Readytobackup", CultureInfo.CurrentUICulture); // "Ready to Backup";
                    }
                    if (globalProp.IsCurrentSetupType("ExportSubscriptions"))
                    {
                        // "_Export"
                        nextButtonText = "ExportText";
                        this.tbTitle.Text = ResourceStrings.ResourceManager.GetString("Readytoexport", CultureInfo.CurrentUICulture); // "Ready to Export";
                    }
                    if (globalProp.IsCurrentSetupType("ImportSubscriptions"))
                    {
                        nextButtonText = "ImportText";
                        this.tbTitle.Text = ResourceStrings.ResourceManager.GetString("Readytoimport", CultureInfo.CurrentUICulture); // "Ready to Import";
                    }
                    // An empty or whitespace label falls back to "Install".
                    bp.SetNextText(!string.IsNullOrWhiteSpace(nextButtonText) ? nextButtonText : "Install");


                    // For any of these maintenance runs the two extra stack panels are hidden and
                    // the heading becomes a prompt to verify the selections.
                    if (globalProp.IsCurrentSetupType("ImportSubscriptions|Restore|RestoreDatabase|RestoreFiles|Backup|BackupDatabase|BackupFiles|ExportSubscriptions|ImportSubscriptions"))
                    {
                        this.Stack3.Visibility = Visibility.Collapsed;
                        this.Stack2.Visibility = Visibility.Collapsed;
                        tbVerifySelections.Text = ResourceStrings.ResourceManager.GetString("Verifyyourselections", CultureInfo.CurrentUICulture); // "Verify your Selections";
                    }
                }
                catch ( Exception examinedEx )
                {
                    // A failure while setting labels is only logged; the page still shows, and the
                    // list view was already bound above.
                    InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.ERROR, examinedEx, "ReadyPage encountered a problem");
                }
            }
        }
        #endregion

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
			Window1 wnd = (Window1)Application.Current.MainWindow;
            // In admin mode this page is skipped by navigating at once to PreInstCheckPage through
            // the page's own navigation service.
            if (wnd.IsAdminMode())
            {
                NavigationService nav = NavigationService.GetNavigationService(this);
                PreInstCheckPage picPage = new PreInstCheckPage();
                nav.Navigate(picPage);
            }
        }

        private void Save_Button_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = "Selections.xml";
            dlg.Filter = ResourceStrings.XMLFiles;

            // The main window is dimmed while the dialog is open and restored at the end whether
            // the user saves, cancels or the write fails.
            Application.Current.MainWindow.Opacity = 0.7;
            bool? result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true means a file was chosen.
            if (result == true)
            {
                string filename = dlg.FileName;
                // An existing file is deleted first so WriteXml writes a new file and does not
                // append to or merge with old content. A file that cannot be replaced or written
                // is reported, and the window is still restored.
                try
                {
                    if (System.IO.File.Exists(filename))
                        System.IO.File.Delete(filename);
                    ((DataTable)ReadyListView.DataContext).WriteXml(filename);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, filename, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            Application.Current.MainWindow.Opacity = 1;
        }
        #region -->Page-level functions
        /// <summary>
        /// Back, Next and Cancel are never blocked on this page.
        /// </summary>
        public bool CanExecuteBackPage() { return true; }
        public bool CanExecuteNextPage() { return true; }
        public bool CanCancel() { return true; }

        public object GetResource(object resourceObject)
        {
            object returnResource = null;
            try
            {
                // FindResource throws when the key is not found; the empty catch turns that, and
                // any other exception, into a null result.
                returnResource = this.FindResource(resourceObject);
            }
            catch
            {
            }
            return returnResource;
        }
        #endregion
    }
}
