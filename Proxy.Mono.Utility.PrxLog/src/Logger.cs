/*
 * Per-module front end that checks each message against LogManager's level and debug flag mask,
 * then forwards the messages that pass to the current LogManager.PrxLog sink. Each message is
 * tagged with the module name and the calling thread's managed id. The settings and the sink are
 * read at call time, so changes in LogManager apply to existing loggers at once. DumpHex turns a
 * byte range into debug lines of sixteen bytes each.
 */
using System;
using System.Text;
using System.Threading;

namespace Proxy.Mono.Utility.PrxLog
{
	public class Logger
	{
		private string module;

		/// <summary>
		/// The value is not stored per logger: it reads and writes the shared sink's context, so
		/// every Logger sees the same value.
		/// </summary>
		public nint LoggerContext
		{
			get
			{
				return LogManager.PrxLog.LoggerContext;
			}
			set
			{
				LogManager.PrxLog.LoggerContext = value;
			}
		}

		public Logger(string Module)
		{
			this.module = Module;
		}

		public void WriteError(string format, params object[] arguments)
		{
			// The comparison relies on LogLevel's ordering, so errors are written at every level
			// except None.
			if (LogManager.LogLevel < LogLevel.Error)
			{
				return;
			}

			LogManager.PrxLog.WriteError(module, Thread.CurrentThread.ManagedThreadId, format, arguments);
		}

		/// <summary>
		/// The flags argument is not checked here; only the debug, info and dump overloads test it.
		/// </summary>
		public void WriteError(ulong flags, string format, params object[] arguments)
		{
			if (LogManager.LogLevel < LogLevel.Error)
			{
				return;
			}

			LogManager.PrxLog.WriteError(module, Thread.CurrentThread.ManagedThreadId, format, arguments);
		}

		public void WriteDebug(string format, params object[] arguments)
		{
			if (LogManager.LogLevel < LogLevel.Debug)
			{
				return;
			}

			LogManager.PrxLog.WriteDebug(module, Thread.CurrentThread.ManagedThreadId, format, arguments);
		}

		public void WriteDebug(ulong flags, string format, params object[] arguments)
		{
			if (LogManager.LogLevel < LogLevel.Debug)
			{
				return;
			}

			// A message passes only if flags shares at least one bit with LogManager.DebugFlags,
			// so flags 0 is always dropped.
			if (LogManager.CheckDebugFlags(flags))
			{
				LogManager.PrxLog.WriteDebug(module, Thread.CurrentThread.ManagedThreadId, format, arguments);
			}
		}

		public void WriteDebugWithPrefix(ulong flags, string prefix, string format, params object[] arguments)
		{
			if (LogManager.LogLevel < LogLevel.Debug)
			{
				return;
			}

			if (LogManager.CheckDebugFlags(flags))
			{
				LogManager.PrxLog.WriteDebug(module, Thread.CurrentThread.ManagedThreadId, prefix + format, arguments);
			}
		}

		public void WriteInfo(string format, params object[] arguments)
		{
			if (LogManager.LogLevel < LogLevel.Info)
			{
				return;
			}

			LogManager.PrxLog.WriteInfo(module, Thread.CurrentThread.ManagedThreadId, format, arguments);
		}

		public void WriteInfo(ulong flags, string format, params object[] arguments)
		{
			if (LogManager.LogLevel < LogLevel.Info)
			{
				return;
			}

			// Info messages with flags are also filtered by the debug flag mask.
			if (LogManager.CheckDebugFlags(flags))
			{
				LogManager.PrxLog.WriteInfo(module, Thread.CurrentThread.ManagedThreadId, format, arguments);
			}
		}

		public void WriteWarning(string format, params object[] arguments)
		{
			if (LogManager.LogLevel < LogLevel.Warning)
			{
				return;
			}

			LogManager.PrxLog.WriteWarning(module, Thread.CurrentThread.ManagedThreadId, format, arguments);
		}

		public void WriteWarning(ulong flags, string format, params object[] arguments)
		{
			if (LogManager.LogLevel < LogLevel.Warning)
			{
				return;
			}

			LogManager.PrxLog.WriteWarning(module, Thread.CurrentThread.ManagedThreadId, format, arguments);
		}

		public void WriteException(Exception ex)
		{
			if (LogManager.LogLevel < LogLevel.Error)
			{
				return;
			}

			LogManager.PrxLog.WriteException(module, Thread.CurrentThread.ManagedThreadId, ex);
		}

		public void WriteException(ulong flags, Exception ex)
		{
			if (LogManager.LogLevel < LogLevel.Error)
			{
				return;
			}

			LogManager.PrxLog.WriteException(module, Thread.CurrentThread.ManagedThreadId, ex);
		}

		public string Module
		{
			get
			{
				return module;
			}
		}

		public void DumpHex(ulong flags, string dataSourceName, byte[] Data, int Offset = 0, int Count = -1)
		{
			if (LogManager.LogLevel < LogLevel.Debug)
			{
				return;
			}

			if (!LogManager.CheckDebugFlags(flags))
			{
				return;
			}

			// Count -1 means the rest of the array from Offset; for example, 40 bytes at offset 8
			// give Count 32.
			if (Count == -1)
			{
				Count = Data.Length - Offset;
			}

			LogManager.PrxLog.WriteDebug(module, Thread.CurrentThread.ManagedThreadId, string.Format("dump: {0}, size: {1}", dataSourceName, Count));

			// Each pass writes one line of up to sixteen bytes, each shown as two lowercase hex
			// digits in brackets. For example, Count 20 gives one line of 16 bytes and one of 4.
			for (int i = 0; i < Count; i += 0x10)
			{
				StringBuilder strBuf = new StringBuilder();

				for (int j = 0; j < 0x10; j++)
				{
					if (i + j >= Count)
					{
						break;
					}

					// An index outside Data throws IndexOutOfRangeException here.
					strBuf.AppendFormat("[{0:x2}] ", Data[Offset + i + j]);
				}

				LogManager.PrxLog.WriteDebug(module, Thread.CurrentThread.ManagedThreadId, strBuf.ToString());
			}
		}
	}
}
