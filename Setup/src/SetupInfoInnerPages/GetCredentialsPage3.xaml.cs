/*
 * Collects a third user name and password into the global property store during setup.
 * Page_Initialized loads this page's XML configuration, makes the store the data context, fills
 * labels from resource strings and then lets the config's Text element replace them. It also turns
 * a null name into empty credentials. On Next, the password box's text is copied into the store,
 * and VerifyInputValue checks the stored name and password. The name reaches the store through the
 * page's binding, since it is never copied from the textbox in this code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Installer.InstallerUtil;
using System.Xml.Linq;

namespace Installer.SetupInfoInnerPages
{
    /// <summary>
    /// Interaction logic for GetCredentialsPage3.xaml
    /// </summary>
    public partial class GetCredentialsPage3 : Page, IPageInFrame
    {
        private string pageName = "GetCredentialsPage3";
        private XElement xmlPageConfig = null;

        public GetCredentialsPage3()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, System.EventArgs e)
        {
            //Get the xml configuration for this page
            Window1 window1 = (Window1)Application.Current.MainWindow;
            xmlPageConfig = window1.PageConfig(pageName);

            //Get the global class instance. It contains the global variables and interfaces.
            GlobalPropertyStore GlobalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            //Set the data context to the global class instance
            this.DataContext = GlobalProp;

            //Initialize the child's message 1
            GlobalProp.GlobalPropChangedEvent += new System.EventHandler<Installer.InstallerUtil.XElementArgs>(
                delegate (object Sender, Installer.InstallerUtil.XElementArgs args)
                {
                });//End of GlobalPropertyStore Event handler registration

            //Init page resources
            title.Text = InstResources.ResourceStrings.UserCredentials3;
            // Defaults come from resource strings, so a configuration without some attributes
            // still shows a label for each field.
            caption.Text = InstResources.ResourceStrings.GetTheUserCredentials3;
            field1.Text = InstResources.ResourceStrings.UserName3;
            field2.Text = InstResources.ResourceStrings.Password3;

            //Init configurable UI strings
            if (xmlPageConfig != null)
            {
                // Each of the Title, Caption, Field1 and Field2 attributes of the Text element
                // overrides only its own label when present.
                XElement uiStrings = xmlPageConfig.Element("Text");
                if (uiStrings != null)
                {
                    if (uiStrings.Attribute("Title") != null)
                    {
                        title.Text = uiStrings.Attribute("Title").Value;
                    }

                    if (uiStrings.Attribute("Caption") != null)
                    {
                        caption.Text = uiStrings.Attribute("Caption").Value;
                    }

                    if (uiStrings.Attribute("Field1") != null)
                    {
                        field1.Text = uiStrings.Attribute("Field1").Value;
                    }

                    if (uiStrings.Attribute("Field2") != null)
                    {
                        field2.Text = uiStrings.Attribute("Field2").Value;
                    }
                }
            }

            try
            {
                // Only a null name triggers the reset, so credentials kept from an earlier visit
                // are left intact. A failure reading the store clears the two input controls
                // instead.
                if (GlobalProp.GlobalUserName3 == null)
                {
                    GlobalProp.GlobalUserName3 = string.Empty;
                    GlobalProp.GlobalUserPassword3 = string.Empty;
                }
            }
            catch
            {
                UserName3.Text = string.Empty;
                Password3.Password = string.Empty;
            }
        }

        /// <summary>
        /// The name and password are checked separately so that each empty value gets its own
        /// tooltip. A single failure makes the whole result false.
        /// </summary>
        public bool VerifyInputValue()
        {
            bool result = true;
            GlobalPropertyStore GlobalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            if (string.IsNullOrEmpty(GlobalProp.GlobalUserName3))
            {
                result = false;
                ToolTipFunctions.ShowToolTipsOnDemand(UserName3, LocalizationString.GetGeneralString("PleaseInputValidUserName"), 3, "Right");
            }

            if (string.IsNullOrEmpty(GlobalProp.GlobalUserPassword3))
            {
                result = false;
                ToolTipFunctions.ShowToolTipsOnDemand(Password3, "Please enter a valid password", 3, "Right");
            }

            return result;
        }

        public bool CanExecuteBackPage()
        {
            return true;
        }

        public bool CanExecuteNextPage()
        {
            //Save password
            GlobalPropertyStore GlobalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            // Copying first matters because the password reaches the store only here. Verification
            // then sees what is currently in the box.
            GlobalProp.GlobalUserPassword3 = Password3.Password;

            return (VerifyInputValue());
        }

        public bool CanCancel()
        {
            return true;
        }

        public object GetResource(object resourceObject)
        {
            object ret = null;
            try
            {
                // FindResource throws for an unknown key, so this returns null in that case.
                ret = FindResource(resourceObject);
            }
            catch
            {
                // ignored
            }
            return ret;
        }
    }
}
