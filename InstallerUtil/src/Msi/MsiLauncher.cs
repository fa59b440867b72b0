using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Installer.InstallerUtil;

namespace Installer.Msi
{
	/// <summary>
	/// Installs a package through msi.dll (Windows only) with Windows Installer's own UI off. Its
	/// external-UI callback turns action starts and progress records into broker progress XML, and
	/// message boxes into a QueryFromMsiLauncherRequest query that the user answers through
	/// UserClickButtonInMessageBox.
	/// </summary>
	public class MsiLauncher
	{
		/// <summary>
		/// A Windows Installer message box in the names LaunchMsiPage reads.
		/// </summary>
		public class MsiMessageBoxEventArgs : EventArgs
		{
			public enum MessageBoxButton { OK, OK_CANCEL, YES_NO, YES_NO_CANCEL }

			public enum MessageBoxLevel { WARNING, ERROR, FATAL_ERROR }

			public enum MessageBoxIcon { ICONEXCLAMATION, ICONINFO }

			public enum MessageBoxResult { OK, CANCEL, YES, NO, NONE }

			public MessageBoxButton Buttons { get; set; }

			public MessageBoxLevel Level { get; set; }

			public MessageBoxIcon Icon { get; set; }

			public string Message { get; set; }

			public XElement ToXml()
			{
				return new XElement("QueryFromMsiLauncherRequest",
					new XElement("buttons", Buttons.ToString()),
					new XElement("messageBoxLevel", Level.ToString()),
					new XElement("icon", Icon.ToString()),
					new XElement("messageString", Message));
			}
		}

		private const uint InstallMessageFatalExit = 0x00000000;
		private const uint InstallMessageError = 0x01000000;
		private const uint InstallMessageWarning = 0x02000000;
		private const uint InstallMessageUser = 0x03000000;
		private const uint InstallMessageInfo = 0x04000000;
		private const uint InstallMessageOutOfDiskSpace = 0x07000000;
		private const uint InstallMessageActionStart = 0x08000000;
		private const uint InstallMessageActionData = 0x09000000;
		private const uint InstallMessageProgress = 0x0A000000;
		// INSTALLLOGMODE bits (1 << message type) of the messages above.
		private const uint MessageFilter = 0x1 | 0x2 | 0x4 | 0x8 | 0x10 | 0x80 | 0x100 | 0x200 | 0x400;
		private const int InstallUiLevelNone = 2;
		private const uint MbOkCancel = 1, MbAbortRetryIgnore = 2, MbYesNoCancel = 3, MbYesNo = 4, MbRetryCancel = 5, MbIconInformation = 0x40;
		private const int IdOk = 1, IdCancel = 2, IdAbort = 3, IdRetry = 4, IdIgnore = 5, IdYes = 6, IdNo = 7;

		private static readonly Regex ActionStartText = new Regex(@"^Action \d+:\d+:\d+: ([^.]*)\.\s*(.*)$", RegexOptions.Singleline);
		private static readonly Regex ProgressField = new Regex(@"(\d+):\s*(-?\d+)");
		private static readonly AutoResetEvent Answered = new AutoResetEvent(false);
		private static MsiMessageBoxEventArgs.MessageBoxResult _answer;
		private static volatile bool _cancelRequested;

		private readonly int _requestId;
		private readonly Action<XElement> _progress;
		private readonly Action<QueryRequest, XElement> _query;
		// Kept in a field so the collector does not free the delegate msi.dll calls.
		private readonly InstallUiHandler _handler;
		private int _total;
		private int _position;
		private bool _forward = true;
		private int _ticksPerActionData;

		[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
		private delegate int InstallUiHandler(IntPtr context, uint messageType, [MarshalAs(UnmanagedType.LPWStr)] string message);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern InstallUiHandler MsiSetExternalUI(InstallUiHandler handler, uint messageFilter, IntPtr context);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern int MsiSetInternalUI(int uiLevel, ref IntPtr window);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern uint MsiInstallProduct(string packagePath, string commandLine);

		/// <summary>
		/// progress receives the progress elements, each with RequestID = requestId; query receives
		/// the message-box questions.
		/// </summary>
		public MsiLauncher(int requestId, Action<XElement> progress, Action<QueryRequest, XElement> query)
		{
			_requestId = requestId;
			_progress = progress;
			_query = query;
			_handler = (context, messageType, message) => HandleMessage(messageType, message);
			_cancelRequested = false;
		}

		/// <summary>
		/// The user's answer to the message box the launcher is waiting on.
		/// </summary>
		public static void UserClickButtonInMessageBox(MsiMessageBoxEventArgs.MessageBoxResult result)
		{
			_answer = result;
			Answered.Set();
		}

		/// <summary>
		/// Makes the running install cancel (and roll back) at its next message.
		/// </summary>
		public static void UserClickCancelButton()
		{
			_cancelRequested = true;
			UserClickButtonInMessageBox(MsiMessageBoxEventArgs.MessageBoxResult.CANCEL);
		}

		/// <summary>
		/// Success, also when a restart is required or was started.
		/// </summary>
		public static bool IsSuccess(int code)
		{
			return code == 0 || code == 3010 || code == 1641;
		}

		/// <summary>
		/// Installs the package; gives Windows Installer's result code (1602: cancelled).
		/// </summary>
		public int Install(string packagePath, string commandLine)
		{
			GlobalLog.Log(GlobalLog.LogLevel.Msi, "Installing {0}", packagePath);
			IntPtr window = IntPtr.Zero;
			int previousLevel = MsiSetInternalUI(InstallUiLevelNone, ref window);
			InstallUiHandler previous = MsiSetExternalUI(_handler, MessageFilter, IntPtr.Zero);
			try
			{
				return (int)MsiInstallProduct(packagePath, commandLine);
			}
			finally
			{
				MsiSetExternalUI(previous, 0, IntPtr.Zero);
				MsiSetInternalUI(previousLevel, ref window);
			}
		}

		/// <summary>
		/// The external-UI callback: gives IDOK, IDCANCEL to cancel, the user's answer to a message
		/// box, or 0 to leave a message to Windows Installer.
		/// </summary>
		private int HandleMessage(uint messageType, string message)
		{
			if (_cancelRequested)
			{
				return IdCancel;
			}

			uint kind = messageType & 0xFF000000;
			switch (kind)
			{
				case InstallMessageActionStart:
					Match match = ActionStartText.Match(message ?? string.Empty);
					Report("ProgressInfo", new XAttribute("ProgressInfo", !match.Success ? message : match.Groups[2].Value.Length > 0 ? match.Groups[2].Value : match.Groups[1].Value));
					return IdOk;
				case InstallMessageProgress:
					return HandleProgress(ProgressField.Matches(message ?? string.Empty).Cast<Match>()
						.ToDictionary(m => int.Parse(m.Groups[1].Value), m => int.Parse(m.Groups[2].Value)));
				case InstallMessageActionData:
					if (_ticksPerActionData > 0)
					{
						Advance(_ticksPerActionData);
					}
					return IdOk;
				case InstallMessageInfo:
					GlobalLog.Log(GlobalLog.LogLevel.Msi, "{0}", message);
					return 0;
				case InstallMessageFatalExit:
				case InstallMessageError:
				case InstallMessageWarning:
				case InstallMessageUser:
				case InstallMessageOutOfDiskSpace:
					return Ask(kind, messageType & 0x0F, messageType & 0xF0, message);
				default:
					return 0;
			}
		}

		/// <summary>
		/// Field 1 of a progress record: 0 resets the bar (2: total ticks, 3: 1 when moving
		/// backwards, 4: 1 while the script is generated), 1 sets the ticks each ActionData adds
		/// (when 3 is 1), 2 adds ticks, 3 adds to the total.
		/// </summary>
		private int HandleProgress(Dictionary<int, int> fields)
		{
			int type, value, direction, script;
			fields.TryGetValue(1, out type);
			fields.TryGetValue(2, out value);
			fields.TryGetValue(3, out direction);
			fields.TryGetValue(4, out script);
			switch (type)
			{
				case 0:
					_total = value;
					_forward = direction == 0;
					_position = _forward ? 0 : _total;
					_ticksPerActionData = 0;
					Report("ResetProgressBarTotalTicks", new XAttribute("TotalTicks", _total));
					if (script == 1)
					{
						Report("Indeterminate", new XAttribute("TrueOrFalse", "True"));
					}
					break;
				case 1:
					_ticksPerActionData = direction == 1 ? value : 0;
					break;
				case 2:
					Advance(value);
					break;
				case 3:
					_total += value;
					break;
			}
			return IdOk;
		}

		private void Advance(int ticks)
		{
			if (_total > 0)
			{
				_position = Math.Max(0, Math.Min(_total, _position + (_forward ? ticks : -ticks)));
				Report("ProgressChange", new XAttribute("TotalTicks", _total), new XAttribute("CurrentProgressStep", _position));
			}
		}

		private int Ask(uint kind, uint style, uint icon, string message)
		{
			var box = new MsiMessageBoxEventArgs
			{
				Buttons = style == MbOkCancel || style == MbRetryCancel ? MsiMessageBoxEventArgs.MessageBoxButton.OK_CANCEL
					: style == MbYesNo ? MsiMessageBoxEventArgs.MessageBoxButton.YES_NO
					: style == MbYesNoCancel || style == MbAbortRetryIgnore ? MsiMessageBoxEventArgs.MessageBoxButton.YES_NO_CANCEL
					: MsiMessageBoxEventArgs.MessageBoxButton.OK,
				Level = kind == InstallMessageFatalExit ? MsiMessageBoxEventArgs.MessageBoxLevel.FATAL_ERROR
					: kind == InstallMessageWarning || kind == InstallMessageUser ? MsiMessageBoxEventArgs.MessageBoxLevel.WARNING
					: MsiMessageBoxEventArgs.MessageBoxLevel.ERROR,
				Icon = icon == MbIconInformation ? MsiMessageBoxEventArgs.MessageBoxIcon.ICONINFO : MsiMessageBoxEventArgs.MessageBoxIcon.ICONEXCLAMATION,
				Message = message
			};
			var query = new QueryRequest(new XElement("MsiMessageBox", message));
			Answered.Reset();
			_query(query, box.ToXml());
			// A user that answers through the query's handle instead leaves the message to
			// Windows Installer.
			if (WaitHandle.WaitAny(new WaitHandle[] { Answered, query.waitHandle }) != 0)
			{
				return 0;
			}

			// Abort/Retry/Ignore is asked as Yes/No/Cancel, Retry/Cancel as OK/Cancel.
			switch (_cancelRequested ? MsiMessageBoxEventArgs.MessageBoxResult.CANCEL : _answer)
			{
				case MsiMessageBoxEventArgs.MessageBoxResult.OK:
					return style == MbRetryCancel ? IdRetry : IdOk;
				case MsiMessageBoxEventArgs.MessageBoxResult.YES:
					return style == MbAbortRetryIgnore ? IdRetry : IdYes;
				case MsiMessageBoxEventArgs.MessageBoxResult.NO:
					return style == MbAbortRetryIgnore ? IdIgnore : IdNo;
				default:
					return style == MbAbortRetryIgnore ? IdAbort : IdCancel;
			}
		}

		private void Report(string name, params XAttribute[] attributes)
		{
			_progress(new XElement(name, new XAttribute("RequestID", _requestId), attributes));
		}
	}
}
