/*
 * Lets the user pick the installer's UI language from the list in the page's Languages
 * configuration element. On load it publishes the supported languages to the shared
 * GlobalPropertyStore, preselects the earlier installation's language on an upgrade, and picks the
 * initial item by explicit argument, by installed UI culture, by neutral-culture match, or else
 * English. The selection handler writes the chosen tag into the store. Pressing Next validates
 * that tag, switches the thread's UI culture, may ask to confirm a change from the previous
 * language, computes a language ID, and then reloads and re-localizes the setup configuration for
 * the whole window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Installer.InstallTools.Utility;
using InstResources;
using Microsoft.Win32;

namespace Installer
{
    using System.Xml.Linq;

    /// <summary>
    /// Interaction logic for LanguageSelectPage.xaml
    /// </summary>
    public partial class LanguageSelectPage : Page, IPageInFrame
    {
        /// <summary>
        /// Key used to look up this page's configuration element, and the caption of its error
        /// boxes.
        /// </summary>
        private const string PageName = "LanguageSelectPage";
        private XElement _xmlPageConfig;
        private GlobalPropertyStore _globalProp;
        private bool _enableBackButton;
        /// <summary>
        /// Language of the earlier installation. It stays "en" when the registry holds none, so an
        /// upgrade compares the chosen language against English by default.
        /// </summary>
        private string _prevLang = "en";

        #region Page Members

        public LanguageSelectPage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The page configuration and the global store are set first, because
            // SetBackButtonEnabled and LoadPage both read them.
            Window1 mainFrame = (Window1)System.Windows.Application.Current.MainWindow;
            _xmlPageConfig = mainFrame.PageConfig(PageName);
            _globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            SetBackButtonEnabled(mainFrame);
            LoadPage();
        }

        /// <summary>
        /// Compares the store's action with Upgrade, ignoring case. GlobalAction must be non-null.
        /// </summary>
        private bool IsUpgrade()
        {
            return string.Equals(
                _globalProp.GlobalAction.ToLowerInvariant(),
                "Upgrade".ToLowerInvariant());
        }

        /// <summary>
        /// For a neutral culture such as fr, the result combines both names, for example "français
        /// (French)", with legacy markers removed. A specific culture shows only its native name.
        /// </summary>
        private string GetLanguageDisplayName(string supporedLanguageName)
        {
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo(supporedLanguageName);
            if (!cultureInfo.IsNeutralCulture)
            {
                // Is a specific language and can thus have native and english names
                return cultureInfo.NativeName;
            }

            string englishName = GetDisplayEnglishLanguageName(cultureInfo);
            string nativeName = GetDisplayNativeLanguageName(cultureInfo);

            return string.Format("{0} ({1})", nativeName, englishName);
        }

        private static string GetDisplayEnglishLanguageName(CultureInfo cultureInfo)
        {
            // .Net framework takes away start of descripion
            string englishName = cultureInfo.EnglishName;
            const string Legacy = "Legacy";

            // Search in text
            int s = englishName.IndexOf(Legacy, StringComparison.InvariantCultureIgnoreCase);

            // If existent index is greater or equal to 0
            if (s >= 0)
            {
                // Only the first occurrence is cut, matched ignoring case, and the rest is
                // trimmed. For example, "Chinese (Simplified) Legacy" becomes "Chinese
                // (Simplified)".
                englishName = englishName.Remove(s, Legacy.Length).Trim();
            }

            return englishName;
        }

        private static string GetDisplayNativeLanguageName(CultureInfo cultureInfo)
        {
            if (!string.IsNullOrEmpty(cultureInfo.NativeName))
            {
                return RemoveLegacyEnding(cultureInfo.NativeName);
            }

            // Regional languages do not have native names an have no culture info
            return string.Empty;
        }

        /// <summary>
        /// Tries the first ending and, only if that was absent, the second, so at most one ending
        /// is cut.
        /// </summary>
        private static string RemoveLegacyEnding(string nativeName)
        {
            if (!RemoveLegacyEnding(ref nativeName, "旧版"))
            {
                RemoveLegacyEnding(ref nativeName, " 舊版");
            }

            return nativeName;
        }

        /// <summary>
        /// The match ignores trailing whitespace, but the cut starts at the last occurrence of the
        /// ending in the untrimmed name, so any text after it is dropped too.
        /// </summary>
        private static bool RemoveLegacyEnding(ref string nativeName, string ending)
        {
            if (nativeName.Trim().EndsWith(ending, StringComparison.Ordinal))
            {
                nativeName = nativeName.Remove(nativeName.LastIndexOf(ending));
                return true;
            }

            return false;
        }

        /// <summary>
        /// GetSupportedLanguages must run first because it publishes GlobalSupportedLanguages. The
        /// upgrade preselection must run before the matching loop because it may set
        /// GlobalApplicationLanguage. GetSupportedLanguages reports a missing Languages element
        /// itself; a missing attribute shows up as the NullReferenceException caught below.
        /// </summary>
        private void LoadPage()
        {
            try
            {
                List<string> supportedLanguages = GetSupportedLanguages();
                // Without a Languages element the malformed-setup message has been shown already.
                if (supportedLanguages == null)
                {
                    return;
                }
                // SelectPreviousLanguage fills the store's language only when it is blank, so a
                // language given as an argument is kept.
                if (IsUpgrade())
                {
                    SelectPreviousLanguage(supportedLanguages);
                }

                foreach (string lang in supportedLanguages)
                {
                    // The tag keeps the culture name for the matching below and for the selection
                    // handler. The content is display text only.
                    var item = new ComboBoxItem { Tag = lang, Content = GetLanguageDisplayName(lang) };
                    LanguageSelect.Items.Add(item);
                }

                var selectedItem = (ComboBoxItem)null;
                var englishComboBoxItem = (ComboBoxItem)null;
                var neutralComboBoxItem = (ComboBoxItem)null;
                // Worked case: there is no argument, the items are de, en and fr, and the
                // installed UI and current cultures are de-DE. No tag's name equals de-DE, but de
                // is neutral with the same three-letter name. So de becomes the fallback and is
                // selected.
                foreach (ComboBoxItem item in LanguageSelect.Items)
                {
                    string currLang = item.Tag.ToString();

                    // If current lang is english, save a pointer to it.
                    if (string.Equals(currLang.ToLowerInvariant(), "en"))
                    {
                        englishComboBoxItem = item;
                    }

                    // 1: Check if there was language argument given
                    if (!string.IsNullOrEmpty(_globalProp.GlobalApplicationLanguage))
                    {
                        // An explicit language must equal a tag exactly, including case. If none
                        // does, the loop finishes and English, when listed, is chosen, because
                        // this branch never records a neutral item.
                        if (_globalProp.GlobalApplicationLanguage == currLang)
                        {
                            selectedItem = item;
                            break;
                        }
                    }
                    else
                    {
                        // 2: check for culture equivalency
                        if (CultureInfo.InstalledUICulture.Name
                            == CultureInfo.GetCultureInfo(currLang).Name)
                        {
                            // Canonical culture names are compared, so a tag written as EN-us
                            // still matches an installed culture of en-US.
                            selectedItem = item;
                            break;
                        }

                        // 3: check for assemblies that only spesify neutral cultures (Cool code)
                        if (CultureInfo.GetCultureInfo(currLang).IsNeutralCulture)
                        {
                            if (string.Equals(
                                CultureInfo.GetCultureInfo(currLang).ThreeLetterISOLanguageName
                                    .ToLowerInvariant(),
                                CultureInfo.CurrentCulture.ThreeLetterISOLanguageName
                                    .ToLowerInvariant()))
                            {
                                // An exact match later in the list still wins over it.
                                neutralComboBoxItem = neutralComboBoxItem ?? item;
                            }
                        }
                    }

                    // 4: reached when no language was chosen.
                    selectedItem = neutralComboBoxItem ?? englishComboBoxItem;
                }

                // The step-4 fallback is recomputed on every pass that does not break, so after
                // the loop it holds the neutral match, else English, else null. A non-null item
                // raises LanguageSelect_SelectionChanged, which copies its tag into the store.
                LanguageSelect.SelectedItem = selectedItem;
            }
            catch (NullReferenceException ex)
            {
                System.Windows.MessageBox.Show(
                    ResourceStrings.SetupHasMalformedXml,
                    PageName); 
                
                InstallerUtil.GlobalLog.LogError(
                    ex, "Null Reference exception loading language list");
                // Ends the application with exit code 1 after the error box and the log entry.
                System.Windows.Application.Current.Shutdown(1);
            }
        }

        /// <summary>
        /// Reads CultureInfoName from the LangPack subkey of the upgrade-from key. _prevLang takes
        /// the raw value even when it is unsupported, but only a supported name, compared ignoring
        /// case, becomes the preselection. Otherwise en is used, and the store's language is set
        /// only while it is still blank.
        /// </summary>
        private void SelectPreviousLanguage(List<string> supportedLanguages)
        {
            string previousLanguage = null;
            string langPackpath = Path.Combine(_globalProp.GlobalUpgradeFromRegKey, "LangPack");

            RegistryKey langPackKey = Registry.LocalMachine.OpenSubKey(langPackpath);
            if (langPackKey?.GetValue("CultureInfoName") != null)
            {
                previousLanguage = langPackKey.GetValue("CultureInfoName") as string;
                _prevLang = previousLanguage;
            }
            // Disposed after both reads. The null-conditional covers a missing key.
            langPackKey?.Dispose();

            if (string.IsNullOrWhiteSpace(previousLanguage) || !IsLanguageSupported(previousLanguage, supportedLanguages))
            {
                previousLanguage = "en";
            }

            if (string.IsNullOrWhiteSpace(_globalProp.GlobalApplicationLanguage))
            {
                _globalProp.GlobalApplicationLanguage = previousLanguage;
            }
        }

        private List<string> GetSupportedLanguages()
        {
            XElement languages = _xmlPageConfig.Element(XName.Get("Languages"));
            if (languages == null)
            {
                InstallerUtil.GlobalLog.Log(
                    InstallerUtil.GlobalLog.LogLevel.Error,
                    "Language Select page could not load Languages element from broker.");

                System.Windows.MessageBox.Show(
                    ResourceStrings.SetupHasMalformedXml,
                    PageName);
                System.Windows.Application.Current.Shutdown(1);
                // Shutdown only queues the exit, so null is returned to stop LoadPage from going
                // on.
                return null;
            }

            // Every Language element needs Description, NameDisplayFormatSpecifier and Name
            // attributes. A missing one makes .Value throw the NullReferenceException handled in
            // LoadPage.
            var supportedLanguageList = languages.Elements(XName.Get("Language"))
                .Select(xElement => new
                                        {
                                            Description = xElement.Attribute(XName.Get("Description")).Value,
                                            DisplayFormatSpecifier = xElement.Attribute(XName.Get("NameDisplayFormatSpecifier")).Value,
                                            Name = xElement.Attribute(XName.Get("Name")).Value
                                        }).ToList();

            // Builds Name;Specifier;Description records joined by |, for example
            // en;F1;English|de;F2;Deutsch once the trailing | is trimmed. These records keep the
            // XML order, while the returned names are sorted with the default string comparer.
            string languageString = string.Empty;
            foreach (var supportedLanguage in supportedLanguageList)
            {
                languageString += supportedLanguage.Name + ";" +
                                  supportedLanguage.DisplayFormatSpecifier + ";" +
                                  supportedLanguage.Description + "|";
            }

            // Set language resource string here.
            _globalProp.GlobalSupportedLanguages = languageString.Trim(new[] { '|' });

            // Select the Name's from the supported languages and order alphabetically
            return supportedLanguageList.Select(lang => lang.Name).OrderBy(item => item).ToList();
        }

        private void SetBackButtonEnabled(Window1 mainFrame)
        {
            var enableBackButtonElement = _xmlPageConfig.Element(XName.Get("EnableBackButton"));
            // TryParse leaves false in _enableBackButton when it fails, so both the missing and
            // the unparsable case are reset to true here.
            if (enableBackButtonElement == null || !bool.TryParse(enableBackButtonElement.Value, out _enableBackButton))
            {
                _enableBackButton = true;
            }

            var buttonMgr = (ButtonPanel)mainFrame.ButtonFrame.Content;
            buttonMgr.BackButton.IsEnabled = _enableBackButton;
        }

        private static bool IsLanguageSupported(string lang, IEnumerable<string> suppLangs)
        {
            foreach (string supportedlang in suppLangs)
            {
                if (string.Equals(
                    supportedlang.ToLowerInvariant(),
                    lang.ToLowerInvariant()))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region IPageInFrame Members

        /// <summary>
        /// Returns false to keep the user on this page, either when no language is set or when an
        /// upgrade's change of language is cancelled.
        /// </summary>
        public bool VerifySaveInputValue()
        {
            string lang = _globalProp.GlobalApplicationLanguage;
            // A missing or whitespace-only language is rejected before a culture is made of it.
            if (string.IsNullOrEmpty(lang) || string.IsNullOrEmpty(lang.Trim()))
            {
                return false;
            }

            // For changing languages meanwhile running
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(_globalProp.GlobalApplicationLanguage);
            // Records the thread's formatting culture, not the UI culture just set.
            _globalProp.GlobalRegionalSetting = CultureInfo.CurrentCulture.ToString();

            // The confirmation appears only on an upgrade whose chosen language differs from the
            // previous one, ignoring case. In the message, {0} is the chosen language's English
            // name and {1} the previous one's, and Cancel keeps the user on the page.
            if (IsUpgrade() 
                && !string.IsNullOrWhiteSpace(_prevLang) 
                && !string.Equals(_globalProp.GlobalApplicationLanguage.ToLowerInvariant(), _prevLang.ToLowerInvariant()) 
                && System.Windows.MessageBox.Show(
                    string.Format(ResourceStrings.Languagedetected + " \"{1}\"\n" +
                     ResourceStrings.Languagechosen + " \"{0}\"\n\n" +
                     ResourceStrings.Replacelanguage + "\n\n" +
                     ResourceStrings.Acceptlanguagechange,
                    CultureInfo.GetCultureInfo(_globalProp.GlobalApplicationLanguage).EnglishName,
                    CultureInfo.GetCultureInfo(_prevLang).EnglishName),
                    ResourceStrings.Warning,
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) == MessageBoxResult.Cancel)
            {
                return false;
            }

            // The ID is computed only after the choice is accepted, so a cancelled change leaves
            // the stored ID as it was.
            SetApplicationLanguageId();
            return true;
        }

        public bool CanExecuteBackPage()
        {
            return true;
        }

        public bool CanExecuteNextPage()
        {
            // The configuration is reloaded only after the choice is validated and accepted.
            bool saveSuccess = VerifySaveInputValue();
            if (saveSuccess)
            {
                SetLanguage();
            }

            return saveSuccess;
        }

        public bool CanCancel()
        {
            return true;
        }

        /// <summary>
        /// Returns null instead of throwing when the key is unknown or null, so callers must test
        /// the result.
        /// </summary>
        public Object GetResource(Object resourceObject)
        {
            Object resource = null;
            try
            {
                resource = FindResource(resourceObject);
            }
            catch (ResourceReferenceKeyNotFoundException)
            {
                // Resource key is not found (intended for control)
            }
            catch (ArgumentNullException)
            {
                // Failed to load resource (will crash if Resource was Null)
            }

            return resource;
        }
        #endregion

        private void LanguageSelect_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Both the application language and the specific-culture setting receive the same tag,
            // which may be a neutral name.
            var selectedLanguage = (ComboBoxItem)LanguageSelect.SelectedItem;
            _globalProp.GlobalApplicationLanguage = selectedLanguage.Tag.ToString();
            _globalProp.GlobalLanguageSpecificCulture = selectedLanguage.Tag.ToString();
        }

        /// <summary>
        /// Reloads the configuration file read at start (Setup.xml or the ConfigXml argument),
        /// substitutes resource strings for the current UI culture, and republishes the result to
        /// the application properties, the main window and the button panel. Failures are only
        /// logged, and the page still advances.
        /// </summary>
        private static void SetLanguage()
        {
            string configFilePath = (string)System.Windows.Application.Current.Properties["ConfigXmlFile"];
            
            try
            {
                // Loading from the file means each call starts from the configuration text as
                // stored on disk, not from an earlier substitution.
                XElement setupConfig = XElement.Load(configFilePath);
                // Given the main resource manager plus the custom one as an extra set.
                var xmlTextLocalizer = new XmlTextLocalizer(ResourceStrings.ResourceManager, new[] { InstResourcesCustom.ResourceStrings.ResourceManager });
                xmlTextLocalizer.SubstituteResourceStrings(setupConfig);
                System.Windows.Application.Current.Properties["ConfigXml"] = setupConfig;

                var window = System.Windows.Application.Current.MainWindow as Window1;
                window.globalFlowControl.InitGlobalFlowControl();
                window.xmlConfig = setupConfig;

                var mainFrameButtonPanel = window.ButtonFrame.Content as ButtonPanel;
                mainFrameButtonPanel.UpdateBindingTargets();
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "SetLanguage encountered a problem");
            }
        }

        private void Page_Initialized(object sender, System.EventArgs e)
        {
            // Only a brand product name containing "Side By Side" swaps the label for the SBS
            // text, looked up in the current UI culture. Otherwise the label keeps its XAML text.
            var globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            ResourceManager resourceManager = ResourceStrings.ResourceManager;
            if (globalProp.GlobalBrandProductName.Contains("Side By Side"))
            {
                lblLanguageSelectionText.Content = resourceManager.GetString("AppLanguageSelectionSBS", CultureInfo.CurrentUICulture);
            }
        }

        /// <summary>
        /// A neutral culture is replaced by the culture named in its TextInfo before the ID is
        /// taken. The result is stored as a decimal string, and any failure is only logged, leaving
        /// the stored ID as it was.
        /// </summary>
        private void SetApplicationLanguageId()
        {
            try
            {
                string currCulture = _globalProp.GlobalApplicationLanguage;

                CultureInfo culture = CultureInfo.GetCultureInfo(currCulture);
                if (culture.IsNeutralCulture)
                {
                    currCulture = culture.TextInfo.CultureName;
                }

                _globalProp.GlobalApplicationLanguageID = CheckAlternateSort(currCulture).ToString();
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "LangageSelectPage.SetApplicationLanguageID encountered a problem");
            }
        }

        /// <summary>
        /// Any casing of es-es gets the fixed 1034, and every other name uses its LCID; for
        /// example, de-DE gives 1031.
        /// </summary>
        private static int CheckAlternateSort(string currCulture)
        {
            // If current culture is 'es-es' return 1034, otherwise return regular code
            return currCulture.ToLowerInvariant() == "es-es" ? 1034 : CultureInfo.GetCultureInfo(currCulture).LCID;
        }
    }
}
