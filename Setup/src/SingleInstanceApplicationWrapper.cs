/*
 * Starts the WPF installer through the Visual Basic application framework so that only one copy
 * runs at a time. Main runs the wrapper, and the first launch goes through OnStartup, which
 * creates the WPF App and runs it until it exits. A later launch is routed to
 * OnStartupNextInstance in the running process, which brings the installer window to the front.
 * Errors go to the installer log or to the Windows Application event log, and Main shows an error
 * box for any exception that reaches it.
 */
using System;
using System.Diagnostics;
using System.Security.Permissions;
using InstResources;
using VisualBasic = Microsoft.VisualBasic;

namespace Installer
{
    class SingleInstanceApplicationWrapper : VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        private const string ApplicationLogMessageSource = "SingleInstanceApplicationWrapper";
        private const string ApplicationLogMessageTargetLog = "Application";
        /// <summary>
        /// Set only in OnStartup. OnStartupNextInstance reads its MainWindow.
        /// </summary>
        private App _mainInstallerApplication;
        
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Invoke our derived class
                SingleInstanceApplicationWrapper wrapper = new SingleInstanceApplicationWrapper();

                // Run does not return until OnStartup has finished. An exception rethrown from
                // OnStartup lands in the catch below.
                wrapper.Run(args);
            }
            catch (Exception ex)
            {
                // As in OnUnhandledException, a logging failure does not stop the error dialog.
                try
                {
                    WriteErrorToApplicationLog(string.Format("Main() encountered a problem: {0}", ex));
                }
                catch (Exception)
                {
                }

                // Application.Current is null when the failure came before App was created. In
                // that case no product title is available and the box has no caption text.
                GlobalPropertyStore globalProp = (GlobalPropertyStore)System.Windows.Application.Current?.Properties["GlobalProp"];
                System.Windows.MessageBox.Show(
                    ResourceStrings.installerEncounteredError,
                    globalProp?.GlobalBrandProductTitle,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
            }
        }

        public SingleInstanceApplicationWrapper()
        {
            // In single-instance mode the framework routes a second launch to
            // OnStartupNextInstance of the first process instead of starting another installer.
            IsSingleInstance = true;
        }

        protected override bool OnUnhandledException(
            VisualBasic.ApplicationServices.UnhandledExceptionEventArgs e)
        {
            try
            {
                // Log unhandled exception.
                WriteErrorToApplicationLog(string.Format("Caught Unhandled Exception: {0}", e.Exception));
            }
            catch (Exception)
            {
            }

            // Logging errors are swallowed so they cannot replace the original exception before
            // the base handler decides its outcome.
            return base.OnUnhandledException(e);
        }

        /// <summary>
        /// Invoked when the application is first brought up, and no previous
        /// instance exists.
        /// </summary>
        protected override bool OnStartup(
            VisualBasic.ApplicationServices.StartupEventArgs eventArgs)
        {
            try
            {
                Console.WriteLine(InstResources.ResourceStrings.FirstInstance);
                _mainInstallerApplication = new App();
                _mainInstallerApplication.InitializeComponent();
                // Run does not return until the WPF application shuts down, so the installer's
                // whole lifetime passes inside this call.
                _mainInstallerApplication.Run();
            }
            catch (System.Exception ex)
            {
                try
                {
                    if (ex != null)
                    {
                        InstallerUtil.GlobalLog.Log(ApplicationLogMessageTargetLog, InstallerUtil.GlobalLog.LogLevel.Error, string.Format("An unhandled exception occurred. {0}", ex));
                    }
                    else
                    {
                        InstallerUtil.GlobalLog.Log(ApplicationLogMessageTargetLog, InstallerUtil.GlobalLog.LogLevel.Error, "An unhandled exception occurred. The exception object was null.");
                    }
                }
                catch (Exception exception)
                {
                    WriteErrorToApplicationLog("Could not write to install log: " + exception);
                }

                // Rethrown after logging so that Main can report it to the user.
                throw;
            }

            // Returning false tells the framework not to go on to its own Windows Forms run loop,
            // since the WPF application has already finished.
            return false;
        }

        protected override void OnStartupNextInstance(
            VisualBasic.ApplicationServices.StartupNextInstanceEventArgs eventArgs)
        {
            try
            {
                Console.WriteLine(InstResources.ResourceStrings.InstanceRunning);

                // Bring window to top
                var mainWindow = _mainInstallerApplication.MainWindow;
                // Setting Topmost and clearing it again around Activate raises the window above
                // others without leaving it pinned on top.
                mainWindow.Topmost = true;
                mainWindow.Activate();
                mainWindow.Topmost = false;
            }
            catch (Exception ex)
            {
                WriteErrorToApplicationLog(string.Format("OnStartupNextInstance() encountered a problem: {0}", ex));
            }

            // The base call runs after the attempt to raise the window, even when that attempt
            // failed.
            base.OnStartupNextInstance(eventArgs);
        }

        private static void WriteErrorToApplicationLog(string errorMessage)
        {
            // Creating an event source needs rights a normal user may lack, so this can throw.
            // Main and OnUnhandledException catch that.
            if (!EventLog.SourceExists(ApplicationLogMessageSource))
            {
                EventLog.CreateEventSource(ApplicationLogMessageSource, ApplicationLogMessageTargetLog);
            }

            EventLog.WriteEntry(ApplicationLogMessageSource, errorMessage, EventLogEntryType.Error);
        }
    }
}
