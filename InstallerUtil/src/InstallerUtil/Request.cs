using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Installer.Msi;

namespace Installer.InstallerUtil
{
	/// <summary>
	/// One request of a broker run: a &lt;Request&gt; element of a request definition file, stamped
	/// with its RequestID. Execute runs on a thread of its own, so the broker can stop it on cancel or
	/// time-out.
	/// </summary>
	public abstract class Request
	{
		private static readonly string[] ResultNames = { "Success", "Fail", "Warning", "UserCancelled", "TimeOut" };

		/// <summary>
		/// Set by the broker to cancel this request while it runs.
		/// </summary>
		internal readonly ManualResetEvent CancelEvent = new ManualResetEvent(false);

		protected Request(XElement requestElement, XElement brokerRequest, XElement global, string setupFolder)
		{
			RequestElement = requestElement;
			BrokerRequestElement = brokerRequest;
			Global = global;
			SetupFolder = setupFolder;
		}

		public XElement RequestElement { get; private set; }

		/// <summary>
		/// The caller's BrokerRequest element; its attributes are per-call values.
		/// </summary>
		protected XElement BrokerRequestElement { get; private set; }

		/// <summary>
		/// The global values handed in with the BrokerRequest, shared by the requests it names.
		/// </summary>
		protected XElement Global { get; private set; }

		/// <summary>
		/// Folder of the definition file; relative paths in the request start here.
		/// </summary>
		protected string SetupFolder { get; private set; }

		internal int SequenceId
		{
			get { return (int)RequestElement.Attribute("RequestID"); }
		}

		internal int TimeOut
		{
			get { return (int?)RequestElement.Attribute("TimeOut") ?? 0; }
		}

		/// <summary>
		/// Runs Execute and waits for it, for a cancel or for the time-out, whichever comes first.
		/// </summary>
		internal RequestResult Run(IBrokerUser user, List<Request> runList, bool cancelled)
		{
			if (cancelled)
			{
				return MakeResult(RequestResultState.UserCancelled, "Cancelled by the user.", null);
			}

			RequestResult result = null;
			var done = new ManualResetEvent(false);
			var thread = new Thread(() =>
			{
				try
				{
					result = Execute(user, runList);
				}
				catch (Exception ex)
				{
					result = MakeResult(RequestResultState.Fail, (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message, null);
				}
				finally
				{
					done.Set();
				}
			});
			thread.IsBackground = true;
			thread.Start();

			int signalled = WaitHandle.WaitAny(new WaitHandle[] { done, CancelEvent }, TimeOut > 0 ? TimeOut * 1000 : Timeout.Infinite);
			if (signalled == 0)
			{
				return result;
			}

			Stop(thread);
			return signalled == 1
				? MakeResult(RequestResultState.UserCancelled, "Cancelled by the user.", null)
				: MakeResult(RequestResultState.TimeOut, "Timed out after " + TimeOut + " seconds.", null);
		}

		protected abstract RequestResult Execute(IBrokerUser user, List<Request> runList);

		/// <summary>
		/// Ends a request that was cancelled or timed out.
		/// </summary>
		protected virtual void Stop(Thread thread)
		{
			thread.Abort();
		}

		protected RequestResult MakeResult(RequestResultState state, string reason, XElement returnData)
		{
			var element = new XElement(RequestElement);
			element.SetAttributeValue("Result", ResultNames[(int)state]);
			element.Add(returnData);
			if (!string.IsNullOrEmpty(reason))
			{
				element.SetAttributeValue("Reason", reason);
			}
			return new RequestResult { Result = state, SequenceId = SequenceId, RequestElement = element, Reason = reason, ReturnData = returnData };
		}

		/// <summary>
		/// A value by name: the caller's BrokerRequest attribute first, then the request's own
		/// attribute (see Expand), then the global value.
		/// </summary>
		protected string GetValue(string name)
		{
			return (string)BrokerRequestElement.Attribute(name) ?? Expand((string)RequestElement.Attribute(name)) ?? (string)Global?.Attribute(name);
		}

		/// <summary>
		/// Replaces each {name} in a text of the definition file by the caller's BrokerRequest
		/// attribute or the global value of that name (empty when neither is set).
		/// </summary>
		protected string Expand(string text)
		{
			return text == null ? null : Regex.Replace(text, @"\{(\w+)\}", m => (string)BrokerRequestElement.Attribute(m.Groups[1].Value) ?? (string)Global?.Attribute(m.Groups[1].Value) ?? string.Empty);
		}
	}

	/// <summary>
	/// Calls the public method Method of type Type in assembly Assembly (static, or on a new
	/// instance). Each parameter takes the value of the same name (see GetValue), converted from
	/// text, or else its default; an out string comes back as the Reason. A false
	/// result is a Fail (a Warning with OnFalse="Warning"); any other returned value is the
	/// ReturnData, and SetGlobal="name" stores it as that global value through a SetGlobalProp query
	/// (with SetGlobal a bool is such a value too, "true" or "false", not a verdict).
	/// </summary>
	public class GeneralRequest : Request
	{
		internal GeneralRequest(XElement requestElement, XElement brokerRequest, XElement global, string setupFolder)
			: base(requestElement, brokerRequest, global, setupFolder)
		{
		}

		protected override RequestResult Execute(IBrokerUser user, List<Request> runList)
		{
			Type type = Assembly.Load((string)RequestElement.Attribute("Assembly")).GetType((string)RequestElement.Attribute("Type"), true);
			string methodName = (string)RequestElement.Attribute("Method");
			// Of several overloads, the one with the most parameters that have a value.
			MethodInfo method = type.GetMethods().Where(m => m.Name == methodName)
				.OrderByDescending(m => m.GetParameters().Count(p => GetValue(p.Name) != null)).FirstOrDefault();
			if (method == null)
			{
				throw new MissingMethodException(type.FullName, methodName);
			}

			ParameterInfo[] parameters = method.GetParameters();
			object[] args = parameters.Select(p => p.IsOut ? null
				: GetValue(p.Name) == null ? (p.HasDefaultValue ? p.DefaultValue : null)
				: TypeDescriptor.GetConverter(p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType).ConvertFromInvariantString(GetValue(p.Name))).ToArray();
			object returned = method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), args);
			string reason = args.Where((a, i) => parameters[i].ParameterType.IsByRef).OfType<string>().FirstOrDefault(s => s.Length > 0);

			user.BrokerProgress(new XElement("ProgressChange", new XAttribute("RequestID", SequenceId), new XAttribute("TotalTicks", 1), new XAttribute("CurrentProgressStep", 1)), runList);

			string globalName = (string)RequestElement.Attribute("SetGlobal");
			if (returned is bool && globalName == null)
			{
				return (bool)returned ? MakeResult(RequestResultState.Success, reason, null)
					: MakeResult((string)RequestElement.Attribute("OnFalse") == "Warning" ? RequestResultState.Warning : RequestResultState.Fail, reason, null);
			}

			XElement returnData = null;
			if (returned != null)
			{
				string value = returned is bool ? XmlConvert.ToString((bool)returned)
					: returned is IEnumerable && !(returned is string) ? string.Join("|", ((IEnumerable)returned).Cast<object>()) : returned.ToString();
				returnData = new XElement("ReturnData", value);
				if (globalName != null)
				{
					string error = StoreGlobal(user, globalName, value);
					if (error != null)
					{
						return MakeResult(RequestResultState.Fail, error, returnData);
					}
				}
			}
			return MakeResult(RequestResultState.Success, reason, returnData);
		}

		/// <summary>
		/// Asks the user to store the value and waits for the answer; gives the error text, or null.
		/// </summary>
		private string StoreGlobal(IBrokerUser user, string name, string value)
		{
			var query = new QueryRequest(new XElement("SetGlobalProp", new XAttribute(name, value)));
			user.QueryAndWait(query, new XElement("QueryFromRequest", new XAttribute("RequestID", SequenceId)));
			query.waitHandle.WaitOne();
			if ((string)query.xResult?.Attribute("Result") != "true")
			{
				return "Could not store " + name + ": " + (string)query.xResult?.Element("Exception");
			}

			// Later requests of this run see the stored value.
			Global?.SetAttributeValue(name, value);
			return null;
		}
	}

	/// <summary>
	/// Installs the packages named by its MsiFile children (Name, optional Path under the setup
	/// folder, SizeInMB, optional CommandLine) in order through MsiLauncher, reporting progress as
	/// XmlInformation, ProgressInfo, ResetProgressBarTotalTicks, ProgressChange and Indeterminate.
	/// </summary>
	public class MsiRequest : Request
	{
		private const int ErrorInstallUserExit = 1602;

		internal MsiRequest(XElement requestElement, XElement brokerRequest, XElement global, string setupFolder)
			: base(requestElement, brokerRequest, global, setupFolder)
		{
		}

		protected override RequestResult Execute(IBrokerUser user, List<Request> runList)
		{
			Action<XElement> progress = x => user.BrokerProgress(x, runList);
			var launcher = new MsiLauncher(SequenceId, progress, (query, info) => user.QueryAndWait(query, info));
			progress(XmlInformation(new XElement("HowManyTotalMsiFiles", RequestElement.Elements("MsiFile"))));
			foreach (XElement msiFile in RequestElement.Elements("MsiFile"))
			{
				string package = Path.Combine((string)msiFile.Attribute("Path") ?? string.Empty, (string)msiFile.Attribute("Name"));
				progress(XmlInformation(new XElement("InstallWhichMsiFile", package)));
				int code = launcher.Install(Path.Combine(SetupFolder, package), Expand((string)msiFile.Attribute("CommandLine")) ?? string.Empty);
				if (code == ErrorInstallUserExit)
				{
					return MakeResult(RequestResultState.UserCancelled, package + " was cancelled.", null);
				}
				if (!MsiLauncher.IsSuccess(code))
				{
					return MakeResult(RequestResultState.Fail, package + " failed with Windows Installer error " + code + ".", null);
				}
			}
			progress(XmlInformation(new XElement("AllDone")));
			return MakeResult(RequestResultState.Success, null, null);
		}

		/// <summary>
		/// Lets the launcher cancel the package, which then rolls back, and waits for it.
		/// </summary>
		protected override void Stop(Thread thread)
		{
			MsiLauncher.UserClickCancelButton();
			thread.Join();
		}

		private XElement XmlInformation(XElement content)
		{
			return new XElement("XmlInformation", new XAttribute("RequestID", SequenceId), content);
		}
	}
}
