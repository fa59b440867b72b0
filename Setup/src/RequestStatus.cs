/*
 * States a request can be in: waiting, running, cancelling, cancelled, completed, warning, failed
 * or skipped.
 */
using InstResources;
using System.Windows;
using System.Data.SqlClient;

namespace Installer
{
    public enum RequestStatus
    {
        Pending,
        Running,
        Canceling,
        Canceled,
        Completed,
        Warning,
        Failed,
        Skip
    }
}
