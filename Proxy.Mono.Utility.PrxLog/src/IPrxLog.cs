/*
 * Defines the sink that Logger forwards every message to, tagged with the module name and the
 * managed thread id.
 */
using System;

namespace Proxy.Mono.Utility.PrxLog
{
	public interface IPrxLog
	{
		/// <summary>
		/// Logger.LoggerContext reads and writes this property directly on the current sink.
		/// </summary>
		nint LoggerContext { get; set; }

		void WriteError(string module, int threadId, string format, params object[] arguments);
		void WriteDebug(string module, int threadId, string format, params object[] arguments);
		void WriteInfo(string module, int threadId, string format, params object[] arguments);
		void WriteWarning(string module, int threadId, string format, params object[] arguments);
		void WriteException(string module, int threadId, Exception ex);
	}
}
