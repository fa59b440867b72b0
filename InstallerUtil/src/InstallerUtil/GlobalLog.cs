/*
 * Keeps every log record as an XML element under one in-memory InstLog root and rewrites that
 * whole tree to an XML file in the temp folder. Each entry point builds a Log element with
 * GetLogXml and hands it to FireLogEvent. FireLogEvent checks the per-level switch, copies the
 * record, strips password-like content and appends it under WriteToDiskLock. It then writes to
 * disk at once for On, or for Delay once the delay has passed since the last write. A timer and
 * the ProcessExit handler flush whatever is still pending, so the file holds everything since
 * start or since the last ClearLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Installer.InstallTools;

namespace Installer.InstallerUtil
{
	public static class GlobalLog
	{
		/// <summary>
		/// The backslash-escaped apostrophes put literal apostrophes between hours, minutes and
		/// seconds, because colons cannot appear in Windows file names.
		/// </summary>
		private const string FILENAME_DATE_FORMAT = "yyyy-MM-dd_HH\\'mm\\'ss";

		private const string LOG_DATE_FORMAT = "yyyy'-'MM'-'dd HH':'mm':'ss";

		/// <summary>
		/// MinValue makes the elapsed-time test in FireLogEvent pass for the first record, so the
		/// first logged record is written to disk immediately.
		/// </summary>
		private static DateTimeOffset _lastWriteToDiskDate;

		/// <summary>
		/// Set when the tree has records not yet written; WriteToLogFile does nothing while it is
		/// false and clears it only after a successful write.
		/// </summary>
		private static bool _dataWaitingToBeWrittenToDisk;

		private static readonly object WriteToDiskLock;

		private static readonly Timer WriteToDiskTimer;

		/// <summary>
		/// Only messages formatted through _Log are masked with these; the overloads that take a
		/// ready msg string pass it through unmasked.
		/// </summary>
		private static List<string> _stringsToMask;

		/// <summary>
		/// Fixed on first use by LogFileName, so a template set afterwards no longer changes the
		/// file name.
		/// </summary>
		private static string _logFileName;

		private static readonly IDictionary<LogLevel, LogOptionSwitch> LogOptionSwitches;

		private static string _logFileNameTemplate;

		private static TimeSpan _logWriteDelay;

		/// <summary>
		/// Root whose children are the stripped copies made in FireLogEvent; AddLogAttribute also
		/// puts attributes directly on it.
		/// </summary>
		private static readonly XElement XInstLogStripped;

		/// <summary>
		/// CheckCharacters is off because invalid characters are removed earlier by
		/// RemoveInvalidXmlCharacters, though only on the _Log path.
		/// </summary>
		private static readonly XmlWriterSettings WriterSettings;

		/// <summary>
		/// Written only by LegacySetupLog, which replaces it on every call, so a later false call
		/// clears an earlier true.
		/// </summary>
		public static bool Error;

		static GlobalLog()
		{
			_lastWriteToDiskDate = DateTimeOffset.MinValue;
			WriteToDiskLock = new object();
			_stringsToMask = new List<string>();
			_logFileName = null;
			LogOptionSwitches = new Dictionary<LogLevel, LogOptionSwitch>();
			_logFileNameTemplate = "InstLog_";
			_logWriteDelay = TimeSpan.FromSeconds(60.0);
			XInstLogStripped = new XElement(new XElement("InstLog"));
			WriterSettings = new XmlWriterSettings
			{
				Indent = true,
				IndentChars = "\t",
				NewLineChars = "\r\n",
				NewLineOnAttributes = true,
				CheckCharacters = false
			};
			Error = false;
			// Publishes three logging delegates under AppDomain data keys, so code in the same
			// domain can fetch them by key without a reference to this type; the error key maps to
			// the overload that takes an Exception.
			AppDomain.CurrentDomain.SetData("PM_INST_GLOBAL_LOG_ERROR", new Action<Exception, string, object[]>(LogError));
			AppDomain.CurrentDomain.SetData("PM_INST_GLOBAL_LOG_INFO", new Action<string, object[]>(LogInfo));
			AppDomain.CurrentDomain.SetData("PM_INST_GLOBAL_LOG_WARNING", new Action<string, object[]>(LogWarning));
			AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
			TimeSpan timeSpan = TimeSpan.FromMinutes(1.0);
			// Fires every minute until SetLogOptionBySetupXml retunes it to the configured delay.
			WriteToDiskTimer = new Timer(delegate
			{
				WriteToLogFile();
			}, null, timeSpan, timeSpan);
			// Defaults: Error and Fatal go to disk as soon as they are logged, and all other
			// levels are buffered until the delay passes.
			LogOptionSwitches.Add(LogLevel.Debug, LogOptionSwitch.Delay);
			LogOptionSwitches.Add(LogLevel.Msi, LogOptionSwitch.Delay);
			LogOptionSwitches.Add(LogLevel.SetupLog, LogOptionSwitch.Delay);
			LogOptionSwitches.Add(LogLevel.Info, LogOptionSwitch.Delay);
			LogOptionSwitches.Add(LogLevel.Warning, LogOptionSwitch.Delay);
			LogOptionSwitches.Add(LogLevel.Error, LogOptionSwitch.On);
			LogOptionSwitches.Add(LogLevel.Fatal, LogOptionSwitch.On);
		}

		private static void OnProcessExit(object sender, EventArgs e)
		{
			WriteToLogFile();
		}

		/// <summary>
		/// Null or empty strings are ignored; duplicates are simply added again and masked twice
		/// with no change in result.
		/// </summary>
		public static void AddStringToMask(string stringToMask)
		{
			if (_stringsToMask == null)
			{
				_stringsToMask = new List<string>();
			}
			if (!string.IsNullOrEmpty(stringToMask))
			{
				_stringsToMask.Add(stringToMask);
				return;
			}
		}

		/// <summary>
		/// Reads the optional LogFileTemplate, DelayedLoggingIntervalInSeconds and Switch children.
		/// It then forces a write, so the file is created even when no record is pending.
		/// </summary>
		public static void SetLogOptionBySetupXml(XElement xLogOption)
		{
			if (xLogOption == null)
			{
				return;
			}
			XElement xLogFileTemplate = xLogOption.Element("LogFileTemplate");
			string value;
			if (xLogFileTemplate != null)
			{
				value = xLogFileTemplate.Value;
				if (value != null && value != string.Empty)
				{
					_logFileNameTemplate = value;
				}
			}
			XElement xDelayInterval = xLogOption.Element("DelayedLoggingIntervalInSeconds");
			int seconds;
			// NumberStyles.None accepts only plain digits, so "-5" or " 30" is rejected and the
			// delay stays unchanged. A value of "0" makes every Delay record write at once,
			// because any elapsed time exceeds zero.
			if (xDelayInterval != null && int.TryParse(xDelayInterval.Value, NumberStyles.None, CultureInfo.InvariantCulture, out seconds))
			{
				_logWriteDelay = TimeSpan.FromSeconds(seconds);
				WriteToDiskTimer.Change(_logWriteDelay, _logWriteDelay);
			}
			XElement xLogSwitch = xLogOption.Element("Switch");
			if (xLogSwitch != null)
			{
				LoadLoggingSettings(xLogSwitch);
			}
			_dataWaitingToBeWrittenToDisk = true;
			WriteToLogFile();
		}

		/// <summary>
		/// Looks for one child per LogLevel name, matched case-sensitively. Its text is trimmed and
		/// upper-cased, so " delay " selects Delay, while an empty value leaves the current switch
		/// in place.
		/// </summary>
		private static void LoadLoggingSettings(XElement xLogSwitch)
		{
			foreach (LogLevel logLevel in Enum.GetValues(typeof(LogLevel)).Cast<LogLevel>().ToArray())
			{
				XElement xElement = xLogSwitch.Element(logLevel.ToString());
				if (xElement != null)
				{
					string value = xElement.Value.ToUpperInvariant().Trim();
					if (!(value == ""))
					{
						switch (value)
						{
						case "ON":
							LogOptionSwitches[logLevel] = LogOptionSwitch.On;
							continue;
						case "DELAY":
							LogOptionSwitches[logLevel] = LogOptionSwitch.Delay;
							continue;
						case "OFF":
							LogOptionSwitches[logLevel] = LogOptionSwitch.Off;
							continue;
						}
						// An unrecognised value leaves the switch unchanged and logs an Error with
						// the whole Switch element attached.
						Log("SetLogOptionBySetupXml function", LogLevel.Error, "In setup.xml, <Log> switch should contains a valid value or be empty. The value it contains is \"" + value + "\". See the attached LogSwitch part of setup.xml", xLogSwitch);
					}
				}
			}
		}

		/// <summary>
		/// Forces a write first, so the returned file exists and holds the current records.
		/// </summary>
		public static string GetLogFileName()
		{
			_dataWaitingToBeWrittenToDisk = true;
			WriteToLogFile();
			return LogFileName;
		}

		/// <summary>
		/// RemoveAll also drops root attributes from AddLogAttribute. Because the pending flag is
		/// cleared, the file on disk keeps its old content until the next record arrives.
		/// </summary>
		public static void ClearLog()
		{
			lock (WriteToDiskLock)
			{
				_dataWaitingToBeWrittenToDisk = false;
				XInstLogStripped.RemoveAll();
			}
		}

		/// <summary>
		/// Joins the template, "_", the timestamp and ".xml" under the temp path; with the default
		/// "InstLog_" template the name becomes InstLog__&lt;timestamp&gt;.xml, with two
		/// underscores.
		/// </summary>
		private static string LogFileName
		{
			get
			{
				if (_logFileName != null)
				{
					return _logFileName;
				}
				DateTimeOffset dateTimeOffset = DateTime.Now;
				string text = dateTimeOffset.ToString(FILENAME_DATE_FORMAT);
				string tempPath = Path.GetTempPath();
				string path = _logFileNameTemplate + "_" + text + ".xml";
				_logFileName = Path.Combine(tempPath, path);
				return _logFileName;
			}
		}

		public static void LegacySetupLog(string msg, bool errorFromCaller)
		{
			Error = errorFromCaller;
			LogLevel level = (!Error) ? LogLevel.SetupLog : LogLevel.Error;
			Log("LegacySetupLog", level, msg, null);
		}

		/// <summary>
		/// A duplicate attribute name or a null argument throws inside the try and is logged at
		/// Debug instead.
		/// </summary>
		public static void AddLogAttribute(string propertyName, string propertyValue)
		{
			try
			{
				XAttribute xAttribute = new XAttribute(propertyName, propertyValue);
				lock (WriteToDiskLock)
				{
					XInstLogStripped.Add(xAttribute);
				}
			}
			catch (Exception ex)
			{
				Log("LogSystem", LogLevel.Debug, "AddLogAttribute has exception" + ex, null);
			}
		}

		public static void LogError(string format, params object[] args)
		{
			Log(LogLevel.Error, null, format, args);
		}

		public static void LogError(Exception ex, string format, params object[] args)
		{
			Log(LogLevel.Error, ex, format, args);
		}

		public static void Log(LogLevel level, string format, params object[] args)
		{
			Log(level, null, format, args);
		}

		public static void LogInfo(string format, params object[] args)
		{
			Log(LogLevel.Info, null, format, args);
		}

		public static void LogWarning(string format, params object[] args)
		{
			Log(LogLevel.Warning, null, format, args);
		}

		/// <summary>
		/// Catches anything thrown by _Log, such as a FormatException when the format names more
		/// placeholders than args supplies.
		/// </summary>
		public static void Log(LogLevel level, Exception ex, string format, params object[] args)
		{
			try
			{
				_Log(level, ex, format, args);
			}
			catch (Exception ex2)
			{
				ProduceErrorOnFailedLogStatement(ex2, format);
			}
		}

		/// <summary>
		/// The fallback logs the raw, unmasked format text with the exception. If that also throws,
		/// it calls _Log outside any try, so a further failure reaches the caller.
		/// </summary>
		private static void ProduceErrorOnFailedLogStatement(Exception ex, string format)
		{
			StringBuilder stringBuilder = new StringBuilder();
			try
			{
				stringBuilder.AppendLine("GlobalLog.Log encountered a problem. This is a developer problem and should not occur in the field.");
				stringBuilder.AppendFormat("Log message '{0}'. Problem details: {1}", format, ex);
				stringBuilder.AppendLine();
				FireLogEvent(GetLogXml("Global Log", LogLevel.Error, stringBuilder.ToString(), null));
			}
			catch (Exception ex2)
			{
				_Log(LogLevel.Error, ex2, "Total Failure of Logging.", Array.Empty<object>());
			}
		}

		/// <summary>
		/// Masking applies to the formatted message together with the exception text appended to it,
		/// so masked strings in exception details are hidden too.
		/// </summary>
		private static void _Log(LogLevel level, Exception ex, string format, params object[] args)
		{
			// string.Format always runs, even with no args, so literal braces must be doubled: a
			// format of "{x}" throws and ends up in ProduceErrorOnFailedLogStatement.
			string text = string.Format(format, args);
			if (ex != null)
			{
				text = ((ex.InnerException == null) ? $"{text} - Problem details: {ex.Message}\n{ex}" : $"{text} - Problem details: {ex.Message}, extra details: {ex.InnerException}\n{ex}");
			}
			text = RemoveInvalidXmlCharacters(MaskString(text));
			FireLogEvent(GetLogXml("Anonymous", level, text, null));
		}

		/// <summary>
		/// XmlConvert.IsXmlChar rejects every surrogate char, so characters outside the Basic
		/// Multilingual Plane, such as emoji, are dropped along with control characters.
		/// </summary>
		public static string RemoveInvalidXmlCharacters(string input)
		{
			if (input == null)
			{
				return null;
			}
			StringBuilder stringBuilder = new StringBuilder();
			foreach (char value in input.Where(XmlConvert.IsXmlChar).ToArray())
			{
				stringBuilder.Append(value);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// This overload and the next two skip masking and character removal; a null msg yields a
		/// Log element with no Message attribute.
		/// </summary>
		public static void Log(LogLevel level, string msg, XElement attached)
		{
			FireLogEvent(GetLogXml("Anonymous", level, msg, attached));
		}

		public static void Log(string senderName, LogLevel level, string msg, XElement attached = null)
		{
			FireLogEvent(GetLogXml(senderName, level, msg, attached));
		}

		/// <summary>
		/// A null caller throws NullReferenceException from GetType.
		/// </summary>
		public static void Log(object caller, LogLevel level, string msg, XElement attached = null)
		{
			FireLogEvent(GetLogXml(caller.GetType().ToString(), level, msg, attached));
		}

		/// <summary>
		/// Replacements are ordinal and case-sensitive and run in insertion order; masking "abc"
		/// turns "xabcx" into "x****x", and an earlier replacement can break up a later overlapping
		/// string.
		/// </summary>
		private static string MaskString(string message)
		{
			if (string.IsNullOrEmpty(message))
			{
				return "";
			}
			string text = message;
			foreach (string stringToMask in _stringsToMask)
			{
				if (text.Contains(stringToMask))
				{
					text = text.Replace(stringToMask, "****");
				}
			}
			return text;
		}

		/// <summary>
		/// The modulo folds alias levels into their base level; for example, WARNING is 50, and 50
		/// % 16 gives 2, which is Warning.
		/// </summary>
		private static XElement GetLogXml(string callerName, LogLevel level, string msg, XElement xAttach)
		{
			string value = DateTime.Now.ToString(LOG_DATE_FORMAT);
			XElement xElement = new XElement("Log", new object[3]
			{
				new XAttribute("Sender", callerName),
				new XAttribute("Level", (LogLevel)((int)level % 16)),
				new XAttribute("Time", value)
			});
			if (msg != null)
			{
				xElement.Add(new XAttribute("Message", msg));
			}
			if (xAttach != null)
			{
				xElement.Add(xAttach);
			}
			return xElement;
		}

		/// <summary>
		/// Attribute markers are matched against the serialized name="value" text, so a Message
		/// attribute reading "login password: x" contains "password:" and becomes "*****" whole.
		/// Setting an element's Value replaces its child elements too, so the recursion below finds
		/// nothing left under a stripped element.
		/// </summary>
		private static void StripSensitiveContent(XElement msg)
		{
			if (msg == null)
			{
				return;
			}
			foreach (XAttribute item in msg.Attributes())
			{
				StripXAttribute(item, "Password=\"");
				StripXAttribute(item, "Password1=\"");
				StripXAttribute(item, "Password2=\"");
				StripXAttribute(item, "Password3=\"");
				StripXAttribute(item, "Pwd=\"");
				StripXAttribute(item, "ConnectionString=\"");
				StripXAttribute(item, "Password>");
				StripXAttribute(item, "Pwd>");
				StripXAttribute(item, "connectionString>");
				StripXAttribute(item, "Pwd=");
				StripXAttribute(item, "password= ");
				StripXAttribute(item, "password:");
			}
			StripXElement(msg, "Password");
			StripXElement(msg, "Password1");
			StripXElement(msg, "Password2");
			StripXElement(msg, "Password3");
			StripXElement(msg, "Pwd");
			StripXElement(msg, "connectionString");
			StripXElement(msg, "phrase");
			if (!string.IsNullOrWhiteSpace(msg.Value))
			{
				// Returns msg itself when it has no child elements; otherwise it returns every
				// leaf below it.
				List<XElement> listOfChildElements = GetListOfChildElements(msg);
				if (listOfChildElements.Count > 0)
				{
					foreach (XElement leafElement in listOfChildElements)
					{
						StripXElementValue(leafElement, "Password=");
						StripXElementValue(leafElement, "Pwd=");
						StripXElementValue(leafElement, "Password=N'");
						StripXElementValue(leafElement, "User Id=");
						StripXElementValue(leafElement, "Uid=");
						StripXElementValue(leafElement, "-P ");
						StripXElementValue(leafElement, "-U ");
					}
				}
			}
			foreach (XElement childElement in msg.Elements())
			{
				StripSensitiveContent(childElement);
			}
		}

		private static List<XElement> GetListOfChildElements(XElement inElement)
		{
			List<XElement> list = new List<XElement>();
			if (!inElement.HasElements)
			{
				list.Add(inElement);
			}
			else
			{
				foreach (XElement element in inElement.Elements())
				{
					list.AddRange(GetListOfChildElements(element));
				}
			}
			return list;
		}

		private static void StripXAttribute(XAttribute inAttribute, string stripString)
		{
			if (inAttribute.ToString().IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0 && !string.IsNullOrEmpty(inAttribute.Value))
			{
				inAttribute.Value = "*****";
			}
		}

		private static void StripXElement(XElement inElement, string stripString)
		{
			if (inElement.Name.ToString().IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0 && !string.IsNullOrEmpty(inElement.Value))
			{
				inElement.Value = "*****";
			}
		}

		private static void StripXElementValue(XElement inElement, string stripString)
		{
			if (!string.IsNullOrWhiteSpace(inElement.Value) && inElement.Value.IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				inElement.Value = "*****";
			}
		}

		private static void FireLogEvent(XElement xLog)
		{
			if (!Enum.TryParse(xLog.Attribute("Level")?.Value, out LogLevel result))
			{
				result = LogLevel.Info;
			}
			// Every level written to the log has a switch entry from the static constructor (GetLogXml
			// writes the other spellings as their base level), so this lookup does not throw.
			LogOptionSwitch logOptionSwitch = LogOptionSwitches[result];
			if (logOptionSwitch == LogOptionSwitch.Off)
			{
				return;
			}
			lock (WriteToDiskLock)
			{
				// The XElement copy constructor makes a deep copy, so stripping never alters an
				// element the caller attached.
				XElement xElement = new XElement(xLog);
				StripSensitiveContent(xElement);
				XInstLogStripped.Add(xElement);
				_dataWaitingToBeWrittenToDisk = true;
			}
			// With a 60 s delay and a last write 30 s ago, a Delay record waits for the timer or
			// for a later record; an On record writes at once.
			if (DateTimeOffset.Now - _lastWriteToDiskDate > _logWriteDelay || logOptionSwitch == LogOptionSwitch.On)
			{
				WriteToLogFile();
			}
		}

		/// <summary>
		/// Each call overwrites the file with the whole tree. On failure the error goes to Trace
		/// and the pending flag stays set, so the next call tries again.
		/// </summary>
		private static void WriteToLogFile()
		{
			try
			{
				lock (WriteToDiskLock)
				{
					if (!_dataWaitingToBeWrittenToDisk)
					{
						return;
					}
					using (XmlWriter xmlWriter = XmlWriter.Create(LogFileName, WriterSettings))
					{
						XInstLogStripped.WriteTo(xmlWriter);
						xmlWriter.Close();
						_lastWriteToDiskDate = DateTimeOffset.Now;
						_dataWaitingToBeWrittenToDisk = false;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("Error writing to XML log \"" + LogFileName + "\". Exception: " + ex.Message);
			}
		}

		public enum LogLevel
		{
			/// <summary>
			/// Levels are never compared as thresholds here; each one has its own switch.
			/// </summary>
			SetupLog = 0,
			Info = 1,
			Warning = 2,
			Error = 3,
			Fatal = 4,
			Msi = 5,
			Debug = 6,
			// Other spellings used by callers; each value modulo 16 is the level it stands for,
			// and only that level is written to the log and looked up in the switches.
			DEBUG = 22, Verbose = 38, FINER = 54, Low = 70,
			INFO = 17, Normal = 33, Audit = 49,
			Warn = 18, WARN = 34, WARNING = 50,
			ERROR = 19, SEVERE = 35,
			FATAL = 20
		}

		/// <summary>
		/// On writes each record at once, Delay buffers it until the delay passes, and Off drops it
		/// before it reaches the tree.
		/// </summary>
		public enum LogOptionSwitch
		{
			On = 0,
			Delay = 1,
			Off = 2
		}
	}
}
