namespace Installer.InstallTools.Broker
{
	/// <summary>
	/// What a page shows of a request before it runs: one entry per Request, in the same order.
	/// </summary>
	public class RequestInfomation
	{
		public int SequenceId { get; set; }

		public string UiName { get; set; }

		/// <summary>
		/// Seconds the request may run; 0 means no limit.
		/// </summary>
		public int TimeOut { get; set; }

		public string Name { get; set; }
	}
}
