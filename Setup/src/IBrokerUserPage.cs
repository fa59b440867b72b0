namespace Installer
{
    using System.Windows.Threading;
    using System.Xml.Linq;
    using Installer.InstallerUtil;

    /// <summary>
    /// A wizard page that shows a broker run through BrokerUser: it keeps the run's outcome,
    /// answers the requests' queries and is told when the run has ended.
    /// </summary>
    public interface IBrokerUserPage
    {
        void SetPassedMode(RequestResult requestResult);

        bool GetPassedMode();

        void NotifyAllReqExecCompleted(XElement x);

        Dispatcher GetDispatcher();

        void QueryAndWait(QueryRequest xQueryRequest, XElement xQueryInformation);
    }
}
