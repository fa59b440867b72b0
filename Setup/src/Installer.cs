/*
 * Holds three WPF pieces of a setup wizard. SqlInstancePage lets the user choose whether to name a
 * database server. It fills its SQL instance list on demand through a broker request dialog, and
 * it decides whether Next or Cancel may go ahead through the EnterpriseServerInfoViewModel bound
 * to DbInfoGrid. StepPageItem is a bindable side-panel entry whose IsCurrentStep, IsPassed and
 * IsSkip setters drive its icons, colours and visibility. StepPanel builds the shared step text
 * styles from its XML page config and binds GlobalFlowControl.StepList. The pages share the
 * GlobalPropertyStore kept in Application.Current.Properties["GlobalProp"] and the Window1 main
 * window with its ButtonPanel.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Installer.ViewModel;
using InstResources;
using GlobalLog = Installer.InstallerUtil.GlobalLog;
using Path = System.IO.Path;

namespace Installer {
    /// <summary>
    /// Interaction logic for SqlInstancePage.xaml
    /// </summary>
    public partial class SqlInstancePage : Page, IPageInFrame {
        #region Private Fields

        // ReSharper disable once NotAccessedField.Local
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private readonly string pageName = "SqlInstancePage";

        // ReSharper disable once InconsistentNaming
        private XElement xmlPageConfig;

        #endregion

        #region Construct & Events

        public SqlInstancePage() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Runs once, when the page is created. It reads the shared property store and this page's
        /// XML config, and turns Next on. It then brings the checkbox in line with the stored flag.
        /// Last, it fetches the shared view model from the "Locator" resource, fills its server
        /// list from the store and binds it to DbInfoGrid. CanExecuteNextPage, CanCancel and the
        /// Unchecked handler all find the view model through that DataContext.
        /// </summary>
        private void Page_Initialized(object sender, EventArgs e) {
            var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            var pMain = (Window1)Application.Current.MainWindow;
            // Kept in a field because the drop-down handler later reads its
            // GetSqlInstanceList/BrokerRequest element.
            xmlPageConfig = pMain.PageConfig(pageName);

            var buttonPanel = (ButtonPanel)pMain.ButtonFrame.Content;
            buttonPanel.NextButton.IsEnabled = true;

            // Set the checkbox according to the property. This is done in 
            // code to allow the event handler to run.
            SpecifyDBServerCheckBox.IsChecked = globalProp.SpecifyDBServerCheckBox;

            EnterpriseServerInfoViewModel vm = (Application.Current.Resources["Locator"] as ViewModelLocator).ServerInfoViewModel;
            vm.RetrieveEnterpriseServerList(globalProp);
            // Sets the page as the view model's owner.
            vm.Owner = this;
            DbInfoGrid.DataContext = vm;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
        }

        /// <summary>
        /// Fills the instance list the first time the drop-down opens, and again on any later
        /// opening while the list is still empty. The drop-down is closed first so that the modal
        /// progress dialog can run. The main window is dimmed to 0.7 opacity while the dialog runs
        /// and set back to 1 whatever the result. If the dialog fails or gives no result, the list
        /// stays empty and the next opening tries again.
        /// </summary>
        private void SqlInstanceNameComboBox_DropDownOpened(object sender, EventArgs e) {
            if(SqlInstanceNameComboBox.Items.Count == 0) {
                SqlInstanceNameComboBox.IsDropDownOpen = false;

                // If the page config lacks GetSqlInstanceList or its BrokerRequest child, Element
                // returns null and the chained call throws a NullReferenceException.
                var apd = new AutoProgressDlg(xmlPageConfig.Element("GetSqlInstanceList").Element("BrokerRequest")) {
                    Owner = Application.Current.MainWindow
                };

                Application.Current.MainWindow.Opacity = 0.7;
                bool? apdRet = apd.ShowDialog();
                if((apdRet == true) && (apd.RequestResult != null)) {
                    // The reply is one '|'-separated string. For example, "SRV\A|SRV\B" gives two
                    // items. An empty reply still gives one empty item, because Split returns a
                    // single empty string.
                    string[] sqlInstarnceArray = apd.RequestResult.ReturnData.Value.Split(new char[] {'|'});
                    foreach(string sqlInstanceName in sqlInstarnceArray) {
                        SqlInstanceNameComboBox.Items.Add(sqlInstanceName);
                    }
                    if(SqlInstanceNameComboBox.Items.Count > 0) {
                        // A SortDescription with no PropertyName sorts the items by their own
                        // values, so the names appear in ascending string order.
                        var sd = new System.ComponentModel.SortDescription {
                            Direction = System.ComponentModel.ListSortDirection.Ascending
                        };
                        SqlInstanceNameComboBox.Items.SortDescriptions.Add(sd);
                        // Selects the first name in sorted order and reopens the drop-down so the
                        // user sees the list that was just loaded.
                        SqlInstanceNameComboBox.SelectedIndex = 0;
                        SqlInstanceNameComboBox.IsDropDownOpen = true;
                    }
                }

                Application.Current.MainWindow.Opacity = 1;
            }
        }

        #endregion Construct & Events

        public bool CanExecuteBackPage() {
            return true;
        }

        /// <summary>
        /// Lets Next through at once when the user chose not to name a database server. Otherwise
        /// the view model must first confirm that its entries are saved. Only then is its server
        /// list written to the shared store, so a failed check leaves the store unchanged and keeps
        /// the user on the page.
        /// </summary>
        public bool CanExecuteNextPage() {
            var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            if(globalProp.SpecifyDBServerCheckBox == false) {
                return true;
            }

// ReSharper disable once AssignNullToNotNullAttribute
            var theViewModel = DbInfoGrid.DataContext as EnterpriseServerInfoViewModel;

            var ret = theViewModel.VerifyInformationSaved();

            if(!ret) {
                return false;
            }

            theViewModel.SaveEnterpriseServerList(globalProp);
            return true;
        }

        /// <summary>
        /// Always allows cancelling, but first writes the view model's current server list to the
        /// shared store.
        /// </summary>
        public bool CanCancel() {
            var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

// ReSharper disable once AssignNullToNotNullAttribute
            var theViewModel = DbInfoGrid.DataContext as EnterpriseServerInfoViewModel;

            theViewModel.SaveEnterpriseServerList(globalProp);

            return true;
        }

        #region IPageInFrame Members

        /// <summary>
        /// FindResource throws when the key is not found. The exception is swallowed here, so
        /// callers get null in that case.
        /// </summary>
        public object GetResource(object resourceObject) {
            object findResource = null;

            try {
                findResource = FindResource(resourceObject);
            } catch {
            }
            return findResource;
        }

        #endregion

        #region Events

        /// <summary>
        /// Stores the user's choice in the shared store, which CanExecuteNextPage reads later. It
        /// also shows the server details grid and keeps Next enabled.
        /// </summary>
        private void SpecifyDBServerCheckBox_Checked(object sender, RoutedEventArgs e) {
            var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            globalProp.SpecifyDBServerCheckBox = true;

            DbInfoGrid.Visibility = Visibility.Visible;

            var buttonPanel = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
            buttonPanel.NextButton.IsEnabled = true;
        }

        /// <summary>
        /// Stores the cleared flag, so CanExecuteNextPage will pass without checks. Hidden hides
        /// the grid but keeps its layout space. The view model then clears the server list held in
        /// the shared store.
        /// </summary>
        private void SpecifyDBServerCheckBox_Unchecked(object sender, RoutedEventArgs e) {
            var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            globalProp.SpecifyDBServerCheckBox = false;

            DbInfoGrid.Visibility = Visibility.Hidden;

            var buttonPanel = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
            buttonPanel.NextButton.IsEnabled = true;

// ReSharper disable once AssignNullToNotNullAttribute
            var theViewModel = DbInfoGrid.DataContext as EnterpriseServerInfoViewModel;

            theViewModel.ClearIONServerList(globalProp);
        }

#endregion Events

        #region commands

        /// <summary>
        /// Any change to the password turns the Verify button back on.
        /// </summary>
        private void Password_PasswordChanged(object sender, RoutedEventArgs e) {
            VerifyButton.IsEnabled = true;
        }

#endregion
    }

    /// <summary>
    /// Bindable entry for one step or sub-step in the side panel. Views read only its string and
    /// brush properties. IsSkip, IsPassed and IsCurrentStep work like switches: setting one updates
    /// the icon, colour and visibility properties and raises the change notices for them.
    /// </summary>
    public class StepPageItem : System.ComponentModel.INotifyPropertyChanged {
        #region Private Fields

        private string _mStepUiName;
        private string _mPageName;
        /// <summary>
        /// Every item starts collapsed and shows only once ShowStepItem is set to "Visible".
        /// </summary>
        private string _mShowStepItem = "Collapsed";
        private bool _mIsSkip;
        private string _mSubStepIconImage;
        private string _mStepIconImage;

        private readonly bool _mIsSubStep;
        private bool _mIsPassed;
        /// <summary>
        /// Static, so one expanded/normal mode is shared by every item.
        /// </summary>
        private static bool _mIsExpandedMode;

        // When this page is being processed
        private System.Windows.Media.Color _mBackgroundColorA;

        private System.Windows.Media.LinearGradientBrush _mForegroundColor;

        private bool _mIsCurrentStep;
        private System.Windows.Media.Color _mBackgroundColorB;

        #endregion

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public StepPageItem() {
        }

        /// <summary>
        /// Builds a container step that holds sub-step items and has no page of its own. Its names
        /// go through the property setters, which raise change notices.
        /// </summary>
        public StepPageItem(string stepUiName, string pageName, ObservableCollection<StepPageItem> subStepPageItems, bool isSubStep) {
            StepUIName = stepUiName;
            PageName = pageName;

            SubStepPages = subStepPageItems;
            StepPageLocation = null;
            _mIsSubStep = isSubStep;
        }

        /// <summary>
        /// Builds a leaf step that points to a XAML page. The fields are written directly, so no
        /// change notices are raised.
        /// </summary>
        public StepPageItem(string stepUiName, string pageName, string xamlLocation, bool isSubStep) {
            _mStepUiName = stepUiName;
            _mPageName = pageName;
            StepPageLocation = xamlLocation;
            SubStepPages = null;
            _mIsSubStep = isSubStep;
        }

        #region Public Properties

        public string StepPageLocation { get; set; }
        public static Style StepTextStyle { get; set; }
        public static Style SubStepTextStyle { get; set; }

        // If this item has sub step pages, then it needs to save them
        public ObservableCollection<StepPageItem> SubStepPages { get; }

        public string HelpFileLocation { get; set; }

        public int StepNumber { get; internal set; }

        public int SubStepNumber { get; internal set; }

        /// <summary>
        /// Only a real change does anything: true collapses the item and false makes it visible.
        /// Because _mIsSkip starts false, setting IsSkip = false on a new item changes nothing and
        /// leaves it "Collapsed".
        /// </summary>
        public bool IsSkip {
            get { return _mIsSkip; }
            [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
            set {
                if(_mIsSkip != value) {
                    _mIsSkip = value;
                    if(_mIsSkip) {
                        ShowStepItem = "Collapsed";
                    } else {
                        ShowStepItem = "Visible";
                    }
                }
            }
        }

        // ReSharper disable once InconsistentNaming
        public string ShowStepItem {
            get { return _mShowStepItem; }
            [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0"), SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity"), SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
            set {
                // While the step is skipped, any requested value becomes "Collapsed", so a skipped
                // step cannot be shown through this setter.
                if(IsSkip) {
                    value = "Collapsed";
                }

                if(_mShowStepItem != value) {
                    _mShowStepItem = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ShowStepItem"));
                }
            }
        }

        public bool IsExpandedMode {
            get { return _mIsExpandedMode; }
            [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
            [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
            set {
                // Writes the shared static flag and raises the notice for GridHeight on this
                // instance only.
                _mIsExpandedMode = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("GridHeight"));
            }
        }

        public string SubStepIconImage {
            get { return _mSubStepIconImage; }
            set {
                _mSubStepIconImage = value;

                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("SubStepIconImage"));
            }
        }

        /// <summary>
        /// Row height for the side panel: 10 in expanded mode, 25 otherwise.
        /// </summary>
        public static int GridHeight {
            [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity"), SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
            get {
                if(_mIsExpandedMode) {
                    return 10;
                }

                return 25;
            }
        }

        public string StepIconImage {
            get { return _mStepIconImage; }
            [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
            [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
            set {
                if(_mStepIconImage != value) {
                    _mStepIconImage = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("StepIconImage"));
                }
            }
        }

        /// <summary>
        /// Only the change to true sets icons, with a completed icon for sub-steps and a success
        /// icon for main steps. Setting it back to false leaves the current icons as they are.
        /// </summary>
        public bool IsPassed {
            get { return _mIsPassed; }
            [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
            [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
            set {
                if(_mIsPassed != value) {
                    _mIsPassed = value;
                    if(_mIsPassed == true) {
                        if(_mIsSubStep) {
                            StepIconImage = "Images/Completed.png";
                            SubStepIconImage = "Images/Awaiting-Blank.png";
                        } else {
                            StepIconImage = "Images/Success.png";
                            SubStepIconImage = "Images/Awaiting.png";
                        }
                    }
                }
            }
        }

        public string StepUIName {
            get { return _mStepUiName; }
            set {
                if(_mStepUiName != value) {
                    _mStepUiName = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("StepUIName"));
                }
            }
        }

        public string PageName {
            get { return _mPageName; }
            set {
                if(_mPageName != value) {
                    _mPageName = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("PageName"));
                }
            }
        }

        /// <summary>
        /// This and the next three derived values are strings or effects for bindings, worked out
        /// from _mIsCurrentStep. Their change notices are raised by the IsCurrentStep setter.
        /// </summary>
        public string FontWeight {
            get { return _mIsCurrentStep ? "Bold" : "Normal"; }
        }

        public string Opacity {
            get { return _mIsCurrentStep ? "0.5" : "0"; }
        }

        public string BorderThicknessByVisible {
            get { return _mIsCurrentStep ? "3" : "0"; }
        }

        public System.Windows.Media.Effects.BitmapEffect BorderBitmapEffect {
            get {
                // A new bevel is created on every read, even when null is returned.
                var bevel = new System.Windows.Media.Effects.BevelBitmapEffect {
                    BevelWidth = 1
                };

                return _mIsCurrentStep ? bevel : null;
            }
        }

        public System.Windows.Media.Color BackgroundColorA {
            get { return _mBackgroundColorA; }
            set {
                _mBackgroundColorA = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("BackgroundColorA"));
            }
        }

        public System.Windows.Media.Color BackgroundColorB {
            get { return _mBackgroundColorB; }
            set {
                _mBackgroundColorB = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("BackgroundColorB"));
            }
        }

        public System.Windows.Media.LinearGradientBrush ForegroundColor {
            get {
                // Until IsCurrentStep first changes, the getter creates a plain grey brush
                // (140,140,140) once and caches it in the field, without raising a notice.
                _mForegroundColor = _mForegroundColor ?? new System.Windows.Media.LinearGradientBrush {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops = {
                        new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(140, 140, 140), 0),
                        new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(140, 140, 140), 1)
                    }
                };
                return _mForegroundColor;
            }
            set {
                _mForegroundColor = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ForegroundColor"));
            }
        }

        /// <summary>
        /// Switches an item between current and not current, and acts only on a real change.
        /// Current gives a dark gradient background, white text and an arrow icon. Not current
        /// gives a white background and grey text. Its icons then depend on IsPassed: a passed step
        /// gets the completed or success icon, and any other step gets no step icon at all (null).
        /// </summary>
        public bool IsCurrentStep {
            get { return _mIsCurrentStep; }
            [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
            [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
            set {
                if(_mIsCurrentStep != value) {
                    _mIsCurrentStep = value;
                    if(_mIsCurrentStep) {
                        BackgroundColorA = System.Windows.Media.Color.FromRgb(83, 88, 92);
                        BackgroundColorB = System.Windows.Media.Color.FromRgb(111, 116, 119);

                        ForegroundColor = new System.Windows.Media.LinearGradientBrush {
                            StartPoint = new Point(0, 0),
                            EndPoint = new Point(1, 1),
                            GradientStops = {
                                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 255, 255), 0),
                                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 255, 255), 1)
                            }
                        };

                        if(_mIsSubStep) {
                            StepIconImage = "Images/sub_current_arrow.png";
                            SubStepIconImage = "Images/Awaiting-Blank.png";
                        } else {
                            StepIconImage = "Images/White_Arrow.png";
                            SubStepIconImage = "Images/Awaiting.png";
                        }
                    } else {
                        // Set first for every item that is no longer current. It is overwritten
                        // just below with the blank icon if the item is a sub-step that has
                        // passed.
                        SubStepIconImage = "Images/Awaiting.png";
                        BackgroundColorA = System.Windows.Media.Colors.White;
                        BackgroundColorB = System.Windows.Media.Colors.White;

                        ForegroundColor = new System.Windows.Media.LinearGradientBrush {
                            StartPoint = new Point(0, 0),
                            EndPoint = new Point(1, 1),
                            GradientStops = {
                                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(140, 140, 140), 0),
                                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(140, 140, 140), 1)
                            }
                        };

                        if(_mIsPassed) {
                            if(_mIsSubStep) {
                                SubStepIconImage = "Images/Awaiting-Blank.png";
                                StepIconImage = "Images/Completed.png";
                            } else {
                                StepIconImage = "Images/Success.png";
                                SubStepIconImage = "Images/Awaiting.png";
                            }

                            // Note: No need to set to Awaiting... it's done once.
                        } else {
                            StepIconImage = null;
                        }
                    }
                    // The derived display properties have no setters of their own, so their
                    // notices are raised here after the state changes.
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsCurrentStep"));
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Opacity"));
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("FontWeight"));
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("BorderThicknessByVisible"));
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("BorderBitmapEffect"));
                }
            }
        }

        #endregion Public Properties

        /// <summary>
        /// Public so that other code can raise notices for this item. It does nothing when no one
        /// is subscribed.
        /// </summary>
        public void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e) {
            PropertyChanged?.Invoke(this, e);
        }
    }

    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    public partial class StepPanel : Page {
        #region Fields

        // ReSharper disable once NotAccessedField.Local
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private readonly string pageName = "StepPanelPage";

        #endregion Fields

        #region Constructor

        /// <summary>
        /// The XAML hooks up the Loaded and SelectionChanged handlers below.
        /// </summary>
        public StepPanel() {
            InitializeComponent();
        }

        #endregion Constructor

        #region Event Processing

        private void StepItemList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // Ensure that no checkbox can become selected.
            StepItemList.SelectedIndex = -1;
            StepItemList.SelectedItem = null;
        }

        // ReSharper disable once InconsistentNaming
        private void SubStepPageItem_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Ensure that no checkbox can become selected.
            var theListView = (ListView)sender;
            // The item list only displays steps, so any selection is undone at once.
            theListView.SelectedIndex = -1;
            theListView.SelectedItem = null;
        }

        /// <summary>
        /// Builds the text styles for steps and sub-steps from the page config and stores them in
        /// StepPageItem's static properties, so every item uses them. When the config, an element
        /// or the Style child is missing, that style is left as it was. It then binds the step list
        /// and may rename side-panel pages.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void Page_Loaded(object sender, RoutedEventArgs e) {
            var xmlPageConfig = ((Window1)Application.Current.MainWindow).PageConfig(pageName);

            if(xmlPageConfig != null) {
                XElement stepTextBlock = xmlPageConfig.Element("StepTextBlock");
                if(stepTextBlock != null) {
                    XElement styleElement = stepTextBlock.Element("Style");
                    if(styleElement != null) {
                        var style = new Style();

                        XAttribute fontFamilyAttr = styleElement.Attribute("FontFamily");
                        // A missing attribute, or the one named value tested here, selects the
                        // bundled font instead. Steps and sub-steps use different font URIs for
                        // it.
                        if((fontFamilyAttr != null) && (fontFamilyAttr.Value != "SE Optimist")) {
                            var fontFamily = new System.Windows.Media.FontFamily(fontFamilyAttr.Value);
                            style.Setters.Add(new Setter(FontFamilyProperty, fontFamily));
                        } else {
                            var fontFamily = new System.Windows.Media.FontFamily("./#SEOptimReg");
                            style.Setters.Add(new Setter(FontFamilyProperty, fontFamily));
                        }

                        XAttribute fontSize = styleElement.Attribute("FontSize");
                        if(fontSize != null) {
                            // Int32.Parse needs a whole number. A value such as "12.5" throws
                            // FormatException and stops the rest of this handler.
                            int intSize = Int32.Parse(fontSize.Value);
                            style.Setters.Add(new Setter(FontSizeProperty, (double)intSize));
                        }

                        XAttribute fontColor = styleElement.Attribute("FontColor");
                        if(fontColor != null) {
                            // The expected form is "R,G,B", for example "255, 128, 0". byte.Parse
                            // accepts the spaces around each part but throws for values above 255.
                            // A count other than three only logs the problem, and the style then
                            // gets no Foreground setter.
                            string[] colors = fontColor.Value.Split(',');
                            if(colors.Count() != 3) {
                                GlobalLog.Log(this, GlobalLog.LogLevel.SEVERE, "Color ref should be R,B,C format, like 255, 255, 255", styleElement);
                            } else {
                                string r = colors[0];
                                string g = colors[1];
                                string b = colors[2];

                                var brush = new System.Windows.Media.SolidColorBrush {
                                    Color = System.Windows.Media.Color.FromRgb(byte.Parse(r), byte.Parse(g), byte.Parse(b))
                                };
                                style.Setters.Add(new Setter(ForegroundProperty, brush));
                            }
                        }

                        // The style is stored even if it has only the font family setter.
                        StepPageItem.StepTextStyle = style;
                    }
                }

                XElement subStepTextBlock = xmlPageConfig.Element("SubStepTextBlock");
                if(subStepTextBlock != null) {
                    XElement styleElement = subStepTextBlock.Element("Style");
                    if(styleElement != null) {
                        var style = new Style();

                        XAttribute fontFamilyAttr = styleElement.Attribute("FontFamily");
                        // Same rule as the step style, except for the bundled font's URI.
                        if((fontFamilyAttr != null) && (fontFamilyAttr.Value != "SE Optimist")) {
                            var fontFamily = new System.Windows.Media.FontFamily(fontFamilyAttr.Value);
                            style.Setters.Add(new Setter(FontFamilyProperty, fontFamily));
                        } else {
                            var fontFamily = new System.Windows.Media.FontFamily("./#SE_Fonts/SEOptimReg.otf");
                            style.Setters.Add(new Setter(FontFamilyProperty, fontFamily));
                        }

                        XAttribute fontSize = styleElement.Attribute("FontSize");
                        if(fontSize != null) {
                            int intSize = Int32.Parse(fontSize.Value);
                            style.Setters.Add(new Setter(FontSizeProperty, (double)intSize));
                        }

                        XAttribute fontColor = styleElement.Attribute("FontColor");
                        if(fontColor != null) {
                            string[] colors = fontColor.Value.Split(',');
                            if(colors.Count() != 3) {
                                GlobalLog.Log(this, GlobalLog.LogLevel.SEVERE, "Color ref should be R,B,C format, like 255, 255, 255", styleElement);
                            } else {
                                string r = colors[0];
                                string g = colors[1];
                                string b = colors[2];

                                var brush = new System.Windows.Media.SolidColorBrush {
                                    Color = System.Windows.Media.Color.FromRgb(byte.Parse(r), byte.Parse(g), byte.Parse(b))
                                };
                                style.Setters.Add(new Setter(ForegroundProperty, brush));
                                // Only the sub-step colour is also shared through the application
                                // properties under "StepPanelForegroundColor".
                                Application.Current.Properties["StepPanelForegroundColor"] = brush;
                            }
                        }

                        StepPageItem.SubStepTextStyle = style;
                    }
                }
            }

            // The list is bound whether or not the config was found.
            StepItemList.ItemsSource = GlobalFlowControl.StepList;

            //Update step list
            var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            // The null check comes first, so IsCurrentSetupType runs only when a setup type is
            // set. It is given a '|'-separated list of backup, restore, export and import types,
            // and for those setups the side-panel page names are updated.
            if((globalProp.GlobalSetupType != null) && globalProp.IsCurrentSetupType("Restore|RestoreDatabase|RestoreFiles|Backup|BackupDatabase|BackupFiles|ExportSubscriptions|ImportSubscriptions")) {
                GlobalFlowControl.UpdateSidePanelPageNames();
            }
        }

        #endregion Event Processing
    }
}
