using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Installer.InstallerUtil;

namespace Installer.SetupInfoInnerPages
{
    /// <summary>
    /// Interaction logic for GetCredentialsPage1.xaml
    /// </summary>
    public partial class GetCredentialsPage1 : Page, IPageInFrame
    {
        /// <summary>
        /// pageName default value is "GetCredentialsPage1"
        /// </summary>
        private string pageName = "GetCredentialsPage1";

        /// <summary>
        /// xmlPageConfig refers to the config for this page.
        /// </summary>
        private XElement xmlPageConfig;

        /// <summary>
        /// Initializes a new instance of the GetCredentialsPage1 class.
        /// </summary>
        public GetCredentialsPage1()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// function to initialize the page
        /// </summary>
        /// <param name="sender">sender argument</param>
        /// <param name="e">event argument</param>
        private void Page_Initialized(object sender, EventArgs e)
        {
            // Config attributes override the resource string defaults set just below; missing
            // elements or attributes keep those defaults.
            Window1 topWin = (Window1)Application.Current.MainWindow;
            this.xmlPageConfig = topWin.PageConfig(this.pageName);

            GlobalPropertyStore gp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            this.DataContext = gp;

            this.title.Text = InstResources.ResourceStrings.UserCredentials; 
            this.caption.Text = InstResources.ResourceStrings.GetTheUserCredentials; 
            this.field1.Text = InstResources.ResourceStrings.UserName; 
            this.field2.Text = InstResources.ResourceStrings.Password;
            if (this.xmlPageConfig != null)
            {
                XElement element = this.xmlPageConfig.Element("Text");
                if (element != null)
                {
                    if (element.Attribute("Title") != null)
                    {
                        this.title.Text = element.Attribute("Title").Value;
                    }

                    if (element.Attribute("Caption") != null)
                    {
                        this.caption.Text = element.Attribute("Caption").Value;
                    }

                    if (element.Attribute("Field1") != null)
                    {
                        this.field1.Text = element.Attribute("Field1").Value;
                    }

                    if (element.Attribute("Field2") != null)
                    {
                        this.field2.Text = element.Attribute("Field2").Value;
                    }
                }
            }

            try
            {
                // Null values become empty strings so the binding and the checks below see a
                // string.
                if (gp.GlobalUserName1 == null)
                {
                    gp.GlobalUserName1 = string.Empty;
                    gp.GlobalUserPassword1 = string.Empty;
                }
            }
            catch 
            {
                this.UserName1.Text = string.Empty;
                this.Password1.Password = string.Empty;
            }
        }

        /// <summary>
        /// function to verify input value 
        /// </summary>
        /// <returns>returns true if verified successfully</returns>
        public bool VerifyInputValue()
        {
            bool ret = true;

            GlobalPropertyStore gp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            // An empty name and an empty password are both reported, so the user sees every
            // missing field at once.
            if (string.IsNullOrEmpty(gp.GlobalUserName1))
            {
                ret = false;
                ToolTipFunctions.ShowToolTipsOnDemand(this.UserName1, LocalizationString.GetGeneralString("PleaseInputValidUserName"), 3, "Right");
            }

            if (string.IsNullOrEmpty(gp.GlobalUserPassword1))
            {
                ret = false;
                // The tooltip is shown for 3 units at the right of the field.
                ToolTipFunctions.ShowToolTipsOnDemand(this.Password1, "Please enter a valid Password", 3, "Right");
            }

            return ret;
        }

        /// <summary>
        /// validates the return value
        /// </summary>
        /// <returns>returns true if validated successfully</returns>
        public bool CanExecuteBackPage()
        {
            return true;
        }

        /// <summary>
        /// validates the return value
        /// </summary>
        /// <returns>returns true if validated successfully</returns>
        public bool CanExecuteNextPage()
        {
            GlobalPropertyStore gp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            // PasswordBox.Password cannot be bound, so the password is copied into the store
            // before it is checked.
            gp.GlobalUserPassword1 = this.Password1.Password;
            return this.VerifyInputValue();
        }

        /// <summary>
        /// validates the return value
        /// </summary>
        /// <returns>returns true if validated successfully</returns>
        public bool CanCancel()
        {
            return true;
        }

        /// <summary>
        /// Find the resource and return if its found.
        /// </summary>
        /// <param name="resourceObject">resourceObject argument</param>
        /// <returns>returns the resource found</returns>
        public object GetResource(object resourceObject)
        {
            // Returns null when the resource is not found, because FindResource throws in that
            // case and the exception is caught.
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
    }
}
