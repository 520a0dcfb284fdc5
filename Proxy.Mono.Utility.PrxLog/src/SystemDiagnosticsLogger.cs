/*
 * Default sink that writes every level the same way, through Trace.WriteLine, as one line with a
 * timestamp, the thread id and the module; LoggerContext is only stored.
 */
using System;
using System.Diagnostics;

namespace Proxy.Mono.Utility.PrxLog
{
	public class SystemDiagnosticsLogger : IPrxLog
	{
		private void WriteLog(string module, int threadId, string format, params object[] arguments)
		{
			try
			{
				DateTime now = DateTime.Now;
				// With no arguments the format is written as is, so braces in it need no escaping.
				// Otherwise a malformed format throws FormatException, which is caught, and the
				// message is dropped.
				string message = (arguments == null || arguments.Length == 0) ? format : string.Format(format, arguments);
				Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", now, threadId, module, message));
			}
			catch (FormatException)
			{
			}
		}

		public nint LoggerContext
		{
			get;
			set;
		}

		public void WriteError(string module, int threadId, string format, params object[] arguments)
		{
			WriteLog(module, threadId, format, arguments);
		}

		public void WriteDebug(string module, int threadId, string format, params object[] arguments)
		{
			WriteLog(module, threadId, format, arguments);
		}

		public void WriteInfo(string module, int threadId, string format, params object[] arguments)
		{
			WriteLog(module, threadId, format, arguments);
		}

		public void WriteWarning(string module, int threadId, string format, params object[] arguments)
		{
			WriteLog(module, threadId, format, arguments);
		}

		public void WriteException(string module, int threadId, Exception ex)
		{
			// A null ex throws NullReferenceException here; otherwise its message and stack trace
			// fill the fixed format.
			WriteLog(module, threadId, "Exception: {0}\n\n{1}", ex.Message, ex.StackTrace);
		}
	}
}
