using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using System.Windows;
using System.Xml.XPath;

using Installer.InstallTools;

using Installer.InstallerUtil;
using InstResources;

namespace Installer
{
    /// <summary>
    /// Static state shared by every instance: the step list, the current step and sub-step indices,
    /// and the resume-injection flags. Constructing a second instance with true rebuilds the same
    /// shared list.
    /// </summary>
    public class GlobalFlowControl
    {
        public const string CurrentStepNumberElementName = "CurrentStepNumber";
        public const string CurrentSubStepNumberElementName = "CurrentSubStepNumber";
        public const string CurrentStepUiNameElementName = "CurrentStepUIName";
        public const string CurrentPageNameElementName = "CurrentPageName";
        public const string CurrentSubStepUiNameElementName = "CurrentSubStepUIName";
        public const string Visible = "Visible";
        public const string Collapsed = "Collapsed";
        public const string PageNameAttributeName = "Name";
        public const string DefaultPageName = "ConfigMainPage";
        public const int DefaultPageStepNumber = 6;

        /// <summary>
        /// Main steps in configuration order. A main step has either its own page location or a
        /// non-empty list of sub-steps, never both, as InitGlobalFlowControl builds it.
        /// </summary>
        private static ObservableCollection<StepPageItem> _CurrentStepList = 
            new ObservableCollection<StepPageItem>();

        /// <summary>
        /// Index into _CurrentStepList and into that step's SubStepPages. The sub-step index is
        /// left at 0 when the current step has no sub-steps.
        /// </summary>
        private static int _currentStepNumber = 0, _currentSubStepNumber = 0;
        /// <summary>
        /// Set only when InitFlowControl has inserted the resume page into the list.
        /// GenerateSavedStatusXml then saves one step further on so that the next run does not
        /// resume on the injected page.
        /// </summary>
        private static bool _injectedPageToShowOnResume = false;
        private static string _namePageToShowOnResume = String.Empty;

        #region -- public members ------------
        public GlobalFlowControl(bool initFlowControl)
        {
            if (initFlowControl)
            {
                InitGlobalFlowControl();
            }
            return;
        }

        // Current Step List, used to generate side panel for navigation window. The left side panel will be bounded to this property.
        public static ObservableCollection<StepPageItem> StepList
        {
            get { return _CurrentStepList; }
        }

        // this function is called when user is exiting setup process. 
        // It generates an xml element for this class that can be used to reconstruct the same state of flow control 
        // the next time user runs setup.
        public static XElement GenerateSavedStatusXml()
        {

            // If the user exits while still on the injected resume page, the saved step is moved
            // one past it. For example, with the page injected at index 4 and the user still
            // there, 5 is saved. This mutates the live index as well as the saved value.
            if (_injectedPageToShowOnResume)
            {
                if (_CurrentStepList[_currentStepNumber].PageName == _namePageToShowOnResume)
                {
                    _currentStepNumber++;
                }
            }

            // Only the two numbers are read back by InitBasedOnSavedStatus. The name elements
            // added below are informational.
            XElement savedStatus = new XElement("FlowControl",
                                                new XElement(CurrentStepNumberElementName, _currentStepNumber),
                                                new XElement(CurrentSubStepNumberElementName, _currentSubStepNumber));

            // save UI name and Page Name for next step, easier to debug
            try
            {
                string uiName = _CurrentStepList[_currentStepNumber].StepUIName;
                if (!String.IsNullOrEmpty(uiName))
                {
                    savedStatus.Add(new XElement(CurrentStepUiNameElementName, uiName));
                }
                // save the page name for ease of debugging
                string pageName = _CurrentStepList[_currentStepNumber].PageName;
                if (!String.IsNullOrEmpty(pageName))
                {
                    savedStatus.Add(new XElement(CurrentPageNameElementName, pageName));
                }
                // save the name for ease of debugging 
                if (_CurrentStepList[_currentStepNumber].SubStepPages != null)
                {
                    // When a sub-step index is out of range, the indexer throws
                    // ArgumentOutOfRangeException. Neither catch below handles it, so it
                    // propagates to the caller.
                    if (_CurrentStepList[_currentStepNumber].SubStepPages[_currentSubStepNumber] != null)
                    {
                        string subStepUiName = _CurrentStepList[_currentStepNumber].SubStepPages[_currentSubStepNumber].StepUIName;
                        if (!String.IsNullOrEmpty(subStepUiName))
                        {
                            savedStatus.Add(new XElement(CurrentSubStepUiNameElementName, subStepUiName));
                        }
                    }
                }
            }
            catch (NullReferenceException exp)
            {
                GlobalLog.Log("GlobalFlowControl.GenerateSavedStatusXml", GlobalLog.LogLevel.Error,
                    "Invalid xml value may cause this problem. Null Reference Exception: " + exp.Message, null);
            }
            catch (ApplicationException exp)
            {
                GlobalLog.Log("GlobalFlowControl.GenerateSavedStatusXml", GlobalLog.LogLevel.Error,
                    "Invalid xml value may cause this problem. Exception Message: " + exp.Message, null);
            }

            return savedStatus;
        }

        /// <summary>
        /// LookupCurrentHelp function returns the help file location for the 
        /// current page being displayed by this wizard install. 
        /// It should be called when the user pressed the help icon or F1, 
        /// to figure out the help file URI and open this file.
        /// </summary>
        public static string LookupCurrentHelp()
        {
            // Null is returned while the current main step is not marked current, which happens
            // between navigation updates.
            StepPageItem currentMainPage = _CurrentStepList[_currentStepNumber];
            if (!currentMainPage.IsCurrentStep)
            {
                return null;
            }

            if (currentMainPage.SubStepPages == null)
            {
                if (currentMainPage.HelpFileLocation == null)
                {
                    GlobalLog.LogError("LookupCurrentHelpUri() the current page has no subpage,but has no helpuri");
                }
                return currentMainPage.HelpFileLocation; //could be null
            }
            else
            {
                // This assumes _currentSubStepNumber is within SubStepPages. UpdateStep and
                // InitFlowControl keep it in range only for configuration-built lists.
                StepPageItem currentSubPage = currentMainPage.SubStepPages[_currentSubStepNumber];
                if (currentSubPage.HelpFileLocation == null)
                {
                    GlobalLog.LogError("LookupCurrentHelpUri() the current page has no subpage,but has no helpuri");
                }
                return currentSubPage.HelpFileLocation; //could be null
            }

        }

        /// <summary>
        /// UpdatePageNames based on the selected setupType
        /// </summary>
        public static void UpdateSidePanelPageNames()
        {
            GlobalPropertyStore globalProperties = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            // Both lookups can yield null if the configuration lacks these page names, and the
            // assignments at the end would then throw.
            StepPageItem configMainPage = StepList.FirstOrDefault(s => s.PageName == "ConfigPage");
            StepPageItem readyPage = StepList.FirstOrDefault(s => s.PageName == "ReadyPage");

            String configMainPageTitle = String.Empty;
            String readyPageTitle = String.Empty;

            // Patterns are '|' lists, and the first branch that matches wins. If no setup type
            // matches, both titles are set to the empty string.
            if (globalProperties.IsCurrentSetupType("Restore|RestoreDatabase|RestoreFiles"))
            {
                configMainPageTitle = ResourceStrings.ResourceManager.GetString("Configpage_restoresystem", System.Globalization.CultureInfo.CurrentUICulture);
                readyPageTitle = ResourceStrings.ResourceManager.GetString("Readytorestore", System.Globalization.CultureInfo.CurrentUICulture);
            }
            else if (globalProperties.IsCurrentSetupType("Backup|BackupDatabase|BackupFiles"))
            {
                configMainPageTitle = ResourceStrings.ResourceManager.GetString("Configpage_backupsystem", System.Globalization.CultureInfo.CurrentUICulture);
                readyPageTitle = ResourceStrings.ResourceManager.GetString("Readytobackup", System.Globalization.CultureInfo.CurrentUICulture);
            }
            else if (globalProperties.IsCurrentSetupType("ExportSubscriptions"))
            {
                configMainPageTitle = ResourceStrings.ResourceManager.GetString("Configpage_exportsystem", System.Globalization.CultureInfo.CurrentUICulture);
                readyPageTitle = ResourceStrings.ResourceManager.GetString("Readytoexport", System.Globalization.CultureInfo.CurrentUICulture);
            }
            else if (globalProperties.IsCurrentSetupType("ImportSubscriptions"))
            {
                configMainPageTitle = ResourceStrings.ResourceManager.GetString("Configpage_importsystem", System.Globalization.CultureInfo.CurrentUICulture);
                readyPageTitle = ResourceStrings.ResourceManager.GetString("Readytoimport", System.Globalization.CultureInfo.CurrentUICulture);
            }

            configMainPage.StepUIName = configMainPageTitle;
            readyPage.StepUIName = readyPageTitle;
        }

        public static void UpdatePageNameInSidePanel(String pageName, String identifier, System.Resources.ResourceManager rmManager)
        {
            StepPageItem page = StepList.FirstOrDefault(s => s.PageName == pageName);
            // The title is treated as a resource key when it contains the identifier. The first
            // character is dropped to form the key, so "$Welcome" looks up "Welcome". This assumes
            // the identifier is that leading character.
            if (page != null && page.StepUIName.Contains(identifier))
            {
                page.StepUIName = rmManager.GetString(page.StepUIName.Substring(1, page.StepUIName.Length - 1)); //1 starts at the second element, don't want to include $,it starts at 0
            }
        }

        /// <summary>
        /// CheckGlobalProperty checks if a global property 
        /// meets conditions specified as checkValue
        /// </summary>
        /// <param name="globalPropName">Global Property to check</param>
        /// <param name="checkValue">Value required for success.  Accepts a list with '|' as delimiters</param>
        /// <returns>True if string matches.  False otherwise</returns>
        public static bool CheckGlobalProp(string globalPropName, string checkValue)
        {
            // Any overlap between the two '|' lists counts as a match. "A|B" against a property of
            // "b|C" is true. The inner break leaves only the inner loop, but the result can only
            // turn true.
            bool meetsCondition = false;

            try
            {
                // A missing attribute makes .Value throw NullReferenceException, and the catch
                // below turns that into false.
                String[] globalPropValue = 
                ((GlobalPropertyStore)Application.Current.Properties["GlobalProp"]).
                    GlobalElement.Attribute(globalPropName).Value.Split('|');

                //Split checkvalue in case the property is in the form of  list1|list2  and  list2|list3
                foreach (String conditionMember in checkValue.Split('|'))
                {
                    //Also split global properties in the case that the global prop is in the form of list1|list2
                    foreach (String elem2 in globalPropValue)
                    {
                        if (String.Equals(conditionMember.Trim(), elem2.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            meetsCondition = true;
                            break;
                        }
                    }
                }
                return meetsCondition;
            }
            catch (NullReferenceException)
            {
                // We may get to this point if the xml that we have is badly formed.
                return false;
            }
        }

        /// <summary>
        /// CheckPageCondition is a function that is called by the presentation layer
        /// after the current step in the UI has been updated 
        /// and before the new step is shown in order to
        /// evaluate which page should be shown.  
        /// 
        /// It will look at the configuration file and determine if there is a condition specified
        /// that is neither true or false, simply continuing to the next page.
        /// </summary>
        /// <param name="pageName">The name of the page to check the conditions on</param>
        /// <returns>True if page should be displayed.  False otherwise.</returns>
        public static bool CheckPageCondition(string pageName)
        {
            // A null ConfigXml makes EvaluatePageConditions throw when it walks
            // xmlConfig.Elements.
            XElement configContent = Application.Current.Properties["ConfigXml"] as XElement;

            return EvaluatePageConditions(pageName, configContent);
        }

        /// <summary>
        /// Called from CheckPageCondition to evaluate if page conditions are met.  
        /// XML format: 
        /// 
        /// <Page Name="page_name">
        ///    <ConditionFalse>
        ///        <globalProperty1>value</globalProperty1>
        ///    </ConditionFalse>
        ///    
        ///    <ConditionTrue>
        ///        <globalProperty1>value</globalProperty1>
        ///    </ConditionTrue>
        /// </Page>
        /// 
        /// </summary>
        /// <param name="pageName">Name of the page/class to check for.</param>
        /// <param name="xmlConfig">XML to parse</param>
        /// <returns></returns>
        public static bool EvaluatePageConditions(string pageName, XElement xmlConfig)
        {
            XElement xPage = null;

            // Locate page element in XML
            foreach (XElement page in xmlConfig.Elements("Page"))
            {
                // A Page element without a Name attribute throws NullReferenceException here.
                if (page.Attribute(PageNameAttributeName).Value == pageName)
                {
                    xPage = page;
                    break;
                }
            }

            // Not found.  Return True so it will show page.
            if (xPage == null)
            {
                return true;
            }

            XElement xConditionTrue = xPage.Element("ConditionTrue");

            XElement xConditionFalse = xPage.Element("ConditionFalse");

            // No Conditions checked
            if (xConditionFalse == null && xConditionTrue == null)
            {
                return true;
            }

            // Check False Conditions First
            if (xConditionFalse != null && xConditionFalse.HasElements)
            {
                if (global::Installer.InstallTools.Utility.ExpressionBuilder.IsExpression(xConditionFalse))
                {
                    if (ProcessConditionExpression(xConditionFalse))
                    {
                        // Found a condition that returned false. Return False so the page will not be shown
                        return false;
                    }
                }
                else
                {
                    foreach (XElement xConditionElement in xConditionFalse.Elements())
                    {
                        String checkGPName = xConditionElement.Name.ToString();
                        String checkValue = xConditionElement.Value;

                        // In the plain form, any single element matching either the global
                        // properties or the variable store hides the page, so the entries are
                        // OR-ed.
                        if (CheckGlobalProp(checkGPName, checkValue) == true ||
                            CheckVariableStore(checkGPName, checkValue) == true)
                        {
                            // Found a condition that returned false.  Return False so page will not be shown
                            return false;
                        }
                    }
                }
            }

            if (xConditionTrue != null && xConditionTrue.HasElements)
            {
                if (global::Installer.InstallTools.Utility.ExpressionBuilder.IsExpression(xConditionTrue))
                {
                    if (ProcessConditionExpression(xConditionTrue))
                    {
                        // Condition met, return True so page will be shown
                        return true;
                    }
                    else
                    {
                        // Condition Not Met, return False so page will not be shown
                        return false;
                    }
                }
                else 
                {
                    // In the plain form, every element must match in one of the two stores (AND).
                    // An element that is empty or matches nothing hides the page.
                    foreach (XElement xConditionElement in xConditionTrue.Elements())
                    {
                        String checkGPName = xConditionElement.Name.ToString();
                        String checkValue = xConditionElement.Value;

                        if (CheckGlobalProp(checkGPName, checkValue) == false &&
                            CheckVariableStore(checkGPName, checkValue) == false)
                        {
                            // Condition Not Met, return False so page will not be shown
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// UpdateStepUntilNoSkipPage make sure it navigates to the page should not being skipped
        /// </summary>
        public string UpdateStepUntilNoSkipPage ( int direction, out string nextToBePageName ) 
        {
            string uriOutResult;
            int stepNumber, subStepNumber;

            // The step moves at least once, and skipped pages are stepped over in the same
            // direction. At either end UpdateStep stays put, and the loop stops there even on a
            // hidden page.
            do
            {
                stepNumber = _currentStepNumber;
                subStepNumber = _currentSubStepNumber;
                nextToBePageName = UpdateStep( direction, out uriOutResult );

            } while ( false == CheckPageCondition( nextToBePageName ) && (stepNumber != _currentStepNumber || subStepNumber != _currentSubStepNumber) );

            return uriOutResult;
        }

        #endregion -- public members ------------

        #region -- private members ------------

        /// <summary>
        /// InitGlobalFlowControl parses static system configuration file
        /// to build the list objects for navigation
        /// This function should be called at program start up.
        /// </summary>

        public void InitGlobalFlowControl()
        {
            // The list is rebuilt from the configuration on every call, and items from a previous
            // build are dropped.
            _CurrentStepList.Clear();

            #region -- read xml into itemslist -----------------
            XElement configContent = Application.Current.Properties["ConfigXml"] as XElement;

            XElement flowControl = configContent.Element("FlowControl");
            if (flowControl != null)               
            {
                foreach (XElement page in flowControl.Elements("Page"))
                {
                    XAttribute stepUIName = page.Attribute("StepUIName");
                    XAttribute pageName = page.Attribute("PageName");
                    if (stepUIName == null || pageName == null )
                    {
                        GlobalLog.Log(this, GlobalLog.LogLevel.Error, "Wrong xml format in FlowControl part of ConfigXml", flowControl);
                        continue;
                    }

                    // A page with no Uri is a container step whose pages come from its SubPage
                    // children.
                    XAttribute subStepPageLocation = page.Attribute("Uri");
                    if (subStepPageLocation == null)
                    {
                        ObservableCollection<StepPageItem> subStepList = new ObservableCollection<StepPageItem>();

                        foreach (XElement subPage in page.Elements("SubPage"))
                        {
                            XAttribute pageUiName = subPage.Attribute("PageUIName");
                            XAttribute subPageName = subPage.Attribute("PageName");
                            XAttribute subPageLocation = subPage.Attribute("Uri");
                            if (pageUiName == null || subPageName == null || subPageLocation == null )
                            {
                                GlobalLog.Log(this, GlobalLog.LogLevel.Error, "Wrong xml format in FlowControl part of ConfigXml. Cannot find one of the <pageName> or <Uri>", flowControl);
                                continue;
                            }

                            StepPageItem subStep = new StepPageItem(pageUiName.Value, subPageName.Value, subPageLocation.Value, true);
                            subStepList.Add(subStep);

                            XAttribute subPageHelpFile = subPage.Attribute("HelpUri");
                            //if help attribute is not there, then helpfile is null.
                            if (subPageHelpFile != null)
                            {
                                subStep.HelpFileLocation = subPageHelpFile.Value;
                            }
                            else
                            {
                                GlobalLog.Log(this, GlobalLog.LogLevel.Warning, "The config XML has error, no 'HelpUri' in attribute for the page " + subPageLocation.Value, flowControl);
                            }


                        }
                        // A container with no valid sub-pages is dropped entirely, so later step
                        // indices shift down by one.
                        if (subStepList.Count == 0)
                        {
                            GlobalLog.Log(this, GlobalLog.LogLevel.Fatal, "In Config XML, the StepPage URI is blank but there is no sub step page under. Once the URI is empty, we suppose this page includes sub pages. The format of ConfigXML is wrong", page);
                            continue;
                        }
                        StepPageItem mainStep = new StepPageItem(stepUIName.Value, pageName.Value, subStepList, false);
                        // Only the first main step starts visible. The other steps are revealed as
                        // navigation reaches them or when RevalidateAllSteps runs.
                        if (_CurrentStepList.Count == 0)
                        {
                            mainStep.ShowStepItem = Visible;
                        }
                        _CurrentStepList.Add(mainStep);
                        if (page.Attribute("HelpUri") != null)
                        {
                            GlobalLog.Log(this, GlobalLog.LogLevel.Error, "The config XML has error. The <FlowControl>\\<Page> should not have 'HelpUri' attribute if this step has substeps. It should only exist for main pages wihout substeps or sub steps", flowControl);
                        }
                        mainStep.HelpFileLocation = null;

                    }
                    else
                    {
                        StepPageItem step = new StepPageItem(stepUIName.Value, pageName.Value, subStepPageLocation.Value, false);
                        // The first page shoudl be current.
                        if (_CurrentStepList.Count == 0)
                        {
                            // Override the default flow control page until we evaluate the page conditions on this first step.
                            if (!CheckPageCondition(step.PageName))
                            {
                                continue;
                            }
                            step.ShowStepItem = Visible;
                        }

                        XAttribute helpLocation = page.Attribute("HelpUri");
                        if (helpLocation != null)
                        {
                            step.HelpFileLocation = helpLocation.Value;
                        }
                        else
                        {
                            GlobalLog.Log(this, GlobalLog.LogLevel.Warning, "The config XML has error, no 'HelpUri' in attribute for the page " + subStepPageLocation.Value, flowControl);
                            step.HelpFileLocation = null;
                        }
                        _CurrentStepList.Add(step);
                    }

                }
            }
            else
            {
                // FlowControl element not found
                    GlobalLog.Log(this, GlobalLog.LogLevel.Fatal, "Cannot find Flow Control in Configuration", configContent);
            }

            #endregion

            return;
        }


        /// <summary>
        /// UpdateStep is called when a user activates the Next button from the user interface. 
        /// Direction indicates if the step being updated is movig forward (1)or backwards (-1)
        /// This function will update the ObservableClass indicators that control 
        /// the page/UserControl that is currently being shown to the user. 
        /// </summary>
        /// <param name="direction"> 1, -1 </param>
        /// <param name="uri"> the path for content </param>
        private string UpdateStep(int direction, out string uri)
        {
            uri = null; // out parameter
            // Moves by exactly one page in either direction, whether that is a sub-step or a main
            // step.
            if (direction != 1 && direction != -1)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, "UpdateStep direction should be either 1 or -1, current value is" + direction, null);
                return null;
            }

            // Back on the first page stays there: its name comes back with no uri to navigate to.
            if (direction == -1 && _currentStepNumber == 0 && _currentSubStepNumber == 0)
            {
                return _CurrentStepList[0].SubStepPages != null ? _CurrentStepList[0].SubStepPages[0].PageName : _CurrentStepList[0].PageName;
            }

            // The new position is computed separately and committed only after the end-of-list
            // clamp below.
            int new_stepNumber = _currentStepNumber, new_subStepNumber = _currentSubStepNumber;

            // updating current page and sub step IsPassed indicator
            if (direction == 1)
            {

                if (_CurrentStepList[_currentStepNumber].SubStepPages != null)
                {
                    _CurrentStepList[_currentStepNumber].SubStepPages[_currentSubStepNumber].IsPassed = true;
                    // Since the current sub step is asumed to be passed now, we has to check if it is the last one. If it is the last one, the current main step is passed
                    if (_currentSubStepNumber == _CurrentStepList[_currentStepNumber].SubStepPages.Count() - 1)
                    {
                        _CurrentStepList[_currentStepNumber].IsPassed = true;
                    }
                }
                else
                {
                    _CurrentStepList[_currentStepNumber].IsPassed = true;
                }
            }
            _CurrentStepList[_currentStepNumber].IsCurrentStep = false;
            if (_CurrentStepList[_currentStepNumber].SubStepPages != null)
            {
                _CurrentStepList[_currentStepNumber].SubStepPages[_currentSubStepNumber].IsCurrentStep = false;
            }
            // towards to backward starting from this page 
            int totalNumOfMainSteps;
            if (_CurrentStepList[_currentStepNumber].SubStepPages != null)
            {
                int numOfSubSteps = _CurrentStepList[_currentStepNumber].SubStepPages.Count();
                new_subStepNumber = _currentSubStepNumber + direction;
                // Stepping past the last sub-step moves to sub-step 0 of the next main step.
                if (new_subStepNumber == numOfSubSteps)
                {
                    new_subStepNumber = 0;
                    new_stepNumber = _currentStepNumber + direction;
                }
                else if (new_subStepNumber == -1)
                {
                    new_stepNumber = _currentStepNumber + direction;

                    if (_CurrentStepList[new_stepNumber].SubStepPages == null)
                    {
                        new_subStepNumber = 0;
                    }
                    else
                    {
                        new_subStepNumber = _CurrentStepList[new_stepNumber].SubStepPages.Count() - 1;
                    }
                }
            }
            else
            {
                new_stepNumber = _currentStepNumber + direction;
                if (direction == 1)
                {
                    new_subStepNumber = 0;
                }
                else
                {
                    if (_CurrentStepList[new_stepNumber].SubStepPages == null)
                    {
                        new_subStepNumber = 0;
                    }
                    else
                    {
                        new_subStepNumber = _CurrentStepList[new_stepNumber].SubStepPages.Count() - 1;
                    }
                }
            }
            totalNumOfMainSteps = _CurrentStepList.Count();
            // Next past the end of the last main step keeps the old position, so it never runs off
            // the end; sub-steps of a last container step still advance until they wrap.
            if (new_stepNumber == totalNumOfMainSteps)
            {
                new_stepNumber = _currentStepNumber;
                new_subStepNumber = _currentSubStepNumber;
            }

            _currentStepNumber = new_stepNumber;
            _currentSubStepNumber = new_subStepNumber;

            // updateing new page's IsCurrent
            _CurrentStepList[_currentStepNumber].IsCurrentStep = true;

            uri = _CurrentStepList[_currentStepNumber].StepPageLocation;
            if (uri == null)
            {
                // StepPageLocation is null only for container steps, so the page comes from the
                // current sub-step, and the whole group is revealed.
                uri = _CurrentStepList[_currentStepNumber].SubStepPages[_currentSubStepNumber].StepPageLocation;
                _CurrentStepList[_currentStepNumber].SubStepPages[_currentSubStepNumber].IsCurrentStep = true;
                _CurrentStepList[_currentStepNumber].ShowStepItem = Visible;
                foreach (StepPageItem sub in _CurrentStepList[_currentStepNumber].SubStepPages)
                {
                    sub.ShowStepItem = Visible;
                }
                return _CurrentStepList[_currentStepNumber].SubStepPages[_currentSubStepNumber].PageName;
            }
            return _CurrentStepList[_currentStepNumber].PageName;
        }

        /// <summary>
        /// CheckVariableStore checks if a variable in VariableStore 
        /// meets conditions specified as checkValue
        /// </summary>
        /// <param name="variableName">Variable in VariableStore to check</param>
        /// <param name="checkValue">Value required for success.  Accepts a list with '|' as delimiters</param>
        /// <returns>True if string matches.  False otherwise</returns>
        public static bool CheckVariableStore(string variableName, string checkValue)
        {
            // This matches the same way as CheckGlobalProp but reads VariableStore. A missing
            // variable is treated as no match.
            bool meetsCondition = false;

            try
            {
                string variableValue = global::Installer.InstallTools.VariableStore.Instance[variableName];
                if (variableValue == null)
                {
                    return false;
                }

                String[] splitted_variableValue = variableValue.Split('|');

                //Split checkvalue in case variable is in the form of  list1|list2  and  list2|list3
                foreach (String conditionMember in checkValue.Split('|'))
                {
                    //Also split global properties in the case that the global prop is in the form of list1|list2
                    foreach (String elem2 in splitted_variableValue)
                    {
                        if (String.Equals(conditionMember.Trim(), elem2.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            meetsCondition = true;
                            break;
                        }
                    }
                }
                return meetsCondition;
            }
            catch (NullReferenceException)
            {
                // We may get to this point if the xml that we have is badly formed.
                return false;
            }
        }

        /// <summary>
        /// Refreshes visibility after property changes. Container sub-steps get IsSkip from their
        /// conditions. The container itself is skipped only when it has no sub-steps, which the
        /// configuration build never produces. Plain steps are collapsed or shown instead.
        /// </summary>
        public static void RevalidateAllSteps() 
        {
            foreach (StepPageItem step in _CurrentStepList)
            {
                if (step.SubStepPages != null)
                {
                    foreach (StepPageItem subStep in step.SubStepPages)
                    {
                        if (!CheckPageCondition(subStep.PageName))
                        {
                            subStep.IsSkip = true;
                        }
                        else
                        {
                            subStep.IsSkip = false;
                        }
                    }
                    if (step.SubStepPages.Count() == 0)
                    {
                        step.IsSkip = true;
                    }
                    else
                    {
                        step.IsSkip = false;
                    }
                }
                else
                {
                    if (!CheckPageCondition(step.PageName))
                    {
                        step.ShowStepItem = Collapsed;
                    }
                    else
                    {
                        step.ShowStepItem = Visible;
                    }
                }
            }
        }
        /// <summary>
        /// InitBasedOnSavedStatus function reconstructs the state of GlobalFlowControl based the xml element 
        /// passed into. This xml element was generated by GenerateSavedStatusXml in an earlier run of this setup program.
        /// </summary>
        public string InitBasedOnSavedStatus(XElement savedStatus)
        {
            if (savedStatus == null)
            {
                // Missing or partial saved data starts from the first page.
                return InitFlowControl(0, 0);
            }

            // Conditions are re-evaluated before restoring, so skip flags reflect the current
            // properties.
            RevalidateAllSteps();

            XElement flowControlElement = savedStatus.Element("FlowControl");
            // saved xml is null
            if (flowControlElement == null)
            {
                return InitFlowControl(0, 0);
            }
            XElement mainStepNumberElement = flowControlElement.Element(CurrentStepNumberElementName);
            if (mainStepNumberElement == null)
            {
                return InitFlowControl(0, 0);
            }
            
            int savedCurrentStepNumber = 0;
            int savedCurrentSubStepNumber = 0;
            string exp = "GlobalFlowControl.InitBasedOnSavedStatus has exception when parse value. Invalid xml value may cause this problem. Attach savedStatus. The first page is used. Exception Message:";
            // On a parse failure the step number may already be set while the sub-step stays 0.
            // The values are then passed on as parsed, and they are not range-checked against the
            // list.
            try
            {
                savedCurrentStepNumber = int.Parse(mainStepNumberElement.Value);
                XElement subStepNumberElement = flowControlElement.Element(CurrentSubStepNumberElementName);
                if (subStepNumberElement != null)
                {
                    savedCurrentSubStepNumber = int.Parse(subStepNumberElement.Value);
                }
            }
            catch (ArgumentNullException exp1)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, exp + exp1.Message, savedStatus);
            }
            catch (FormatException exp2)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, exp + exp2.Message, savedStatus);
            }
            catch (OverflowException exp3)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, exp + exp3.Message, savedStatus);
            }
            catch (ApplicationException exp4)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, exp + exp4.Message, savedStatus);
            }

            return InitFlowControl(savedCurrentStepNumber, savedCurrentSubStepNumber);
        }

        /// <summary>
        /// Processes conditions found within the <ConditionTrue> or <ConditionFalse> tag
        /// by evaluating their global properties and checking to see if the expression is met.
        /// </summary>
        /// <param name="xConditions">An XElement of type ConditionTrue or ConditionFalse</param>
        /// <returns>True if the expression is true.  False if it is false.</returns>
        private static bool ProcessConditionExpression(XElement xConditions)
        {
            GlobalPropertyStore globalProperties = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            Dictionary<string, string> globalPropertiesExpression = new Dictionary<string, string>();

            // Every globalProperty referenced must match, or the whole expression is false before
            // it is compiled. The matched values feed the expression builder by property name.
            foreach (XElement xConditionProperty in xConditions.Descendants("globalProperty"))
            {
                string consumerName = xConditionProperty.Attribute("Name").Value;
                string consumerValue = xConditionProperty.Attribute("Value").Value;

                if (CheckGlobalProp(consumerName, consumerValue) == false)
                {
                    return false;
                }

                globalPropertiesExpression[consumerName] = globalProperties.GlobalElement.Attribute(consumerName).Value;
            }

            var expressionBuilder = new global::Installer.InstallTools.Utility.ExpressionBuilder(globalPropertiesExpression);

            return
                System.Linq.Expressions.Expression.Lambda<Func<bool>>(
                            expressionBuilder.CreateFromXElement(xConditions.Elements().First().Elements().First())
                    ).Compile().Invoke();
        }

        /// <summary>
        /// Fill in the IsCurrent indicator
        /// </summary>

        private static string InitFlowControl(int currentStepNumberFromSaved, int currentSubStepNumberFromSaved)
        {
            _currentStepNumber = currentStepNumberFromSaved;
            _currentSubStepNumber = currentSubStepNumberFromSaved;

            // The isPassed indicator needs to be set as well
            bool setCurrentIndicator = false;

            XElement configContent = Application.Current.Properties["ConfigXml"] as XElement;

            XElement flowControl = configContent.Element("FlowControl");

            GlobalPropertyStore globalProperties = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            //Add any extraneous pages that may exist
            if ( (flowControl != null) && (flowControl.Element("PageToShowOnResume") != null))
            {
                if (CheckPageCondition(((App)Application.Current).GetStepNo("PageToShowOnResume").PageName))
                {
                    
                    // The resume page is injected only when the saved position is at or past the
                    // point of no return.
                    if (_currentStepNumber >= ((App)Application.Current).GetStepNo("PointOfNoReturn").StepNumber)
                    {
                        StepPageItem pageToInject = ((App)Application.Current).GetStepNo("PageToShowOnResume");
                        _namePageToShowOnResume = pageToInject.PageName;
                        // Inserting at the current index shifts later steps up by one. With
                        // integrated auth, the page before it is inserted in front as well.
                        _CurrentStepList.Insert(_currentStepNumber, _CurrentStepList[pageToInject.StepNumber].SubStepPages[pageToInject.SubStepNumber]);

                        if (globalProperties.GlobalSQLIntegratedAuthEnabled)
                        {
                            _namePageToShowOnResume = "ConfigureDatabaseLoginsPage";
                            _CurrentStepList.Insert(_currentStepNumber, _CurrentStepList[pageToInject.StepNumber].SubStepPages[pageToInject.SubStepNumber - 1]);
                        }

                        // This removes the original container by its configured index. It assumes
                        // that index is unaffected by the insertions above, which holds only when
                        // the container lies before _currentStepNumber.
                        _CurrentStepList.RemoveAt(pageToInject.StepNumber);
                        _currentStepNumber--;	//Counter-acts the increment that will occur in UpdateStepUntilNoSkipPage and ensures flow control displays the correct page

                        _injectedPageToShowOnResume = true;
                        ((ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content).BackButton.IsEnabled = false;	//Cannot go back into injected pages
                    }

                    //Replace the old point of resume if necessary
                    else
                    {
                        //Determine the current place in program's progression
                        StepPageItem newResumePage = ((App)Application.Current).GetStepNo("PageToShowOnResume");
                        int newPage_SubStepNumber = newResumePage.SubStepNumber;

                        //If the ConfigureDatabaseLoginsPage is added, then we need to go one more page back
                        if (globalProperties.GlobalSQLIntegratedAuthEnabled)
                        {
                            newPage_SubStepNumber--;
                        }

                        // The resume position is pulled back to the resume page when the saved
                        // position is past it.
                        if ( 
                            (_currentStepNumber > newResumePage.StepNumber)
                              || 
                            (
                                (_currentStepNumber == newResumePage.StepNumber) 
                                    && (newPage_SubStepNumber != 0)
                                    && (_currentSubStepNumber > newPage_SubStepNumber) 
                             )
                            )
                        {
                            _currentStepNumber = newResumePage.StepNumber;
                            _currentSubStepNumber = newPage_SubStepNumber;
                        }
                    }

                }
            }

            _CurrentStepList[_currentStepNumber].IsCurrentStep = true;
            // Make the steps before the current step show the checkbox (as they have been passed)
            for (int i = 0; i < _currentStepNumber; ++i) 
            {
                _CurrentStepList[i].IsPassed = true;
            }
            // we are using currentStepNumber, but this might break in some reason
            if (_CurrentStepList[_currentStepNumber].SubStepPages != null)
            {
                _CurrentStepList[_currentStepNumber].SubStepPages[_currentSubStepNumber].IsCurrentStep = true;
                _CurrentStepList[_currentStepNumber].ShowStepItem = Visible;
                // There will be always at least one sub step for a main step has sub steps
                foreach (StepPageItem sub in _CurrentStepList[_currentStepNumber].SubStepPages)
                {
                    sub.ShowStepItem = Visible;
                    if (sub.IsCurrentStep)
                    {
                        setCurrentIndicator = true;
                    }
                    if (!setCurrentIndicator)
                    {
                        sub.IsPassed = true;
                    }
                }
                return _CurrentStepList[_currentStepNumber].SubStepPages[_currentSubStepNumber].StepPageLocation;
            }
            return _CurrentStepList[_currentStepNumber].StepPageLocation;
        }
        #endregion //private new
    }
}
