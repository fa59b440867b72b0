using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Installer
{
	/// <summary>
	/// Calls a public static method of an assembly loaded by name, so the caller needs no
	/// reference to it.
	/// </summary>
	public static class MethodHandler
	{
		/// <summary>
		/// Loads assemblyName, finds typeName and the static method whose parameter names are
		/// exactly the keys of arguments (null or empty for none), and returns its result. An
		/// exception thrown by the method is rethrown as it is.
		/// </summary>
		public static object RunStaticMethod(string assemblyName, string typeName, string methodName, Dictionary<string, object> arguments)
		{
			arguments = arguments ?? new Dictionary<string, object>();
			Type type = Assembly.Load(assemblyName).GetType(typeName, true);
			MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
				.FirstOrDefault(m => m.Name == methodName
					&& m.GetParameters().Length == arguments.Count
					&& m.GetParameters().All(p => arguments.ContainsKey(p.Name)));
			if (method == null)
			{
				throw new MissingMethodException(typeName, methodName + "(" + string.Join(", ", arguments.Keys) + ")");
			}
			try
			{
				return method.Invoke(null, method.GetParameters().Select(p => arguments[p.Name]).ToArray());
			}
			catch (TargetInvocationException ex)
			{
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				throw;
			}
		}
	}
}
