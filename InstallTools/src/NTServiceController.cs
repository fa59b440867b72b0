using System;
using System.Linq;
using System.ServiceProcess;

namespace Installer.InstallTools
{
    /// <summary>
    /// Starts, stops and looks up Windows services through the service control manager. The
    /// start/stop methods return null on success, else the error text.
    /// </summary>
    public class NTServiceController
    {
        public string StartServiceWithTimeout(string serviceName, int timeoutSeconds)
        {
            return ChangeStatus(serviceName, timeoutSeconds, ServiceControllerStatus.Running, c => c.Start());
        }

        public string StopServiceWithTimeout(string serviceName, int timeoutSeconds)
        {
            return ChangeStatus(serviceName, timeoutSeconds, ServiceControllerStatus.Stopped, c => c.Stop());
        }

        public string RestartServiceWithTimeout(string serviceName, int timeoutSeconds)
        {
            return StopServiceWithTimeout(serviceName, timeoutSeconds) ?? StartServiceWithTimeout(serviceName, timeoutSeconds);
        }

        /// <summary>
        /// Service names are case-insensitive on Windows.
        /// </summary>
        public bool ServiceExists(string serviceName)
        {
            return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Splits a command line into the executable (Item1, quotes kept) and its arguments (Item2).
        /// An unquoted executable ends after ".exe" (the whole line when it ends so), else at the first space.
        /// </summary>
        public Tuple<string, string> ParseServiceCommand(string commandLine)
        {
            var command = commandLine.Trim();
            var exeEnd = command.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
            if (exeEnd < 0 && command.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                exeEnd = command.Length - 4;
            }
            var split = command.StartsWith("\"") ? command.IndexOf('"', 1) + 1 : exeEnd >= 0 ? exeEnd + 4 : command.IndexOf(' ');
            if (split <= 0)
            {
                return Tuple.Create(command, string.Empty);
            }
            return Tuple.Create(command.Substring(0, split), command.Substring(split).Trim());
        }

        private static string ChangeStatus(string serviceName, int timeoutSeconds, ServiceControllerStatus wanted, Action<ServiceController> change)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    if (controller.Status != wanted)
                    {
                        change(controller);
                        controller.WaitForStatus(wanted, TimeSpan.FromSeconds(timeoutSeconds));
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
