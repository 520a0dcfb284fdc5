/*
 * Defines single-bit flags for debug-log categories, a table from each flag to its printable name,
 * and conversions between LogLevel values and their names. The two conversions use the same five
 * spellings, so a level written by LogLevelToString reads back with StringToLogLevel.
 */
using System;
using System.Collections.Generic;

namespace Proxy.Mono.Utility.PrxLog
{
	public class DBG
	{
		/// <summary>
		/// Keys must stay unique: adding BRIDENOR here would repeat the TOPLEVELAPP key, and the
		/// collection initializer would throw during type initialization.
		/// </summary>
		public static readonly Dictionary<ulong, string> DebugFlagsMap = new Dictionary<ulong, string>
		{
			{ TRANSPORT, "TRANSPORT" },
			{ NETCLIENT, "NETCLIENT" },
			{ CONNECTIONNEG, "CONNECTIONNEG" },
			{ TRANSPORTDATAFLOW, "TRANSPORTDATAFLOW" },
			{ CERT, "CERT" },
			{ ASF, "ASF" },
			{ ASFDATAFLOW, "ASFDATAFLOW" },
			{ MSGSERVER, "MSGSERVER" },
			{ DATASET, "DATASET" },
			{ RPC, "RPC" },
			{ STATRPT, "STATRPT" },
			{ HOSTSETTINGS, "HOSTSETTINGS" },
			{ HOSTSERVER, "HOSTSERVER" },
			{ TOPLEVELAPP, "TOPLEVELAPP" },
			{ SCREENCAPTURING, "SCREENCAPTURING" },
			{ SCREENDATA, "SCREENDATA" },
			{ INPUTINJECTION, "INPUTINJECTION" },
			{ _VACANT_, "_VACANT_" },
			{ WEBSOCKETS, "WEBSOCKETS" },
			{ WEBSOCKETDATA, "WEBSOCKETDATA" },
			{ RECORDING, "RECORDING" },
			{ REMOTECONTROLAPP, "REMOTECONTROLAPP" },
			{ REMOTECONTROLAPPTK, "REMOTECONTROLAPPTK" },
			{ CLIPBOARD, "CLIPBOARD" },
			{ TERMINAL, "TERMINAL" }
		};
		
		/// <summary>
		/// Each flag is one bit, from 0x100 up to bit 32, so flags can be OR'd into one mask. For
		/// example, TRANSPORT | CERT gives 0x1100. No flag here uses the low eight bits.
		/// </summary>
		public const ulong TRANSPORT = 0x0000000000000100;
		public const ulong NETCLIENT = 0x0000000000000200;
		public const ulong CONNECTIONNEG = 0x0000000000000400;
		public const ulong TRANSPORTDATAFLOW = 0x0000000000000800;
		public const ulong CERT = 0x0000000000001000;
		public const ulong ASF = 0x0000000000002000;
		public const ulong ASFDATAFLOW = 0x0000000000004000;
		public const ulong MSGSERVER = 0x0000000000008000;
		public const ulong DATASET = 0x0000000000010000;
		public const ulong RPC = 0x0000000000020000;
		public const ulong STATRPT = 0x0000000000040000;
		public const ulong HOSTSETTINGS = 0x0000000000080000;
		public const ulong HOSTSERVER = 0x0000000000100000;
		public const ulong TOPLEVELAPP = 0x0000000000200000;
		public const ulong SCREENCAPTURING = 0x0000000000400000;
		public const ulong SCREENDATA = 0x0000000000800000;
		public const ulong INPUTINJECTION = 0x0000000001000000;
		public const ulong _VACANT_ = 0x0000000002000000;
		public const ulong WEBSOCKETS = 0x0000000004000000;
		public const ulong WEBSOCKETDATA = 0x0000000008000000;
		public const ulong RECORDING = 0x0000000010000000;
		public const ulong REMOTECONTROLAPP = 0x0000000020000000;
		public const ulong REMOTECONTROLAPPTK = 0x0000000040000000;
		public const ulong CLIPBOARD = 0x0000000080000000;
		/// <summary>
		/// This is bit 32, which does not fit in 32 bits and is why the flags are ulong.
		/// </summary>
		public const ulong TERMINAL = 0x0000000100000000;
		/// <summary>The mobile app's own settings code (011 MobileSettings) logs under the top-level app flag.</summary>
		public const ulong BRIDENOR = TOPLEVELAPP;

		/// <summary>
		/// Returns null for any value outside the five named cases, such as an out-of-range integer
		/// cast to LogLevel.
		/// </summary>
		public static string LogLevelToString(LogLevel level)
		{
			switch (level)
			{
				case LogLevel.None:
					return "None";
				case LogLevel.Error:
					return "Error";
				case LogLevel.Warning:
					return "Warning";
				case LogLevel.Info:
					return "Info";
				case LogLevel.Debug:
					return "Debug";
			}
			return null;
		}

		/// <summary>
		/// Matching is exact and case-sensitive, so "debug" throws, while null or "" quietly yields
		/// None.
		/// </summary>
		public static LogLevel StringToLogLevel(string levelStr)
		{
			if (string.IsNullOrEmpty(levelStr))
				return LogLevel.None;

			if (levelStr.Equals("None"))
				return LogLevel.None;
			if (levelStr.Equals("Error"))
				return LogLevel.Error;
			if (levelStr.Equals("Warning"))
				return LogLevel.Warning;
			if (levelStr.Equals("Info"))
				return LogLevel.Info;
			if (levelStr.Equals("Debug"))
				return LogLevel.Debug;

			// Unknown text raises a plain Exception, not an ArgumentException, so callers must
			// catch Exception itself.
			throw new Exception("Wrong Log Level: " + levelStr);
		}
	}
}
