using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml.Linq;
using Installer.InstallerUtil;
using System.Diagnostics.CodeAnalysis;

namespace Installer
{
    /// <summary>
    /// Interaction logic for IonWebConfigPage.xaml
    /// </summary>
    public partial class IonWebConfigPage : Page, IPageInFrame
    {
        /// <summary>
        /// Pipe-separated list of virtual roots the user may not choose; empty means no names are
        /// rejected.
        /// </summary>
        string invalidURLs = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="IonWebConfigPage"/> class
        /// </summary>
        public IonWebConfigPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called when page is initialized
        /// </summary>
        /// <param name="sender">object represents sender</param>
        /// <param name="e">holds information of routed event</param>
        private void Page_Initialized(object sender, EventArgs e)
        {
            GlobalPropertyStore tempGP = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
             
             //Help UI refresh with the data context
            this.DataContext = tempGP;
            WebURL.Inlines.Clear();
            WebURL.Inlines.Add(new Run("http://" + System.Environment.MachineName + "/"));
            WebURL.Inlines.Add(new Bold(new Run(tempGP.GlobalVirtualRoot)));

            Window1 mainWindow = (Window1)System.Windows.Application.Current.MainWindow;

            // get the pageConfig from MainWindow
            XElement pageConfig = mainWindow.PageConfig("IonWebConfigPage");

            //Check to see if there is there is a list configured to validate 
            try
            {
                // A missing page configuration throws here and is only logged, leaving invalidURLs
                // empty.
                if (pageConfig.Element("InvalidURLs") != null)
                {
                    invalidURLs = pageConfig.Element("InvalidURLs").Value; 
                }
                
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Warn, ex, "IonWebConfigPage.Page_Initialized encountered a problem");
            }
            
        }

        public bool VerifyInputValue()
        {
            GlobalPropertyStore tempGP = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            //Verify virtual root
            if (string.IsNullOrEmpty(tempGP.GlobalVirtualRoot))
            {
                ToolTipFunctions.ShowToolTipsOnDemand(this.VirtualRoot, LocalizationString.GetGeneralString("PleaseInputValidVirRoot"), 3, "Right");
                return false;
            }

            // Only letters and digits are accepted, so separators, spaces and dots are all
            // rejected.
            foreach (char checkVirRoot in tempGP.GlobalVirtualRoot.ToCharArray())
            {
                if (!char.IsLetterOrDigit(checkVirRoot))
                {
                    ToolTipFunctions.ShowToolTipsOnDemand(this.VirtualRoot, LocalizationString.GetGeneralString("PleaseInputValidVirRoot"), 3, "Right");
                    return false;
                }
            }

            if (invalidURLs != string.Empty)
            {
                foreach (string url in invalidURLs.Split(new char[] { '|' }))
                {
                    // Comparison ignores case, e.g. "ion" is rejected when the list holds "ION".
                    if (tempGP.GlobalVirtualRoot.ToUpperInvariant() == url.ToUpperInvariant())
                    {
                        ToolTipFunctions.ShowToolTipsOnDemand(this.VirtualRoot, LocalizationString.GetGeneralString("PleaseInputValidVirRoot"), 3, "Right");
                        return false;
                    }
                }
            }

            return true;
        }

        #region implementation of IPageInFrame
        /// <summary>
        /// called by Window.MainWindow when user wants to execute back page
        /// </summary>
        /// <returns>boolean value to indicate outcome</returns>
        public bool CanExecuteBackPage()
        {
            return true;
        }

        /// <summary>
        /// called by Window.MainWindow when user wants to execute next page
        /// </summary>
        /// <returns>boolean value to indicate outcome</returns>
        public bool CanExecuteNextPage()
        {
            // Navigation forward is blocked until the virtual root passes every check; each
            // failure shows the same tooltip.
            return this.VerifyInputValue();
        }

        /// <summary>
        /// called by Window.MainWindow when user has pressed Cancel
        /// </summary>
        /// <returns>boolean value to indicate outcome.</returns>
        public bool CanCancel()
        {
            return true;
        }

        /// <summary>
        /// called to get resource defined in current XAML
        /// </summary>
        /// <param name="resourceObject">object used to specify resource we are interested in</param>
        /// <returns>required resource object</returns>
        public object GetResource(object resourceObject)
        {
            object requiredResourceObject = null;

            try
            {
                requiredResourceObject = FindResource(resourceObject);
            }
            catch
            {
            }

            return requiredResourceObject;
        }

        #endregion

        /// <summary>
        /// TextChanged event handler for virtual root text box
        /// </summary>
        /// <param name="sender">Sent by user</param>
        /// <param name="e">Contains event data</param>
        private void VirtualRoot_TextChanged(object sender, TextChangedEventArgs e)
        {            
            WebURL.Inlines.Clear();
            WebURL.Inlines.Add(new Run("http://" + System.Environment.MachineName + "/"));
            WebURL.Inlines.Add(new Bold(new Run(VirtualRoot.Text)));            
        }
    }

    /// <summary>
    /// Opens a tooltip on a control at once and closes it when the control gains focus or when the
    /// timer first fires, whichever comes first.
    /// </summary>
    public class ToolTipFunctions
    {
        public static void ShowToolTipsOnDemand(FrameworkElement control, string content, int timeSec, string position)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }

            ToolTip tt = new ToolTip();
            tt.Content = content;
            // The tooltip is attached to the control, so it stays assigned after it closes.
            control.ToolTip = tt;
            tt.PlacementTarget = control;

            switch (position)
            {
                case "Right":
                    tt.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
                    break;
                case "Left":
                    tt.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
                    break;
                case "Center":
                    tt.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
                    break;
                case "Top":
                    tt.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                    break;
                case "Bottom":
                    tt.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    break;
                // An unknown position is logged and falls back to Right rather than failing.
                default:
                    InstallerUtil.GlobalLog.LogError("ShowToolTipsOnDemand called with wrong parameters. tips is {0}", content);
                    tt.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
                    break;
            }

            tt.IsOpen = true;
          
            //Event handle to see if it's supposed to be earlier. It removes itself once run.
            RoutedEventHandler closeOnFocus = null;
            closeOnFocus = (sender, eventArgs) =>
            {
                control.GotFocus -= closeOnFocus;
                if (tt != null)
                {
                    tt.IsOpen = false;
                    tt = null;
                }
            };
            control.GotFocus += closeOnFocus;

            // timeSec is whole seconds; the timer starts immediately because IsEnabled is set.
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer()
            {
                Interval = new TimeSpan(0, 0, timeSec),
                IsEnabled = true
            };

            timer.Tick += new EventHandler((timerSender, timerArgs) =>
            {
                // The first tick stops the timer and removes the focus handler.
                ((System.Windows.Threading.DispatcherTimer)timerSender).Stop();
                control.GotFocus -= closeOnFocus;
                if (tt != null) { tt.IsOpen = false; tt = null; timer = null; }
            });
        }
    }
}
