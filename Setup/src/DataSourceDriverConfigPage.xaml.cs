/*
 * A WPF installer wizard page that collects the SQL Server connection settings for the data source
 * driver. The constructor reads this page's XML section from the main window, fills the login-type
 * combo from it, and restores the login mode and credentials from the shared GlobalPropertyStore
 * kept in Application.Current.Properties["GlobalProp"]. Page_Initialized binds the details grid to
 * the locator's view model and the page to that store. Changing the login type subscribes a
 * self-removing handler to the store's change event before writing the new mode; that handler then
 * refreshes the login fields. The wizard frame calls CanExecuteNextPage, CanExecuteBackPage and
 * CanCancel to decide navigation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Installer.ViewModel;

namespace Installer
{
    public partial class DataSourceDriverConfigPage : System.Windows.Controls.Page, IPageInFrame
    {
        /// <summary>
        /// Key passed to Window1.PageConfig to select this page's XML section.
        /// </summary>
        private readonly string pageName = "DataSourceDriverConfigPage";

        /// <summary>
        /// Holds the authentication items, the DefaultUser element and the GetSqlInstanceList
        /// broker request used by this page.
        /// </summary>
        private XElement xmlPageConfig;
        /// <summary>
        /// Looked up with "as", so this is null if the "Locator" resource is missing or of another
        /// type.
        /// </summary>
        private ViewModel.ViewModelLocator Locator = System.Windows.Application.Current.Resources["Locator"] as ViewModel.ViewModelLocator;
        /// <summary>
        /// Page_Initialized replaces this instance with the locator's shared view model, and the
        /// handlers below then work on that shared one.
        /// </summary>
        private DataSourceDriverConfigViewModel dataSourceDriverConfigViewModel = new DataSourceDriverConfigViewModel();

        public DataSourceDriverConfigPage()
        {
            InitializeComponent();

            // The direct cast throws InvalidCastException if the main window is not a Window1.
            Window1 window = (Window1)System.Windows.Application.Current.MainWindow;
            this.xmlPageConfig = window.PageConfig(this.pageName);

            // DisplayMemberPath shows UIName while SelectedValuePath makes SelectedValue the Name
            // key, which is what gets compared with "WindowsAuthenticationMode".
            this.ServerLoginTypeCombo.ItemsSource = this.GetAuthTypeComboObject();
            this.ServerLoginTypeCombo.DisplayMemberPath = "UIName";
            this.ServerLoginTypeCombo.SelectedValuePath = "Name";
            GlobalPropertyStore globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            // With no saved mode the first configured item is chosen; otherwise the item whose
            // Name equals the saved mode is selected.
            if (globalProp.GlobalDsdSqlLogOnMode == null)
            {
                this.ServerLoginTypeCombo.SelectedIndex = 0;
            }
            else
            {
                foreach (var item in this.ServerLoginTypeCombo.Items)
                {
                    if (((ComboListItem)item).Name == globalProp.GlobalDsdSqlLogOnMode)
                    {
                        this.ServerLoginTypeCombo.SelectedItem = item;
                        break;
                    }
                }

                var selectedValue = this.ServerLoginTypeCombo.SelectedValue.ToString();
            }

            // Under Windows authentication the login is the current Windows account name, the
            // password is cleared and both fields are locked. Any other mode uses the configured
            // DefaultUser with the stored password and editable fields.
            if (string.Equals(globalProp.GlobalDsdSqlLogOnMode, "WindowsAuthenticationMode"))
            {
                globalProp.GlobalSystemDatabaseLogOn = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                this.DbLoginID.Text = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                this.Password.Password = string.Empty;

                this.DbLoginLbl.Text = InstResources.ResourceStrings.ResourceManager.GetString("UserName");
                this.DbLoginID.IsEnabled = false;
                this.Password.IsEnabled = false;
            }
            else
            {
                // Requires a DefaultUser element in the page config, since its Value is read
                // without a null check here.
                var user = this.xmlPageConfig.Element("DefaultUser");
                globalProp.GlobalSystemDatabaseLogOn = user.Value;
                this.dataSourceDriverConfigViewModel.LogOnId = user.Value;
                this.Password.Password = globalProp.GlobalSystemDatabasePassword;

                this.DbLoginLbl.Text = InstResources.ResourceStrings.ResourceManager.GetString("LoginID");
                this.DbLoginID.IsEnabled = true;
                this.Password.IsEnabled = true;
            }
        }
        private void Page_Initialized(object sender, EventArgs e)
        {
            GlobalPropertyStore globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            Window1 window = (Window1)System.Windows.Application.Current.MainWindow;

            this.xmlPageConfig = window.PageConfig(this.pageName);

            ((ButtonPanel)window.ButtonFrame.Content).NextButton.IsEnabled = true;
            // Restores the checkbox from the store so that returning to this page keeps the
            // earlier choice.
            this.SpecifyDBServerCheckBox.IsChecked = globalProp.SpecifyDsdDBServerCheckBox;

            this.dataSourceDriverConfigViewModel = this.Locator.DataSourceDriverConfigViewModel;
            // Loads the server list from the store. CanCancel saves it back and the Unchecked
            // handler clears it.
            this.dataSourceDriverConfigViewModel.RetrieveEnterpriseServerList(globalProp);
            this.dataSourceDriverConfigViewModel.Owner = this;
            // CanExecuteNextPage, CanCancel and the Unchecked handler read the view model back
            // from DbInfoGrid.DataContext, so this binding must be in place before they run.
            this.DbInfoGrid.DataContext = this.dataSourceDriverConfigViewModel;
            this.DataContext = globalProp;
        }

        /// <summary>
        /// Builds one item per AuthenticationTypeItem element under SQLCombo. Each element must
        /// carry Name, UIName and Description attributes, because a missing one throws
        /// NullReferenceException.
        /// </summary>
        private List<ComboListItem> GetAuthTypeComboObject()
        {
            var comboItems = new List<ComboListItem>();
            foreach (var item in this.xmlPageConfig.Element("SQLCombo").Elements("AuthenticationTypeItem")
                .Select(x => new ComboListItem { Name = x.Attribute("Name").Value, UIName = x.Attribute("UIName").Value, Description = x.Attribute("Description").Value }))
            {
                comboItems.Add(item);
            }

            return comboItems;
        }

        /// <summary>
        /// The instance list is fetched only when the combo is empty, so after the first successful
        /// fetch later openings just show the cached entries.
        /// </summary>
        private void SqlInstanceNameComboBox_DropDownOpened(object sender, EventArgs e)
        {
            if (this.SqlInstanceNameComboBox.Items.Count == 0)
            {
                // Closes the drop-down while the modal progress dialog runs the broker request.
                this.SqlInstanceNameComboBox.IsDropDownOpen = false;

                var progressDlg = new AutoProgressDlg(this.xmlPageConfig.Element("GetSqlInstanceList").Element("BrokerRequest"));
                progressDlg.Owner = System.Windows.Application.Current.MainWindow;
                // Dims the main window during the request. Opacity is restored afterwards whether
                // or not the request returned data.
                System.Windows.Application.Current.MainWindow.Opacity = .7;
                var dr = progressDlg.ShowDialog();
                // ShowDialog returns bool?, so a null or false result is treated as a cancel and
                // nothing is added.
                if (dr == true && progressDlg.RequestResult != null)
                {
                    // ReturnData is pipe-separated, e.g. "A|B" adds two entries. An empty value
                    // still adds one empty entry.
                    foreach (var instance in progressDlg.RequestResult.ReturnData.Value.Split('|'))
                    {
                        this.SqlInstanceNameComboBox.Items.Add(instance);
                    }

                    if (this.SqlInstanceNameComboBox.Items.Count > 0)
                    {
                        // A SortDescription with no PropertyName sorts the strings themselves in
                        // ascending order. The first entry is then selected and the list reopened
                        // for the user.
                        var sd = new SortDescription { Direction = ListSortDirection.Ascending };
                        this.SqlInstanceNameComboBox.Items.SortDescriptions.Add(sd);
                        this.SqlInstanceNameComboBox.SelectedIndex = 0;
                        this.SqlInstanceNameComboBox.IsDropDownOpen = true;
                    }
                }

                System.Windows.Application.Current.MainWindow.Opacity = 1;
            }
        }

        public bool CanExecuteBackPage()
        {
            return true;
        }

        /// <summary>
        /// Next is allowed at once when no server is specified. Otherwise the view model must
        /// report successful connections and a PassText of exactly "Passed".
        /// </summary>
        public bool CanExecuteNextPage()
        {
            if (!((GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"]).SpecifyDsdDBServerCheckBox)
            {
                return true;
            }

            var viewModel = this.DbInfoGrid.DataContext as DataSourceDriverConfigViewModel;
            if (viewModel.SuccessfulConnections == true &&
                string.Equals(viewModel.PassText, "Passed"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Persists the edited server list before allowing cancel, so the store keeps what was
        /// entered.
        /// </summary>
        public bool CanCancel()
        {
            GlobalPropertyStore globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            var viewModel = this.DbInfoGrid.DataContext as DataSourceDriverConfigViewModel;
            viewModel.SaveEnterpriseServerList(globalProp);
            return true;
        }

        /// <summary>
        /// FindResource throws when the key is not found; the empty catch turns that and any other
        /// failure into a null return.
        /// </summary>
        public object GetResource(object resourceObject)
        {
            object resource = null;

            try
            {
                resource = this.FindResource(resourceObject);
            }
            catch
            {
            }

            return resource;
        }

        /// <summary>
        /// Both checkbox handlers keep Next enabled; the real gating happens in CanExecuteNextPage
        /// when the frame asks.
        /// </summary>
        private void SpecifyDBServerCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            GlobalPropertyStore globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            globalProp.SpecifyDsdDBServerCheckBox = true;
            globalProp.GlobalIsDsdConfigured = true;
            this.DbInfoGrid.Visibility = Visibility.Visible;
            var window = (Window1)System.Windows.Application.Current.MainWindow;
            ((ButtonPanel)window.ButtonFrame.Content).NextButton.IsEnabled = true;
        }

        /// <summary>
        /// Unchecking resets the configured flags, hides the grid (Hidden keeps its layout space)
        /// and clears the view model's server list in the store.
        /// </summary>
        private void SpecifyDBServerCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            GlobalPropertyStore globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            globalProp.SpecifyDsdDBServerCheckBox = false;
            globalProp.GlobalIsDsdConfigured = false;
            this.DbInfoGrid.Visibility = Visibility.Hidden;
            var window = (Window1)System.Windows.Application.Current.MainWindow;
            ((ButtonPanel)window.ButtonFrame.Content).NextButton.IsEnabled = true;
            var viewModel = this.DbInfoGrid.DataContext as DataSourceDriverConfigViewModel;
            viewModel.ClearIONServerList(globalProp);
        }

        /// <summary>
        /// The verify button needs a server, both database names and a non-empty password. For
        /// example, an empty network database name keeps it disabled even when a password is typed.
        /// </summary>
        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            bool isReadyForTestConnection = !string.IsNullOrEmpty(this.dataSourceDriverConfigViewModel.EnterpriseDatabaseServer)
                && !string.IsNullOrEmpty(this.dataSourceDriverConfigViewModel.EnterpriseDataDatabaseName)
                && !string.IsNullOrEmpty(this.dataSourceDriverConfigViewModel.EnterpriseNetworkDatabaseName)
                && !string.IsNullOrEmpty(Password.Password);

            if (isReadyForTestConnection)
            {
                this.dataSourceDriverConfigViewModel.EnableTestConnectionButton = true;
            }
            else
            {
                this.dataSourceDriverConfigViewModel.EnableTestConnectionButton = false;
            }

            this.VerifyButton.IsEnabled = this.dataSourceDriverConfigViewModel.EnableTestConnectionButton;
        }
        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The handler is attached before the mode is written so that a change event raised by the
        /// store reaches it. The handler detaches itself on its first call, so each attachment runs
        /// at most once.
        /// </summary>
        private void ServerLoginTypeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selectedName = this.ServerLoginTypeCombo.SelectedValue.ToString();
            var selectedDescription = ((ComboListItem)this.ServerLoginTypeCombo.SelectedItem).Description;
            this.dataSourceDriverConfigViewModel.UseWindowsAuth = string.Equals(selectedName, "WindowsAuthenticationMode");
            GlobalPropertyStore globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            globalProp.GlobalPropChangedEvent += this.globalProp_GlobalPropChangedEvent;
            globalProp.GlobalDsdSqlLogOnMode = selectedName;
        }

        /// <summary>
        /// Repeats the constructor's login logic for the newly stored mode. Unlike the constructor,
        /// it tolerates a missing DefaultUser and writes the textbox directly instead of the view
        /// model's LogOnId.
        /// </summary>
        private void globalProp_GlobalPropChangedEvent(object sender, XElementArgs args)
        {
            GlobalPropertyStore globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            globalProp.GlobalPropChangedEvent -= this.globalProp_GlobalPropChangedEvent;

            if (string.Equals(globalProp.GlobalDsdSqlLogOnMode, "WindowsAuthenticationMode"))
            {
                globalProp.GlobalSystemDatabaseLogOn = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                this.DbLoginID.Text = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                this.Password.Password = string.Empty;

                this.DbLoginLbl.Text = InstResources.ResourceStrings.ResourceManager.GetString("UserName");
                this.DbLoginID.IsEnabled = false;
                this.Password.IsEnabled = false;
            }
            else
            {
                var user = this.xmlPageConfig.Element("DefaultUser");
                if (user != null)
                {
                    globalProp.GlobalSystemDatabaseLogOn = user.Value;
                    this.DbLoginID.Text = user.Value;
                }

                this.Password.Password = globalProp.GlobalSystemDatabasePassword;

                this.DbLoginLbl.Text = InstResources.ResourceStrings.ResourceManager.GetString("LoginID");
                this.DbLoginID.IsEnabled = true;
                this.Password.IsEnabled = true;
            }
        }

        /// <summary>
        /// Checks only this field's text, so typing here can enable the verify button even when the
        /// server, the other database name or the password is still empty.
        /// </summary>
        private void DataDBName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            this.dataSourceDriverConfigViewModel.EnableTestConnectionButton = !string.IsNullOrEmpty(this.DataDBName.Text);
            this.VerifyButton.IsEnabled = this.dataSourceDriverConfigViewModel.EnableTestConnectionButton;
        }

        /// <summary>
        /// Like the data database handler, this checks only its own text and overrides the fuller
        /// check done on password change.
        /// </summary>
        private void NetworkDBName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            this.dataSourceDriverConfigViewModel.EnableTestConnectionButton = !string.IsNullOrEmpty(this.NetworkDBName.Text);
            this.VerifyButton.IsEnabled = this.dataSourceDriverConfigViewModel.EnableTestConnectionButton;
        }
        /// <summary>
        /// Row model for the login-type combo. Name is the mode key, UIName is the displayed text
        /// and Description comes from the config.
        /// </summary>
        private class ComboListItem
        {
            public string Name { get; set; }

            public string UIName { get; set; }

            public string Description { get; set; }
        }
    }
}
