/*
 * Holds a process-wide configuration handler and version, a do-nothing default handler, and two
 * helpers that read and write named settings through whichever handler is installed.
 * PrxDebugLogConfig turns the log level and debug flags into decimal strings and back, moving them
 * between the handler and LogManager. WorkstationConfig creates a workstation GUID and a six-digit
 * PIN on first read, stores them, and writes connection parameters under prefixed keys. Every read
 * and write goes through Global.Handler at the time of the call, so a real handler must be
 * assigned before values are kept anywhere.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Utility.PrxConfig
{
    /// <summary>
    /// the interface for the ProxyConfig sub folder
    /// </summary> 
    public class Global
    {
        /// <summary>
        /// Guards both the lazy default and the setter, so concurrent first reads all see one
        /// Version instance.
        /// </summary>
        private static readonly object versionlock = new object();

        private static Version version;

        /// <summary>
        /// Starts as the no-op handler, so callers get empty values rather than a null reference
        /// before a real handler is assigned.
        /// </summary>
        private static IPrxConfigHandler config = new EmptyConfigHandler();
        public static IPrxConfigHandler Handler
        {
            get => config;
            set => config = value;
        }

        /// <summary>
        /// gets/sets the version number for 
        /// ALL classes that use this
        /// instance of the Global object
        /// (Thread Safe)
        /// </summary>
        public static Version Version
        {
            get
            {
                lock (versionlock)
                {
                    // The first read without a prior set yields 1.1.1, and setting null makes the
                    // next read create 1.1.1 again.
                    if (version == null)
                    {
                        version = new Version(1, 1, 1);
                    }

                    return version;
                }
            }
            set
            {
                lock (versionlock)
                {
                    version = value;
                }
            }
        }
    }

    /// <summary>
    /// the interface for the ProxyConfig
    /// sub folder inside the ProxyConfig
    /// assembly
    /// AND 
    /// used to error check
    /// initialization
    /// </summary> 
    /// 
    public class EmptyConfigHandler : IPrxConfigHandler
    {
        #region IPrxConfigHandler Members

        public void RemoveValue(string Name)
        {
        }
        public void GetValue(string Name, out string Value)
        {
            // Returns an empty string rather than null, which Load treats as an unset level and
            // which parses to zero flags.
            Value = "";
        }
        public void SetValue(string Name, string Value)
        {
        }

        public void GetUserPreferenceValue(string Name, out string Value)
        {
            Value = "";
        }
        public void SetUserPreferenceValue(string Name, string Value)
        {
        }

        public void GetValue(string Name, out Dictionary<string, string> Value)
        {
            // The collection overloads yield null, not an empty collection, so callers must check
            // for null.
            Value = null;
        }
        public void SetValue(string Name, Dictionary<string, string> Value)
        {
        }
        public void GetValue(string Name, out List<Dictionary<string, string>> Value)
        {
            Value = null;
        }
        public void SetValue(string Name, List<Dictionary<string, string>> Value)
        {
        }
        public void Save()
        {
        }
        public void Reload()
        {
        }
        #endregion
    }

    /// <summary>
    /// the interface for the ProxyConfig
    /// sub folder inside the ProxyConfig
    /// assembly
    /// </summary> 
    public class PrxDebugLogConfig
    {
        #region should match LogLevel enum !

        /// <summary>
        /// Keys under which the level and flags are stored in the handler as decimal text.
        /// </summary>
        private const string PreferenceKeyDebugLevel = "DiagPreferenceLevel";
        private const string PreferenceKeyDebugFlags = "DiagPreferenceFlags";
        #endregion

        public static PrxDebugLogConfig Instance = new PrxDebugLogConfig();

        public PrxDebugLogConfig()
        {
        }

        /// <summary>
        /// loads the log manager configuration from the host handler
        /// </summary>
        public void Load()
        {
            //
            //  load the basic settings (if they exist)
            //  first, the diag level
            //
            Global.Handler.GetValue(PreferenceKeyDebugLevel, out string DiagMask);

            // A null or empty level falls back to Warning, while a non-empty value that will not
            // parse reaches PersistToDebugLevel and becomes LogLevel.None instead.
            if (string.IsNullOrEmpty(DiagMask))
            {
                LogManager.LogLevel = LogLevel.Warning;
            }
            else
            {
                LogManager.LogLevel = PersistToDebugLevel(DiagMask);
            }
            //
            //  and then flags
            //
            Global.Handler.GetValue(PreferenceKeyDebugFlags, out string DebugFlags);

            // Only null is tested here, but an empty or non-numeric string still ends as 0 because
            // PersistToDebugFlags returns 0 when parsing fails.
            if (DebugFlags == null)
            {
                LogManager.DebugFlags = 0;
            }
            else
            {
                LogManager.DebugFlags = PersistToDebugFlags(DebugFlags);
            }
        }
        /// <summary>
        /// saves the debug level
        /// </summary>
        public void SaveLevel()
        {
            // Stores the level as its integer text, the form Load reads back through
            // PersistToDebugLevel.
            Global.Handler.SetValue(PreferenceKeyDebugLevel, DebugLevelToPersist(LogManager.LogLevel));
        }

        /// <summary>
        /// saves the debug FLAGS
        /// </summary>
        public void SaveFlags()
        {
            Global.Handler.SetValue(PreferenceKeyDebugFlags, DebugFlagsToPersist(LogManager.DebugFlags));
        }

        /// <summary>
        /// converts debug level (an integer associated with an enum typically)
        /// to a string that might have that value
        /// </summary>
        public string DebugLevelToPersist(LogLevel Level)
        {
            // Round-trips with PersistToDebugLevel, so a level whose integer value is 3 is stored
            // as "3".
            return $"{(int)Level}";
        }

        /// <summary>
        /// converts a 64-bit unsigned long to a string
        /// </summary>
        public string DebugFlagsToPersist(ulong Flags)
        {
            // Writes decimal text, so flags 0x11 are stored as "17".
            return string.Format("{0}", Flags);
        }

        /// <summary>
        /// converts a string to a debug level
        /// </summary>
        public LogLevel PersistToDebugLevel(string Level)
        {
            if (int.TryParse(Level, out int ParsedLevel))
            {
                // Any parsed integer is cast, including values that name no LogLevel member,
                // because an enum cast does no range check.
                return (LogLevel)ParsedLevel;
            }

            return LogLevel.None;
        }

        /// <summary>
        /// converts a string to a 64-bit unsigned long
        /// </summary>
        public ulong PersistToDebugFlags(string Flags)
        {
            // Hex text, negative numbers and values above ulong.MaxValue fail to parse and give 0.
            if (ulong.TryParse(Flags, out ulong ParsedFlags))
            {
                return ParsedFlags;
            }

            return 0;
        }
    }

    /// <summary>
    /// The properties lock on the instance, so one read-generate-store sequence is not interleaved
    /// with another on the same object.
    /// </summary>
    public class WorkstationConfig
    {
        public static WorkstationConfig Instance = new WorkstationConfig();

        public WorkstationConfig()
        {
        }

        /// <summary>
        /// When no stored text exists, a new GUID is created, stored and returned, so later reads
        /// return it for as long as the handler keeps it. With the no-op handler, each read yields
        /// a fresh GUID.
        /// </summary>
        public Guid WorkstationId
        {
            get
            {
                lock (this)
                {
                    Global.Handler.GetValue("prxworkstationid", out string GUIDAsText);

                    if (GUIDAsText == null || GUIDAsText.Length == 0)
                    {
                        Guid NewGuid = Guid.NewGuid();

                        Global.Handler.SetValue("prxworkstationid", NewGuid.ToString());

                        return NewGuid;
                    }

                    // Stored text that is not a valid GUID makes the Guid constructor throw
                    // FormatException.
                    return new Guid(GUIDAsText);

                }
            }
            set
            {
                lock (this)
                {
                    string GUIDAsText = value.ToString();

                    Global.Handler.SetValue("prxworkstationid", GUIDAsText);
                }
            }
        }

        public static string NewPIN()
        {
            const uint Range = 900_000;

            using (RandomNumberGenerator Rng = RandomNumberGenerator.Create())
            {
                byte[] Bytes = new byte[4];
                uint Value;

                // Rejection sampling: uint.MaxValue % 900000 is 167295, so draws at or above
                // 4294800000 (900000 × 4772) are redrawn. That leaves every remainder exactly 4772
                // times and the PIN uniform.
                do
                {
                    Rng.GetBytes(Bytes);
                    Value = BitConverter.ToUInt32(Bytes, 0);
                }
                while (Value >= uint.MaxValue - uint.MaxValue % Range);

                // Shifts the remainder 0..899999 into 100000..999999, so a draw of 1234567 gives
                // 334567 and the PIN "434567".
                return (100_000 + Value % Range).ToString();
            }

        }

        /// <summary>
        /// As with WorkstationId, the first read of an empty value generates and stores a PIN, and
        /// the setter stores any string without checking its format.
        /// </summary>
        public string HostPIN
        {
            get
            {
                lock (this)
                {
                    Global.Handler.GetValue("prxhostpin", out string PIN);

                    if (PIN == null || PIN.Length == 0)
                    {
                        PIN = NewPIN();

                        Global.Handler.SetValue("prxhostpin", PIN);
                    }

                    return PIN;
                }
            }
            set
            {
                lock (this)
                {
                    Global.Handler.SetValue("prxhostpin", value);
                }
            }
        }

        public bool SetProxyBestConnectToSessionParameters(string bstrProtocol, string bstrStation, string bstrGateway)
        {
            lock (this)
            {
                // Keys are scoped to the platform session id, so session 3 gives
                // ProxySharedMemoryBlock_Session3_protocol, _station and _gateway.
                string SMPrefix = string.Format("ProxySharedMemoryBlock_Session{0}_", Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler.SessionId);
                Global.Handler.SetValue(SMPrefix + "protocol", bstrProtocol);
                Global.Handler.SetValue(SMPrefix + "station", bstrStation);
                Global.Handler.SetValue(SMPrefix + "gateway", bstrGateway);
            }

            // Always returns true, and an exception from the handler propagates instead of
            // changing the result.
            return true;
        }

        public bool SetProxyBestConnectParameters(string bstrProtocol, string bstrStation, string bstrGateway)
        {
            lock (this)
            {
                // Stores the same three values as the session variant, but under keys without a
                // session id, so all sessions share them.
                string SMPrefix = "ProxySharedMemoryBlock_";
                Global.Handler.SetValue(SMPrefix + "protocol", bstrProtocol);
                Global.Handler.SetValue(SMPrefix + "station", bstrStation);
                Global.Handler.SetValue(SMPrefix + "gateway", bstrGateway);
            }

            return true;
        }
    }
}
