/*
 * Wraps a Logger so that every message from one object carries a fixed prefix, by default the
 * object's type name and hash code. Each call adds the prefix and hands the message to the Logger,
 * which applies the level and flag filtering. The exception calls skip the prefix and go straight
 * through.
 */
using System;

namespace Proxy.Mono.Utility.PrxLog
{
	public class InstanceLogger
	{
		private Logger ModuleLogger
		{
			get;
			set;
		}

		private string Prefix
		{
			get;
			set;
		}

		public InstanceLogger(Logger moduleLogger, object classInstance)
		{
			this.ModuleLogger = moduleLogger;
			// For example, an instance of type Foo with hash code 255 gives "Foo[0x000000ff]::",
			// and a null instance gives "unknown[0x00000000]::".
			this.Prefix = string.Format("{0}[0x{1:x8}]::", (classInstance != null && classInstance.GetType() != null) ? classInstance.GetType().Name : "unknown", classInstance != null ? classInstance.GetHashCode() : 0);
		}

		public InstanceLogger(Logger moduleLogger, string prefix)
		{
			this.ModuleLogger = moduleLogger;
			this.Prefix = prefix;
		}

		public void WriteError(string format, params object[] arguments)
		{
			// The prefix becomes part of the format string, so any braces in a custom prefix are
			// parsed as format items.
			this.ModuleLogger.WriteError(this.Prefix + format, arguments);
		}

		/// <summary>
		/// Logger ignores flags for errors and warnings, so this overload filters only by level.
		/// </summary>
		public void WriteError(ulong flags, string format, params object[] arguments)
		{
			this.ModuleLogger.WriteError(flags, this.Prefix + format, arguments);
		}

		public void WriteDebug(string format, params object[] arguments)
		{
			this.ModuleLogger.WriteDebug(this.Prefix + format, arguments);
		}

		public void WriteDebug(ulong flags, string format, params object[] arguments)
		{
			// The prefix is passed on its own so that it is joined to the format only after
			// Logger's level and flag checks pass.
			this.ModuleLogger.WriteDebugWithPrefix(flags, this.Prefix, format, arguments);
		}

		public void WriteInfo(string format, params object[] arguments)
		{
			this.ModuleLogger.WriteInfo(this.Prefix + format, arguments);
		}

		public void WriteInfo(ulong flags, string format, params object[] arguments)
		{
			this.ModuleLogger.WriteInfo(flags, this.Prefix + format, arguments);
		}

		public void WriteWarning(string format, params object[] arguments)
		{
			this.ModuleLogger.WriteWarning(this.Prefix + format, arguments);
		}

		public void WriteWarning(ulong flags, string format, params object[] arguments)
		{
			this.ModuleLogger.WriteWarning(flags, this.Prefix + format, arguments);
		}

		public void WriteException(Exception ex)
		{
			// Exceptions are written without the instance prefix.
			this.ModuleLogger.WriteException(ex);
		}

		public void WriteException(ulong flags, Exception ex)
		{
			this.ModuleLogger.WriteException(flags, ex);
		}

		public void DumpHex(ulong flags, string dataSourceName, byte[] Data, int Offset = 0, int Count = -1)
		{
			this.ModuleLogger.DumpHex(flags, dataSourceName, Data, Offset, Count);
		}
	}
}
