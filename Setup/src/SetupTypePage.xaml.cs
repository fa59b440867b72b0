/*
 * Lets the user choose a setup type from a combo box filled from this page's XML config, with
 * optional second- and third-level combos nested under the chosen entry. The constructor loads the
 * config and the shared GlobalPropertyStore and fills the first combo. It then either locks the
 * page for an obsolete or unknown stored type, preselects an entry, or shows upgrade and
 * invalid-product text. Each selection handler writes its value into the store after subscribing a
 * one-shot GlobalPropChangedEvent handler, which fills the next combo level from the same config.
 * Before moving on, the page validates the choice, defaults the database folder and, when advanced
 * encryption is on, fetches or generates a system key and sets the flags that hide the key import
 * and export pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Installer.InstallTools.Utility;
using Microsoft.VisualBasic;
using ResourceStrings = InstResources.ResourceStrings;

namespace Installer
{
    public partial class SetupTypePage : Page, IPageInFrame
    {
        /// <summary>
        /// Key passed to the main window's PageConfig to get this page's config element;
        /// EnableNextButton uses it again to reload _xmlPageConfig.
        /// </summary>
        private readonly string _pageName = "SetupTypePage";
        /// <summary>
        /// Expected to hold a Combo element: its SetupTypeItem children are the first level, their
        /// children the second level, and the grandchildren the third.
        /// </summary>
        private XElement _xmlPageConfig;
        /// <summary>
        /// Shared store taken from Application.Current.Properties["GlobalProp"]; every handler
        /// reads it and several write to it.
        /// </summary>
        private GlobalPropertyStore _globalProp;

        /// <summary>
        /// One combo entry. Name is the value (SelectedValuePath) and may join several setup types
        /// with '|', e.g. "EngClient|Client". UIName is the text shown, and Description goes into
        /// SelectionDescription.
        /// </summary>
        class ComboListItem
        {
            public string Name { get; set; }
            public string UIName { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Config and store must be loaded before GetFirstLevelComboObject, which reads both. The
        /// obsolete and unknown checks need the combo items already filled.
        /// </summary>
        public SetupTypePage()
        {
            InitializeComponent();

            Window1 mw = (Window1)Application.Current.MainWindow;
            _xmlPageConfig = mw.PageConfig(_pageName);
            _globalProp = (GlobalPropertyStore)(Application.Current.Properties["GlobalProp"]);

            FirstLevelCombo.ItemsSource = GetFirstLevelComboObject();
            FirstLevelCombo.DisplayMemberPath = "UIName";
            FirstLevelCombo.SelectedValuePath = "Name";

            // Entered only when a setup type is already stored. IsUnknownSetupType scans
            // FirstLevelCombo.Items, so ItemsSource must be set first.
            if (!string.IsNullOrEmpty(_globalProp.GlobalSetupType) &&
                (IsObsoleteSetupType() || IsUnknownSetupType()))
            {
                // If a type is both obsolete and unknown, only the obsolete message is shown.
                if (IsObsoleteSetupType())
                {
                    DisplayObsoleteSetupTypeMessage();
                }
                else
                {
                    DisplayUnknownSetupTypeMessage();
                }
                // The page is locked, and the return skips the upgrade and invalid-product
                // handling below.
                FirstLevelCombo.IsEnabled = false;
                EnableNextButton(false);
                return;
            }
            else if (string.IsNullOrEmpty(_globalProp.GlobalSetupType))
            {
                FirstLevelCombo.SelectedIndex = 0;     // Must do this instead of using SetSelected = True in XAML.
                                                       // If you do it in XAML it will fire SelectionChanged before the event handler is hooked up
                ComboListItem check = (ComboListItem)FirstLevelCombo.SelectedItem;
                SelectionDescription.Text = check.Description;
                displayNoteForFolderShare(check.Name, _globalProp.GlobalBrandProductName);
            }
            else
            {
                // Selects the first entry whose '|' parts equal a stored part; the unknown check
                // above has already passed.
                SetComboList(_globalProp);
                ComboListItem check = (ComboListItem)FirstLevelCombo.SelectedItem;
                SelectionDescription.Text = check.Description;
                displayNoteForFolderShare(check.Name, _globalProp.GlobalBrandProductName);
            }
            // A fixed marker text in the brand product name turns on the restore and backup
            // description texts.
            if (_globalProp.GlobalBrandProductName.Contains("Side By Side"))
            {
                ComboListItem currentFirstLevelSelection = (ComboListItem)FirstLevelCombo.SelectedItem;
                UpdateSBSUITexts(_globalProp);
                SetSelectionDescription1Text(_globalProp, currentFirstLevelSelection.UIName);
            }
            // SetUpgradeMessage disables the combo. If no ignore list is set, the service pack
            // check is skipped entirely.
            if (IsUpgrade())
            {
                SetUpgradeMessage(_globalProp);
                if (_globalProp.GlobalIgnoreServicePackCheck == null)
                {
                    return;
                }

                if (_globalProp.GlobalSetupType != null) 
                { 
                    // Each '|' part not in the ignore list is checked against the required service
                    // pack. Example: previous "1", required "2" gives 1 < 2, so the invalid
                    // message is shown. With no previous value, any required value above 0 also
                    // fails. Convert.ToInt32 throws on non-numeric text. The message can be set
                    // once per failing part, with the same result each time.
                    foreach (string s in _globalProp.GlobalSetupType.Split(new char[] { '|' })) 
                    {
                        if (!_globalProp.GlobalIgnoreServicePackCheck.Contains(s) &&
                            !string.IsNullOrEmpty(_globalProp.GlobalValidUpgradeServicePack)) 
                        {
                            if (string.IsNullOrEmpty(_globalProp.GlobalPreviousIonServicePack)) 
                            {
                                if (Convert.ToInt32(_globalProp.GlobalValidUpgradeServicePack) > 0) 
                                {
                                    SetInvalidmessage(_globalProp);
                                }
                            }
                            else if (Convert.ToInt32(_globalProp.GlobalPreviousIonServicePack) < 
                                     Convert.ToInt32(_globalProp.GlobalValidUpgradeServicePack)) 
                            {
                                SetInvalidmessage(_globalProp);
                            }
                        }
                    }

                    return;
                }
            }
            else if (!string.IsNullOrEmpty(_globalProp.GlobalInvalidProductFound))
            {
                SetInvalidmessage(_globalProp);
            }
        }

        /// <summary>
        /// Searches the '|' list of invalid types in order and uses the first one that is part of
        /// the current setup type. It hides the combo and its label, then shows either the
        /// dedicated DbServer texts or generic texts formatted with the brand name and that type.
        /// Only one message is shown even if several types match. When none match, the labels are
        /// left as they are, though the constructor still disables the page.
        /// </summary>
        private void DisplayObsoleteSetupTypeMessage()
        {
            if (string.IsNullOrEmpty(_globalProp.GlobalInvalidSetupTypes))
            {
                    return;
            }
            foreach (string setupType in _globalProp.GlobalInvalidSetupTypes.Split(new char[] { '|' }))
            {
                if (!SetupTypesUtility.IsSetupTypeInGlobalSetupType(setupType))
                    continue;
                TextBlock2.Visibility = Visibility.Collapsed;
                FirstLevelCombo.Visibility = Visibility.Collapsed;
                if (setupType.Equals("DbServer"))
                {
                    TextBlock1.Text = InstallerUtil.LocalizationString.GetGeneralString("DatabaseServerTitle");
                    SelectionDescription.Text =
                        InstallerUtil.LocalizationString.GetGeneralString("DatabaseServerSetupTypeObsolete");
                    return;
                }
                TextBlock1.Text = string.Format(InstallerUtil.LocalizationString.GetGeneralString("InvalidSetupTypeTitle"), _globalProp.GlobalBrandProductName);
                SelectionDescription.Text = string.Format(InstallerUtil.LocalizationString.GetGeneralString("InvalidSetupType"), setupType);
                return;
            }
               
        }

        /// <summary>
        /// Repeats the IsUnknownSetupType scan and returns without changes on any match. Matching
        /// is by substring, so a stored "Client" matches the item "EngClient|Client". An empty
        /// part, from "||" or a trailing '|', matches every item.
        /// </summary>
        private void DisplayUnknownSetupTypeMessage()
        {
            foreach (ComboListItem comboListItem in FirstLevelCombo.Items)
            {
                foreach (string setupType in _globalProp.GlobalSetupType.Split(new char[] {'|'}))
                {
                    if (comboListItem.Name.Contains(setupType))
                    {
                        return;
                    }
                }
            }
            //not in the list of setup types then we have an issue with upgrade
            TextBlock2.Visibility = Visibility.Collapsed;
            FirstLevelCombo.Visibility = Visibility.Collapsed;
            TextBlock1.Text = string.Format(InstallerUtil.LocalizationString.GetGeneralString("UnknownSetupTypeTitle"), _globalProp.GlobalBrandProductName);
            SelectionDescription.Text = string.Format(InstallerUtil.LocalizationString.GetGeneralString("UnknownSetupType"));
        }
        /// <summary>
        /// Returns false for an empty list; otherwise the whole '|' list string is passed to
        /// SetupTypesUtility.
        /// </summary>
        private bool IsObsoleteSetupType()
        {
            if (string.IsNullOrEmpty(_globalProp.GlobalInvalidSetupTypes))
                return false;
            return SetupTypesUtility.IsSetupTypeInGlobalSetupType(_globalProp.GlobalInvalidSetupTypes);
         }

        /// <summary>
        /// Returns true, and logs a warning, unless some item Name contains some '|' part of the
        /// stored type. GlobalSetupType must not be null, because Split is called on it.
        /// </summary>
        private bool IsUnknownSetupType()
        {
            bool returnValue = true;
            foreach (ComboListItem comboListItem in FirstLevelCombo.Items)
            {
                foreach (string setupType in _globalProp.GlobalSetupType.Split(new char[] {'|'}))
                {
                    if (comboListItem.Name.Contains(setupType))
                    {
                        returnValue = false;
                        return returnValue;
                    }
                }
            }
            GlobalLog.Log(this, GlobalLog.LogLevel.Warning, string.Format("Found unhandled setup type {0}, cannot proceed with upgrade", _globalProp.GlobalSetupType));
            return returnValue;
        }

        /// <summary>
        /// Exact matching, unlike the substring test in IsUnknownSetupType. Both the item Name and
        /// the stored type are split on '|'. Example: stored "Client" and item "EngClient|Client"
        /// split into "EngClient" and "Client", so the item is selected. The outer loop runs over
        /// items, so combo order decides between several matches. With no match, the selection is
        /// unchanged.
        /// </summary>
        private void SetComboList(GlobalPropertyStore globalProp)
        {
            foreach (ComboListItem comboListItem in FirstLevelCombo.Items)
            {
                foreach (string setupType in globalProp.GlobalSetupType.Split(new char[] { '|' }))
                {
                    foreach (string item in comboListItem.Name.Split(new char[] { '|' }))
                    {
                        if (setupType == item)
                        {
                            FirstLevelCombo.SelectedItem = comboListItem;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A detected invalid product returns false at once, with no tooltip and no folder
        /// defaulting. An obsolete type also fails. A null type outside an upgrade fails and shows
        /// a tooltip on the combo. The database folder is defaulted even when the result is false.
        /// </summary>
        public bool VerifyInputValue()
        {
            bool returnVal = true;

            if (!string.IsNullOrEmpty(_globalProp.GlobalInvalidProductFound))
            {
                return false;
            }
            if(!string.IsNullOrEmpty(_globalProp.GlobalSetupType))
            {
                if (IsObsoleteSetupType())
                {
                    returnVal = false;
                }
             }
             

            if (_globalProp.GlobalSetupType == null && !IsUpgrade())   // Specifically null means user has never selected a value
                                                                       // An empty string will pass the validation rule
            {
                returnVal = false;
                ToolTipFunctions.ShowToolTipsOnDemand(FirstLevelCombo, LocalizationString.GetGeneralString("PleaseSelectSetupType"), 3, "Right");
            }

            // Autodefault database folder to programfile folder if database folder is not provided.
            if (string.IsNullOrWhiteSpace(_globalProp.GlobalDatabaseFolder))
            {
                // A blank program folder leaves the database folder blank.
                if (!string.IsNullOrWhiteSpace(_globalProp.GlobalProgramFileFolder))
                {
                    _globalProp.GlobalDatabaseFolder = _globalProp.GlobalProgramFileFolder;
                }
            }

            return returnVal;
        }


        /// <summary>
        /// Reads each SetupTypeItem's Name, UIName and Description; a missing attribute makes
        /// .Value throw a NullReferenceException. Each Name is also recorded in
        /// GlobalSetupTypesStrings with its UIName. Existing keys are skipped, so building the page
        /// again keeps the first UIName. The returned list has the same items in config order.
        /// </summary>
        private List<ComboListItem> GetFirstLevelComboObject()
        {
            List<ComboListItem> firstLevelComboItems = new List<ComboListItem>();
            List<ComboListItem> returnedList = _xmlPageConfig.Element("Combo").Elements("SetupTypeItem").
            Select(x =>
            new ComboListItem
            {
                Name = x.Attribute("Name").Value,
                UIName = x.Attribute("UIName").Value,
                Description = x.Attribute("Description").Value
            }).ToList();
            foreach (ComboListItem setupType in returnedList)
            {
                firstLevelComboItems.Add(setupType);
                if (!_globalProp.GlobalSetupTypesStrings.ContainsKey(setupType.Name))
                {
                    _globalProp.GlobalSetupTypesStrings.Add(setupType.Name, setupType.UIName);
                }
            }
            return firstLevelComboItems;
        }

        //Specific to 2-level combobox
        private List<ComboListItem> GetSecondLevelComboObject(string firstLevelSelection)
        {
            XElement config = _xmlPageConfig.Element("Combo");
            List<ComboListItem> SecondLevelComboItems = new List<ComboListItem>();
            foreach (XElement setupType in config.Elements())
            {
                if (setupType.Attribute("Name").Value == firstLevelSelection)
                {
                    foreach (XElement level in setupType.Elements())
                    {
                        string name = level.Attribute("Name").Value;
                        string uiName = level.Attribute("UIName").Value;
                        string description = level.Attribute("Description").Value;
                        ComboListItem cbItem = new ComboListItem() { Name = name, UIName = uiName, Description = description };
                        SecondLevelComboItems.Add(cbItem);
                    }
                }
            }
            return SecondLevelComboItems;
        }

        //Specific to 3-level combobox
        private List<ComboListItem> GetThirdLevelComboObject(string firstLevelSelection, string secondLevelSelection)
        {
            XElement config = _xmlPageConfig.Element("Combo");
            List<ComboListItem> ThirdLevelCombItems = new List<ComboListItem>();
            foreach (XElement setupType in config.Elements())
            {
                if (setupType.Attribute("Name").Value == firstLevelSelection)
                {
                    foreach (XElement level in setupType.Elements())
                    {
                        if (level.Attribute("Name").Value == secondLevelSelection)
                        {
                            foreach (XElement thirdLevel in level.Elements())
                            {
                                string thirdLevelName = thirdLevel.Attribute("Name").Value;
                                string thirdLevelUIName = thirdLevel.Attribute("UIName").Value;
                                string thirdLevelDescription = level.Attribute("Description").Value;
                                ComboListItem cbItem = new ComboListItem() { Name = thirdLevelName, UIName = thirdLevelUIName, Description = thirdLevelDescription };
                                ThirdLevelCombItems.Add(cbItem);
                            }
                        }
                    }
                }
            }
            return ThirdLevelCombItems;
        }

        /// <summary>
        /// Does nothing during an upgrade. Otherwise it subscribes the one-shot handler before
        /// writing GlobalSetupType, so the handler can fill the second combo when the store raises
        /// its change event for that property. SelectedValue must be non-null here.
        /// </summary>
        private void FirstLevelCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!IsUpgrade())
            {
                string firstLevelSelection = FirstLevelCombo.SelectedValue.ToString();

                ComboListItem check = (ComboListItem)FirstLevelCombo.SelectedItem;
                SelectionDescription.Text = check.Description;

                _globalProp.GlobalPropChangedEvent += globalProp_GlobalPropChangedEvent;     //Very important to remember to disconnect this
                _globalProp.GlobalSetupType = firstLevelSelection;

                if(_globalProp.GlobalBrandProductName.Contains("Side By Side"))
                {
                    UpdateSBSUITexts(_globalProp);
                    SetSelectionDescription1Text(_globalProp, check.UIName);
                }

                displayNoteForFolderShare(check.Name, _globalProp.GlobalBrandProductName);
            }
        }

        /// <summary>
        /// Only "Secondary" and the exact value "EngClient|Client" show the note. The note text is
        /// chosen by an exact match on one of two brand product names. For any other brand the text
        /// keeps its previous value but is still made visible. Hidden keeps the note's layout
        /// space, unlike Collapsed.
        /// </summary>
        private void displayNoteForFolderShare(string selectedItemName, string productName)
        {
            if (selectedItemName == "Secondary" || selectedItemName == "EngClient|Client")
            {
                if (productName.Equals("Power Monitoring Expert"))
                {
                    FolderShareInformation.Text = selectedItemName == "Secondary" ? ResourceStrings.DisplayNoteForSecondaryServerFolderSharePME: ResourceStrings.DisplayNoteForEngineeringClientFolderSharePME;
                }
                else if (productName.Equals("WinPM.Net"))
                {
                    FolderShareInformation.Text = selectedItemName == "Secondary" ? ResourceStrings.DisplayNoteForSecondaryServerFolderShareWinPM : ResourceStrings.DisplayNoteForEngineeringClientFolderShareWinPM;
                } 
                FolderShareInformation.Visibility = Visibility.Visible;
            }
            else
            {
                FolderShareInformation.Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// Unsubscribes itself first, so each subscription handles exactly one event. A
        /// globalSetupType change fills the second combo, and a globalServerType change fills the
        /// third combo using the stored GlobalSetupType. Any other property name uses up the
        /// subscription without doing anything.
        /// </summary>
        private void globalProp_GlobalPropChangedEvent(object sender, XElementArgs args)
        {
            _globalProp.GlobalPropChangedEvent -= globalProp_GlobalPropChangedEvent;
            if (args.xElement.Attribute("PropertyName").Value == "globalSetupType")
            {
                string selectedSetupType = args.xElement.Attribute("PropertyValue").Value;
                List<ComboListItem> scdSelectionItems = GetSecondLevelComboObject(selectedSetupType);
                if (scdSelectionItems == null || scdSelectionItems.Count == 0)
                {
                    // An empty next level hides the combo and clears its selection; its previous
                    // ItemsSource is left in place.
                    SecondLevelCombo.Visibility = Visibility.Collapsed;
                    SecondLevelCombo.SelectedItem = null;
                }
                else
                {
                    // Replacing ItemsSource resets the combo's items to the new list.
                    SecondLevelCombo.ItemsSource = scdSelectionItems;
                    SecondLevelCombo.DisplayMemberPath = "UIName";
                    SecondLevelCombo.SelectedValuePath = "Name";
                    SecondLevelCombo.Visibility = Visibility.Visible;
                }
            }
            else if (args.xElement.Attribute("PropertyName").Value == "globalServerType")
            {
                string secondLevelSelection = args.xElement.Attribute("PropertyValue").Value;
                string firstLevelSelection = _globalProp.GlobalSetupType;
                List<ComboListItem> thdSelectionItems = GetThirdLevelComboObject(firstLevelSelection, secondLevelSelection);
                if (thdSelectionItems == null || thdSelectionItems.Count == 0)
                {
                    ThirdLevelCombo.Visibility = Visibility.Collapsed;
                    ThirdLevelCombo.SelectedItem = null;
                }
                else
                {
                    ThirdLevelCombo.ItemsSource = thdSelectionItems;
                    ThirdLevelCombo.DisplayMemberPath = "UIName";
                    ThirdLevelCombo.SelectedValuePath = "Name";
                    ThirdLevelCombo.Visibility = Visibility.Visible;
                }
            }

        }

        /// <summary>
        /// A null selection, such as after the handler above clears it, stores an empty
        /// GlobalServerType. The subscription lets the one-shot handler rebuild or hide the third
        /// combo.
        /// </summary>
        private void SecondLevelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboListItem check = (ComboListItem)SecondLevelCombo.SelectedItem;
            if (check != null)
            {
                SelectionDescription.Text = check.Description;
            }

            string secondLevelSelection;
            if(SecondLevelCombo.SelectedValue == null)
            {
                secondLevelSelection = String.Empty;
            }
            else
            {
                secondLevelSelection = SecondLevelCombo.SelectedValue.ToString();
            }


            _globalProp.GlobalPropChangedEvent += globalProp_GlobalPropChangedEvent;
            _globalProp.GlobalServerType = secondLevelSelection;
        }

        /// <summary>
        /// Stores GlobalSqlType. No combo is filled from this, so the subscribed handler only
        /// unsubscribes itself unless the event names one of the two handled properties.
        /// </summary>
        private void ThirdLevelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string thirdLevelSelection;
            if (ThirdLevelCombo.SelectedValue == null)
            {
                thirdLevelSelection = String.Empty;
            }
            else
            {
                thirdLevelSelection = ThirdLevelCombo.SelectedValue.ToString();
            }

            ComboListItem check = (ComboListItem)ThirdLevelCombo.SelectedItem;
            if (check != null)
            {
                SelectionDescription.Text = check.Description;
            }

            _globalProp.GlobalPropChangedEvent += globalProp_GlobalPropChangedEvent;
            _globalProp.GlobalSqlType = thirdLevelSelection;
        }


        /// <summary>
        /// The detected version is the last '\' segment of the upgrade registry key; for example
        /// "A\B\9.0" gives "9.0". The service pack is added only when it is non-empty and not "0".
        /// Exceptions are logged rather than thrown, so the page still loads; steps done before a
        /// failure, such as disabling the combo, stay in effect.
        /// </summary>
        private void SetUpgradeMessage(GlobalPropertyStore globalProp)
        {

            try
            {
                FirstLevelCombo.IsEnabled = false;
                string[] upgradeRegKey = globalProp.GlobalUpgradeFromRegKey.Split(new char[] { '\\' });
                string detectedVersion =
                    upgradeRegKey[upgradeRegKey.Count() - 1];
                string detectedServicepack = string.Empty;
                if (!string.IsNullOrEmpty(globalProp.GlobalPreviousIonServicePack))
                {
                    if (globalProp.GlobalPreviousIonServicePack != "0")
                    {
                        detectedServicepack = ResourceStrings.ServicePack + " " + globalProp.GlobalPreviousIonServicePack;
                    }
                }

                SelectionDescription.Text = ResourceStrings.UpgradeText1
                    + globalProp.GlobalBrandCompanyName + " " + globalProp.GlobalBrandProductName + ResourceStrings.WasDetected
                    + "\n\n" + ResourceStrings.DetectedVer + detectedVersion + " " + detectedServicepack
                    + "\n" + ResourceStrings.ToProceed;


                SelectionDescription1.Text = ResourceStrings.NoteUpgradeTime
                    + "\n\n" + ResourceStrings.BackupSystem;
                // Hidden keeps the panel's space in the layout.
                SelectionDescription1.Visibility = globalProp.GlobalBrandProductName.StartsWith("ETL", StringComparison.InvariantCultureIgnoreCase)
                    ? Visibility.Hidden : Visibility.Visible;   // Special case for ETLTool 'Upgrade' (actually a different product type altogether)

            }
            catch (Exception e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, e.Message);
            }
        }

        /// <summary>
        /// Takes the version from the invalid-product path if one is set, otherwise from the
        /// upgrade registry key, using its last '\' segment. Any exception is logged and the
        /// remaining steps are skipped, including disabling Next.
        /// </summary>
        private void SetInvalidmessage(GlobalPropertyStore globalProp)
        {
            try
            {
                FirstLevelCombo.IsEnabled = false;
                string[] upgradeRegKey;
                if (string.IsNullOrEmpty(globalProp.GlobalInvalidProductFound))
                {
                    upgradeRegKey = globalProp.GlobalUpgradeFromRegKey.Split(new char[] { '\\' });
                }
                else
                {
                    upgradeRegKey = globalProp.GlobalInvalidProductFound.Split(new char[] { '\\' });
                }


                string detectedVersion = upgradeRegKey[upgradeRegKey.Count() - 1];
                
                string detectedServicepack = string.Empty;
                
                if (!string.IsNullOrEmpty(globalProp.GlobalPreviousIonServicePack))
                {
                    if (globalProp.GlobalPreviousIonServicePack != "0")
                    {
                        detectedServicepack = ResourceStrings.ServicePack + " " + globalProp.GlobalPreviousIonServicePack;
                    }
                }

                string upgradeMessage = string.Empty;
                // Both lists are ';'-separated and paired by index. The service-pack list needs at
                // least as many entries as the version list, or indexing throws into the catch
                // below.
                string[] validUpgradeVersions = globalProp.GlobalValidUpgradeVersions.Split(new char[] { ';' });
                string[] validUpgradeServicePacks = globalProp.GlobalValidUpgradeServicePacks.Split(new char[] { ';' });
                int index = 0;


                // Builds text such as "9.0 - <ServicePack> 2; 8.2" from versions "X\9.0;X\8.2" and
                // packs "2;0". Packs that are zero or fail to parse are left out. The separator is
                // skipped for any entry equal to the last one.
                foreach (string upgradeVersion in validUpgradeVersions)
                {
                    string[] versionArray = upgradeVersion.Split(new char[] { '\\' });
                    upgradeMessage = upgradeMessage + versionArray[versionArray.Count() - 1];
                    int SP;
                    Int32.TryParse(validUpgradeServicePacks[index], out SP);
                    if (SP > 0)
                    {
                        upgradeMessage = upgradeMessage + " - " + ResourceStrings.ServicePack + " " + validUpgradeServicePacks[index];
                    }
                    if (upgradeVersion != validUpgradeVersions.Last())
                    {
                        upgradeMessage = upgradeMessage + "; ";
                    }

                    index++;
                }

                SelectionDescription.Text = ResourceStrings.UpgradeCannotContinue + "\n" +
                    ResourceStrings.InstallerCannotUpgradeThisVersion + "\n\n" +
                    ResourceStrings.DetectedVer + detectedVersion + " " + detectedServicepack + "\n";

                // A specific detected version text gets an extra line pointing to the other
                // upgrade route.
                if (detectedVersion.Contains("7.2.2"))
                {
                    SelectionDescription.Text = ResourceStrings.UpgradeCannotContinue + "\n" +
                                                ResourceStrings.InstallerCannotUpgradeThisVersion + "\n"+ ResourceStrings.UpgradeUsingCMTool +"\n\n" +
                                                ResourceStrings.DetectedVer + detectedVersion + " " + detectedServicepack + "\n";

                }

                // Next is disabled directly through the main window's button frame, and the second
                // description is hidden.
                ButtonPanel buttonPanel = ((ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content);
                buttonPanel.NextButton.IsEnabled = false;
                SelectionDescription1.Visibility = Visibility.Hidden;
            }
            catch (Exception e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, e.Message);
            }
        }

        /// <summary>
        /// Only for restore types: the selected item's Description is used as a format string, with
        /// the previous version as argument {0}.
        /// </summary>
        private void UpdateSBSUITexts(GlobalPropertyStore globalProp)
        {
            if (globalProp.IsCurrentSetupType("Restore|RestoreDatabase|RestoreFiles"))
            {
                SelectionDescription.Text = string.Format(((ComboListItem)FirstLevelCombo.SelectedItem).Description, globalProp.GlobalPreviousIonVersion);
            }
        }

        /// <summary>
        /// Applies to restore, backup and subscription export/import types; it refreshes the side
        /// panel page names and shows the second description. Export/import uses its own text.
        /// Otherwise a detected type of "primary", in any case, uses the standalone message and
        /// other types use the distributed message. A positive service pack adds
        /// "&lt;ServicePack&gt; n " as the third argument; for example "Secondary" with SP "2"
        /// gives the distributed text with that suffix. int.Parse throws on non-numeric text, and
        /// nothing here catches it.
        /// </summary>
        private void SetSelectionDescription1Text(GlobalPropertyStore globalProp, string setupTypeDisplayString)
        {
            if (globalProp.IsCurrentSetupType("Restore|RestoreDatabase|RestoreFiles|Backup|BackupDatabase|BackupFiles|ExportSubscriptions|ImportSubscriptions"))
            {
                GlobalFlowControl.UpdateSidePanelPageNames();

                SelectionDescription1.Visibility = Visibility.Visible;
                if(globalProp.IsCurrentSetupType("ExportSubscriptions|ImportSubscriptions"))
                {
                    SelectionDescription1.Text = string.Format(ResourceStrings.ResourceManager.GetString("ExportSubscriptionsDescription1", CultureInfo.CurrentUICulture), setupTypeDisplayString);
                }
                else if (!String.IsNullOrWhiteSpace(globalProp.GlobalDetectedSetupType))
                {
                    //Check previous version servicepack value
                    int detectedServicePackValue = (!string.IsNullOrWhiteSpace(globalProp.GlobalPreviousIonServicePack)
                        ? int.Parse(globalProp.GlobalPreviousIonServicePack) : 0);

                    string descriptionText;
                    if (!String.Equals(globalProp.GlobalDetectedSetupType.ToLowerInvariant(), "primary"))
                    {
                        descriptionText = detectedServicePackValue > 0
                            ? string.Format(ResourceStrings.ResourceManager.GetString("Setuptypedetecteddistributedmsg", CultureInfo.CurrentUICulture), globalProp.GlobalDetectedSetupType, globalProp.GlobalPreviousIonVersion,
                                (ResourceStrings.ResourceManager.GetString("ServicePack") + " " + globalProp.GlobalPreviousIonServicePack + " "))
                            : string.Format(ResourceStrings.ResourceManager.GetString("Setuptypedetecteddistributedmsg", CultureInfo.CurrentUICulture), globalProp.GlobalDetectedSetupType, globalProp.GlobalPreviousIonVersion, string.Empty);
                    }
                    else
                    {
                        descriptionText = detectedServicePackValue > 0
                            ? string.Format(ResourceStrings.ResourceManager.GetString("Setuptypedetectedstandalonemsg", CultureInfo.CurrentUICulture),
                                globalProp.GlobalDetectedSetupType, globalProp.GlobalPreviousIonVersion,
                                (ResourceStrings.ResourceManager.GetString("ServicePack") + " " + globalProp.GlobalPreviousIonServicePack + " "))
                            : string.Format(ResourceStrings.ResourceManager.GetString("Setuptypedetectedstandalonemsg", CultureInfo.CurrentUICulture), globalProp.GlobalDetectedSetupType, globalProp.GlobalPreviousIonVersion, string.Empty);
                    }

                    SelectionDescription1.Text = descriptionText;
                }
                else
                {
                    // Reached when no type was detected; the blank detected value is still passed
                    // as the format argument.
                    SelectionDescription1.Text = string.Format(ResourceStrings.ResourceManager.GetString("Setuptypenotdetectedmsg", CultureInfo.CurrentUICulture), globalProp.GlobalDetectedSetupType);
                }
            }
        }

        public bool CanExecuteBackPage()
        {
            return true;
        }

        /// <summary>
        /// Encryption steps run only when validation passed and advanced encryption is on. Only
        /// setup types that generate keys get a new GlobalAdvancedEncryptionKey, but the
        /// import-page flag is set for every type.
        /// </summary>
        public bool CanExecuteNextPage()
        {
            bool result = VerifyInputValue();

            if (result && _globalProp.GlobalUseAdvancedEncryption)
            {
                if (CommonFuncs.SetupTypeGeneratesKey(_globalProp.GlobalSetupType))
                {
                    _globalProp.GlobalAdvancedEncryptionKey = GetEncryptionKey();
                }

                _globalProp.GlobalHideImportKeyPage = HideImportKeyPage();
            }

            return result;
        }

        public bool CanCancel()
        {
            return true;
        }

        /// <summary>
        /// FindResource throws when the key is missing; the empty catch turns that, and any other
        /// error, into a null result.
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
        /// An upgrade uses the full upgrade registry key. Otherwise the key is built from the brand
        /// root plus the display version. An existing key is reused and the export page hidden; a
        /// newly generated key leaves the export page shown.
        /// </summary>
        private string GetEncryptionKey()
        {
            string regKey = string.Empty;

            if (IsUpgrade())
            {
                regKey = _globalProp.GlobalUpgradeFromRegKey;
            }
            else
            {
                regKey = _globalProp.GlobalBrandRegistryRoot + "\\" + _globalProp.GlobalDisplayVersion;
            }

            string key;

            //This installer should be able to generate key in any setup type.
                if (CommonFuncs.SystemKeyAlreadyExists(regKey))
                {
                    key = CommonFuncs.RetrieveSystemKey(regKey);
                    _globalProp.GlobalHideExportKeyPage = true;
                }
                else
                {
                    key = CommonFuncs.GenerateSystemKey();
                    _globalProp.GlobalHideExportKeyPage = false;
                }

            return key;
        }

        /// <summary>
        /// Case-insensitive comparison of GlobalAction with "upgrade"; GlobalAction must not be
        /// null.
        /// </summary>
        private bool IsUpgrade()
        {
            return string.Equals(_globalProp.GlobalAction.ToLowerInvariant(), "Upgrade".ToLowerInvariant());
        }

        /// <summary>
        /// Also reloads _xmlPageConfig from the main window before enabling or disabling Next.
        /// </summary>
        private void EnableNextButton(bool enable)
        {
            Window1 mw = (Window1)Application.Current.MainWindow;
            _xmlPageConfig = mw.PageConfig(_pageName);

            ButtonPanel buttonPanel = (ButtonPanel)mw.ButtonFrame.Content;
            buttonPanel.NextButton.IsEnabled = enable;
        }

        /// <summary>
        /// Unlike GetEncryptionKey, the upgrade path rebuilds the key from the brand root plus only
        /// the last segment of the upgrade key: "X\Y\9.0" gives root + "\9.0". Key-generating setup
        /// types hide the page when a key exists or during an upgrade; other types hide it only
        /// when a key exists.
        /// </summary>
        private bool HideImportKeyPage()
        {
            bool hide = false;

            string regKey;

            // Exact, case-sensitive match, unlike IsUpgrade, so only the text "Upgrade" takes the
            // old-version branch.
            if (_globalProp.GlobalAction == "Upgrade")
            {
                string[] regSplit = _globalProp.GlobalUpgradeFromRegKey.Split(new char[] { '\\' });
                string oldDisplayVersion = regSplit[regSplit.Count() - 1];
                regKey = _globalProp.GlobalBrandRegistryRoot + "\\" + oldDisplayVersion;
            }
            else
            {
                regKey = _globalProp.GlobalBrandRegistryRoot + "\\" + _globalProp.GlobalDisplayVersion;
            }


            if(CommonFuncs.SetupTypeGeneratesKey(_globalProp.GlobalSetupType))
            {
                hide = (CommonFuncs.SystemKeyAlreadyExists(regKey) || IsUpgrade());
            }
            else
            {
                hide = (CommonFuncs.SystemKeyAlreadyExists(regKey));
            }

            return hide;
        }
    }
}
