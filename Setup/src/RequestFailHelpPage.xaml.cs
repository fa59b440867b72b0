/*
 * Shows the details of a failed request and offers two actions: opening the setup log and copying
 * the failure reason to the clipboard. ShowErrorLog fills the name and reason fields from a
 * RequestResult. The log button tries the log viewer in the setup folder, then by bare name, then
 * opens the log file itself, logging each failure along the way.
 */
namespace Installer
{
    using Installer.InstallerUtil;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Interaction logic for RequestFailHelpPage.xaml
    /// </summary>
    public partial class RequestFailHelpPage : Page
    {
        /// <summary>
        /// Set by ShowErrorLog to the full XML text of the failed request element.
        /// </summary>
        private string fullReturnXmlString;

        public RequestFailHelpPage()
        {
            InitializeComponent();
        }

        public void ShowErrorLog ( RequestResult requestResult )
        {
            // A null result leaves the fields as they were.
            if( requestResult == null )
                return;

            // A missing Name attribute shows an empty name instead of throwing, and a null Reason
            // shows as empty text.
            RequestName.Text = ( requestResult.RequestElement.Attribute( "Name" )==null)?string.Empty: requestResult.RequestElement.Attribute( "Name" ).Value;
            Reason.Text = requestResult.Reason ?? string.Empty;
            fullReturnXmlString = requestResult.RequestElement.ToString();
        }

        private void Button_Click_1 ( object sender, RoutedEventArgs e )
        {
            string setupPath = ((GlobalPropertyStore)Application.Current.Properties["GlobalProp"]).GlobalSetupPath;

            try
            {
                // First attempt: LogViewer.exe in the setup folder, given /E and the quoted log
                // file name.
                Process.Start(setupPath + "\\" + "LogViewer.exe", "/E \"" + InstallerUtil.GlobalLog.GetLogFileName() + "\"");
            }
            catch (Win32Exception w32Exception)
            {
                // Only a Win32Exception, such as the executable not being found, leads to the
                // fallbacks; other exceptions from the first Process.Start are not caught here.
                GlobalLog.Log(GlobalLog.LogLevel.WARNING, w32Exception, "Could not start log viewer at location '{0}'. ", setupPath);

                try
                {
                    // Second attempt starts the viewer by bare name, with no folder, so it is
                    // looked up from the working directory.
                    Process.Start("LogViewer.exe", "/E \"" + InstallerUtil.GlobalLog.GetLogFileName() + "\"");
                }
                catch (Exception ex)
                {
                    GlobalLog.Log(GlobalLog.LogLevel.WARNING, ex, "Could not start log viewer at working directory.");
                    // Quoted so a log path containing spaces is passed as a single argument; a
                    // failure here is only logged.
                    try
                    {
                        Process.Start("\"" + InstallerUtil.GlobalLog.GetLogFileName() + "\"");
                    }
                    catch (Exception openException)
                    {
                        GlobalLog.Log(GlobalLog.LogLevel.WARNING, openException, "Could not open the log file.");
                    }
                }
            }



        }

        private void Button_Click ( object sender, RoutedEventArgs e )
        {
            string data=Reason.Text;

            // Clipboard access can fail while another process holds the clipboard open, so the
            // copy is tried up to 10 times, 10 ms apart, returning on the first success.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    Clipboard.SetData(DataFormats.Text, data);
                    return;
                }
                catch { /* In case of a sporadic clipboard set error, keep retrying to see if it's recoverable. */ }

                Thread.Sleep(10);
            }

            // A final attempt outside the loop lets its exception be logged instead of swallowed.
            try
            {
                Clipboard.SetData(DataFormats.Text, data);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "RequestFailHelpPage encountered an error copying to clipboard");
            }
        }
    }
}
