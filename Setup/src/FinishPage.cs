/*
 * Finishes the installer wizard. On initialization it reads this page's XML config and the shared
 * GlobalPropertyStore, and it locks the navigation buttons so that only Close remains. It then
 * picks which texts and which web link to show, moves the current setup log into a log folder, and
 * copies the log viewer and its icon beside it. Clicking Close runs an optional configured
 * post-launch command and then closes the main window. The two link handlers depend on
 * Page_Initialized having already moved the log and set webUrl and appendVRoot.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml.Linq;
using System.IO;
using Path = System.IO.Path;
using System.Reflection;
using Installer.InstallTools;
using System.Diagnostics.CodeAnalysis;

namespace Installer
{
    /// <summary>
    /// Interaction logic for FinishPage.xaml
    /// </summary>
    public partial class FinishPage : Page, IPageInFrame
    {
        /// <summary>
        /// Images resource folder name.
        /// </summary>
        const string ImagesDirectoryName = "Images";

        /// <summary>
        /// Icon file name.
        /// </summary>
        const string IconFileName = "Icon.ico";

        /// <summary>
        /// Log viewer file name.
        /// </summary>
        const string LogViewerFileName = "LogViewer.exe";

        /// <summary>
        /// Key passed to Window1.PageConfig to select this page's XML element.
        /// </summary>
        private const string pageName = "FinishPage";
        /// <summary>
        /// store page configuration
        /// </summary>
        private XElement pageConfig = null;

        /// <summary>
        /// Base URL from the WebLink element's Url attribute. It stays empty when that attribute is
        /// absent, so the browser is then given only the virtual root, or nothing at all.
        /// </summary>
        private string webUrl = string.Empty;
        private bool appendVRoot = true;

            /// <summary>
            /// Initializes a new instance of the <see cref="FinishPage"/> class
            /// </summary>
            public FinishPage()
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
            // The cast assumes the main window is a Window1; any other window type throws
            // InvalidCastException here.
            Window1 mainWindow = (Window1)System.Windows.Application.Current.MainWindow;

            // get the pageConfig from MainWindow
            pageConfig = mainWindow.PageConfig(pageName);

            // load back, next buttons
            ButtonPanel bPanel = (ButtonPanel)mainWindow.ButtonFrame.Content;

            // Matches CanExecuteBackPage, which also refuses to go back.
            bPanel.BackButton.IsEnabled = false;
            // The Next button now acts as Close, and its click reaches CanExecuteNextPage.
            bPanel.SetNextText("Close");

            ((App)Application.Current).RemoveSavedStatus();

            // Hidden only. CanCancel can still be reached through the interface.
            bPanel.CancelButton.Visibility = Visibility.Hidden;

            // Every handler on this page reads the shared store from Application.Properties under
            // "GlobalProp". If that entry is missing, the cast gives null and the first member
            // access throws.
            GlobalPropertyStore tempGP = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];

            // The link text defaults to the virtual root. A WebLink DisplayName attribute below
            // replaces it.
            WebAppText.Text = tempGP.GlobalVirtualRoot;

            // The reboot notice needs all three conditions. A value that Convert.ToBoolean cannot
            // read throws a FormatException, and nothing here catches it.
            if ((tempGP.CustomPropertiesDictionary != null) && (tempGP.CustomPropertiesDictionary.ContainsKey("Custom_globalRebootRequired")) && (Convert.ToBoolean(tempGP.CustomPropertiesDictionary["Custom_globalRebootRequired"])))
            {
                this.tbFinishTextReboot.Visibility = Visibility.Visible;
            }

            // Hides the web link area when the current setup type matches the pipe-separated list,
            // before the WebLink config is read.
            if (tempGP.IsCurrentSetupType("Database|DbServer|Client|ReportingClient|Secondary|Backup|BackupFiles|BackupDatabase|Restore|RestoreFiles|RestoreDatabase|ExportSubscriptions|ImportSubscriptions"))
            {
                this.WebGrid.Visibility = Visibility.Hidden;
            }

            // The WebLink rules work like this. With no element, or no Show attribute, the grid
            // stays as set above. A Show value other than "true" hides it. Show="true" never makes
            // visible a grid that was already hidden above.
            XElement weblinkConfiguration = this.pageConfig.Element("WebLink");
            if (weblinkConfiguration != null)
            {
                XAttribute showAttribute = weblinkConfiguration.Attribute("Show");
                if (showAttribute != null)
                {
                    if (showAttribute.Value.ToUpperInvariant() != "TRUE")
                    {
                        WebGrid.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        XAttribute urlAttribute = weblinkConfiguration.Attribute("Url");
                        XAttribute appendAttribute = weblinkConfiguration.Attribute("AppendVirtualRoot");
                        XAttribute displayAttribute = weblinkConfiguration.Attribute("DisplayName");

                        if (urlAttribute != null)
                        {
                            webUrl = urlAttribute.Value;
                        }

                        if ((appendAttribute != null) && (appendAttribute.Value.ToUpperInvariant() == "FALSE"))
                        {
                            appendVRoot = false;
                        }

                        if (displayAttribute != null)
                        {
                            WebAppText.Text = displayAttribute.Value;
                        }
                    }
                }
            }

            // Only the file name of the current log is kept, and it is joined to the new folder
            // below.
            string currentLogFile = InstallerUtil.GlobalLog.GetLogFileName();
            var fileName = Path.GetFileName(currentLogFile);
            var logFolderName = string.Empty;

            if (!string.IsNullOrWhiteSpace(tempGP.GlobalProgramFileFolder))
            {
                // The folder name is built by plain concatenation. For example, "D:\App" gives
                // "D:\App\SetupLogs\".
                logFolderName = tempGP.GlobalProgramFileFolder + "\\SetupLogs\\";
            }
            else
            {
                // This falls back to the system drive root, so "%SystemDrive%" expanding to "C:"
                // gives "C:\".
                logFolderName = Environment.ExpandEnvironmentVariables("%SystemDrive%") + "\\";
            }

            // This is an ordinal, case-sensitive substring test. Only the four setup types listed
            // here get their own texts. Any other type keeps the texts defined in the page markup,
            // with the generic finish text collapsed.
            if (tempGP.GlobalBrandProductName.Contains("Side By Side"))
            {
                this.tbFinishText.Visibility = Visibility.Collapsed;

                if (tempGP.IsCurrentSetupType("Restore"))
                {
                    this.tbSuccess.Text = InstResources.ResourceStrings.Yourrestoreprocesscompletesuccessfully;
                    this.tbSummary.Text = InstResources.ResourceStrings.Summaryoftherestorehasbeensavedhere;
                    this.tbLogs.Text = InstResources.ResourceStrings.Restorelogs;
                }
                else if (tempGP.IsCurrentSetupType("Backup"))
                {
                    this.tbSuccess.Text = InstResources.ResourceStrings.Yourbackupprocesscompletesuccessfully;
                    this.tbSummary.Text = InstResources.ResourceStrings.Summaryofthebackuphasbeensavedhere;
                    this.tbLogs.Text = InstResources.ResourceStrings.Backuplogs;
                }
                else if (tempGP.IsCurrentSetupType("ExportSubscriptions"))
                {
                    this.tbSuccess.Text = InstResources.ResourceStrings.Yourexportprocesscompletesuccessfully;
                    this.tbSummary.Text = InstResources.ResourceStrings.Summaryoftheexporthasbeensavedhere;
                    this.tbLogs.Text = InstResources.ResourceStrings.Exportlogs;
                }
                else if (tempGP.IsCurrentSetupType("ImportSubscriptions"))
                {
                    this.tbSuccess.Text = InstResources.ResourceStrings.Yourimportprocesscompletesuccessfully;
                    this.tbSummary.Text = InstResources.ResourceStrings.Summaryoftheimporthasbeensavedhere;
                    this.tbLogs.Text = InstResources.ResourceStrings.Importlogs;
                }
            }

            // hide the text if configured to do so
            var hideTextConfiguration = this.pageConfig.Element("HideText");
            // The flag stays false when the element is missing or empty, or when its value is not
            // "true" or "false" in some letter case. This step can only collapse the text, never
            // show it again.
            var hideTextFlag = false;
            if (hideTextConfiguration != null)
            {
                if (!string.IsNullOrEmpty(hideTextConfiguration.Value))
                {
                    bool.TryParse(hideTextConfiguration.Value, out hideTextFlag);
                }

                if (hideTextFlag)
                {
                    this.tbFinishText.Visibility = Visibility.Collapsed;
                }
            }

            // CreateDirectory also creates any missing parent folders, such as SetupLogs under a
            // program folder that does not exist yet.
            if (!Directory.Exists(logFolderName))
            {
                Directory.CreateDirectory(logFolderName);
            }

            // File.Move throws when the source is missing or a file with the same name already
            // exists at the destination. Nothing here catches that, so the log viewer would then
            // not be deployed.
            File.Move(currentLogFile, logFolderName + fileName);
            
            // Puts the viewer and its icon into the same folder as the moved log.
            DeployLogViewer(tempGP, logFolderName);
        }

        /// <summary>
        /// Execute DeployLogViewer Setup Action
        /// </summary>
        /// <param name="globalProp">Global property object</param>
        /// <param name="destinationFolder">Full path to install folder.</param>
        private static void DeployLogViewer(GlobalPropertyStore globalProp, string destinationFolder)
        {
            // Every failure is logged and swallowed so that the page still appears. A failure
            // after the first copy leaves the viewer without its icon.
            try
            {
                var logViewerPath = Path.Combine(destinationFolder, LogViewerFileName);
                var sourceLogViewerPath = Path.Combine(globalProp.GlobalSetupPath, LogViewerFileName);

                // Overwriting with File.Copy fails on a read-only destination, so the attribute is
                // cleared first.
                if (File.Exists(logViewerPath))
                {
                    RemoveReadonlyAttribute(logViewerPath);
                }

                File.Copy(sourceLogViewerPath, logViewerPath, true);

                // Recreates the source's Images\Icon.ico layout under the destination folder.
                if (!Directory.Exists(Path.Combine(destinationFolder, ImagesDirectoryName)))
                {
                    Directory.CreateDirectory(Path.Combine(destinationFolder, ImagesDirectoryName));
                }

                var iconPath = Path.Combine(destinationFolder, ImagesDirectoryName, IconFileName);

                if (File.Exists(iconPath))
                {
                    RemoveReadonlyAttribute(iconPath);
                }

                // The icon source is "<setup path>\Images\Icon.ico". The destination is
                // overwritten when it exists.
                File.Copy(Path.Combine(globalProp.GlobalSetupPath, ImagesDirectoryName, IconFileName), iconPath, true);
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "FinishPage.DisplayLogViewer encountered a problem");

            }
        }

        /// <summary>
        /// Removes read only attribute from file.
        /// </summary>
        /// <param name="fileName">Full file path.</param>
        private static void RemoveReadonlyAttribute(string fileName)
        {
            // Errors are logged and not rethrown. The caller's following File.Copy may then fail
            // and is logged by the caller.
            try
            {
                FileInfo fileInfo = new FileInfo(fileName);
                if (fileInfo.IsReadOnly)
                {
                    // Setting the attributes to Normal clears every attribute on the file, not
                    // only ReadOnly.
                    fileInfo.Attributes = FileAttributes.Normal;
                }
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "FinishPage.RemoveReadonlyAttribute encountered a problem");
            }
            
        }
        /// <summary>
        /// called when clicking on Next button
        /// </summary>
        private void LaunchPostCommand()
        {
            try
            {
                // A command runs only when a PostLaunchCmd element has all three attributes:
                // Command, FromGlobalPath and SetupTypes. If any of them is missing, nothing
                // happens.
                XElement possibleCommand = pageConfig.Element("PostLaunchCmd");
                if (possibleCommand != null)
                {
                    XAttribute commandAttribute = possibleCommand.Attribute("Command");
                    XAttribute fromGlobalPath = possibleCommand.Attribute("FromGlobalPath");
                    XAttribute setupType = possibleCommand.Attribute("SetupTypes");
                    GlobalPropertyStore tempGP = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
                    if ((fromGlobalPath != null) && (commandAttribute != null) && (setupType != null))
                    {
                        string union_cmd;
                        if (fromGlobalPath.Value.ToUpperInvariant() == "TRUE")
                        {
                            // The command is built by plain concatenation with no separator.
                            // "D:\App" plus "\bin\tool.exe" gives "D:\App\bin\tool.exe".
                            union_cmd = tempGP.GlobalProgramFileFolder + commandAttribute.Value;
                        }
                        else
                        {
                            union_cmd = commandAttribute.Value;
                        }

                        // Each part of the current setup type is tested as a substring of the
                        // SetupTypes attribute. So a current type of "Backup" matches
                        // "BackupFiles", and an empty part from a stray '|' matches any value.
                        string[] applicableSetups = tempGP.GlobalSetupType.Split('|');
                        foreach (string aSetupType in applicableSetups)
                        {
                            if (setupType.Value.Contains(aSetupType))
                            {
                                // A relative command is taken from the Setup.exe folder; start
                                // failures are logged inside ExecuteCommand.
                                ExecuteCommand(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), union_cmd));
                                //Even If I find a matching setupType for a flow break out.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a null pageConfig, is logged, and the page still
                // closes afterwards.
                InstallerUtil.GlobalLog.LogError(ex, "FinishPage.LaunchPostCommand encountered a problem");
            }
        }

        /// <summary>
        /// execute command (used by LaunchPostCommand)
        /// </summary>
        /// <param name="command">the specified command to execute</param>
        private static void ExecuteCommand(string command)
        {
            try
            {
                // The whole string is passed as the file name. Any arguments written into the
                // Command attribute are not split off.
                System.Diagnostics.Process.Start(command);
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "FinishPage encountered a problem executing Post Launch Command: '{0}' ", command);
            }
        }

        /// <summary>
        /// Called when page is loaded.
        /// </summary>
        /// <param name="sender">Object represents sender.</param>
        /// <param name="e">Holds information of routed event.</param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // In admin mode the window closes as soon as the page loads. The log move in
            // Page_Initialized has already run by then, but the post-launch command never does.
            if (((Window1)System.Windows.Application.Current.MainWindow).IsAdminMode())
            {
               System.Windows.Application.Current.MainWindow.Close();            
            }
        }
        #region implementation of IPageInFrame
        /// <summary>
        /// Called when user wants to execute back page
        /// </summary>
        /// <returns>boolean value to indicate outcome</returns>
        public bool CanExecuteBackPage()
        {
            // The wizard can never go back from this page.
            return false;
        }

        /// <summary>
        /// Called when user wants to execute next page
        /// </summary>
        /// <returns>boolean value to indicate outcome</returns>
        public bool CanExecuteNextPage()
        {
            // The post command runs before the window closes. Returning false keeps the frame from
            // trying to navigate to another page.
            this.LaunchPostCommand();
            App.Current.MainWindow.Close();
            return false;
        }

        /// <summary>
        /// Called when user has pressed Cancel
        /// </summary>
        /// <returns>boolean value to indicate outcome.</returns>
        public bool CanCancel()
        {
            // Shuts down the whole application rather than only closing the window.
            Application.Current.Shutdown();
            
            return false;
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
                // FindResource throws for an unknown key. That exception is swallowed, so callers
                // get null instead.
                requiredResourceObject = FindResource(resourceObject);
            }
            catch
            {
            }

            return requiredResourceObject;
        }

        #endregion

        /// <summary>
        /// This is called when the user clicks on the hyper link and opens the setup log file.
        /// </summary>
        /// <param name="sender">Sent by user</param>
        /// <param name="e">Contains event data</param>
        private void SetupLog_Click(object sender, RoutedEventArgs e)
        {
            GlobalPropertyStore tempGP = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            // Rebuilds the same destination path that Page_Initialized used for File.Move, because
            // only the file name comes from the live log.
            var logFileName = string.Empty;

            if (!string.IsNullOrWhiteSpace(tempGP.GlobalProgramFileFolder))
            {
                logFileName = tempGP.GlobalProgramFileFolder + "\\SetupLogs\\" + Path.GetFileName(InstallerUtil.GlobalLog.GetLogFileName());
            }
            else
            {
                logFileName = Environment.ExpandEnvironmentVariables("%SystemDrive%") + "\\" + Path.GetFileName(InstallerUtil.GlobalLog.GetLogFileName());
            }

            var logViewerPath = tempGP.GlobalSetupPath;
            try
            {
                // The first attempt uses the viewer in the setup folder. The log path is quoted so
                // that spaces in it survive as a single argument.
                System.Diagnostics.Process.Start(logViewerPath + "\\LogViewer.exe", "\"" + logFileName + "\"");
            }
            catch (System.ComponentModel.Win32Exception viewerLocationEx)
            {
                // Only a Win32Exception, such as a missing executable, leads to the fallbacks.
                // Other exception types leave this handler.
                InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Warn, viewerLocationEx, "Could not start log viewer at location {0}", logViewerPath);

                try
                {
                    // Retries with the bare file name, which is resolved against the working
                    // directory and the search path.
                    System.Diagnostics.Process.Start(LogViewerFileName, "\"" + logFileName + "\"");
                }
                catch (Exception resolveViewerEx)
                {
                    InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Warn, resolveViewerEx, "Could not start log viewer at working directory.");
                    // The last resort opens the log through its shell file association. A failure
                    // here is not caught.
                    System.Diagnostics.Process.Start("\"" + logFileName + "\"");
                }
            }
        }

        /// <summary>
        /// This is called when the user clicks on the hyper link and launters the ION Web application.
        /// </summary>
        /// <param name="sender">Sent by user</param>
        /// <param name="e">Contains event data</param>
        private void VirtualDir_Click(object sender, RoutedEventArgs e)
        {
            GlobalPropertyStore tempGP = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            System.Diagnostics.ProcessStartInfo ps = new System.Diagnostics.ProcessStartInfo();
            // The browser is fixed to iexplore.exe, and the URL is passed to it as its argument.
            ps.FileName = "iexplore.exe";

            if (appendVRoot)
            {
                ps.Arguments = webUrl + tempGP.GlobalVirtualRoot;
            }
            else
            {
                ps.Arguments = webUrl;
            }

            System.Diagnostics.Process.Start(ps);
        }
    }
}
