/*
 * Holds logging settings shared by every Logger: the level threshold, a debug flag mask, a list of
 * module names with an enabled subset, and the active IPrxLog sink. Both module lists are guarded
 * by a lock on the modules list. If no sink was assigned, the getter creates a
 * SystemDiagnosticsLogger the first time it is read.
 */
using System;
using System.Collections.Generic;

namespace Proxy.Mono.Utility.PrxLog
{
	public sealed class LogManager
	{
		private static IPrxLog m_PrxLog;

		private static object syncObj = new object();
		private static List<string> modules = new List<string>();
		private static List<string> enabledModules = new List<string>();
		private static ulong m_DebugFlags;

		/// <summary>
		/// This defaults to None, so no Logger writes anything until it is raised.
		/// </summary>
		public static LogLevel LogLevel { get; set; }

		public static void AddModule(string Module)
		{
			lock (modules)
			{
				if (!modules.Contains(Module))
				{
					modules.Add(Module);
				}
			}
		}

		public static void EnableModule(string Module, bool Enable)
		{
			lock (modules)
			{
				// Enabling or disabling a module that is not in the list adds it first.
				if (!modules.Contains(Module))
				{
					modules.Add(Module);
				}

				if (Enable && !enabledModules.Contains(Module))
				{
					enabledModules.Add(Module);
				}
				else if (!Enable && enabledModules.Contains(Module))
				{
					enabledModules.Remove(Module);
				}
			}
		}

		public static void RemoveModule(string Module)
		{
			lock (modules)
			{
				if (modules.Contains(Module))
				{
					modules.Remove(Module);
				}

				if (enabledModules.Contains(Module))
				{
					enabledModules.Remove(Module);
				}
			}
		}

		public static bool CheckModule(string Module)
		{
			lock (modules)
			{
				return enabledModules.Contains(Module);
			}
		}

		public static string[] Modules
		{
			get
			{
				lock (modules)
				{
					return modules.ToArray();
				}
			}
		}

		private LogManager()
		{
		}

		public static bool CheckDebugFlags(ulong flags)
		{
			// For example, mask 0x6 with flags 0x4 passes, and flags 0 never passes.
			return (flags & DebugFlags) != 0;
		}

		public static ulong DebugFlags
		{
			get
			{
				return m_DebugFlags;
			}
			set
			{
				m_DebugFlags = value;
			}
		}

		public static IPrxLog PrxLog
		{
			get
			{
				if (m_PrxLog == null)
				{
					lock (syncObj)
					{
						if (m_PrxLog == null)
						{
							m_PrxLog = new SystemDiagnosticsLogger();
						}
					}
				}
				return m_PrxLog;
			}
			set
			{
				// A null assignment is ignored, and the current sink stays in place.
				if (value != null)
				{
					m_PrxLog = value;
				}
			}
		}
	}
}
