/*
 * Stores and restores the mobile host's settings through an IPrxConfigHandler key-value store: the
 * main settings object goes under one key as URL-encoded JSON, and logging, video bitrate, sleep,
 * disconnect timeouts, the last MDM configuration and the last sharing state each use their own
 * keys. Initialize must run first, because it records the platform, mode and form factor that
 * later saves and defaults read, and it then applies the stored logging level. On iOS,
 * SaveToConfig guards the write with a timestamp lock key in the same store. It also merges
 * gateway status between the in-memory settings singleton and a freshly loaded copy before
 * writing. The property accessors that touch the store log and swallow errors and fall back to
 * fixed defaults. The load and save methods for whole settings, logging and sharing state wrap
 * failures in FailedLoadSettingsException or FailedSaveSettingsException.
 */
using System;
using System.Json;
using System.Net;
using System.Threading;
using BrideNor.Interfaces;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using PhServer = Proxy.Mono.Host.PhServer;
using PhSettings = Proxy.Mono.Host.PhSettings;
using PrxPlatformInfo = Proxy.Mono.Utility.PrxPlatformInfo;

namespace BrideNor.Host
{
    /// <summary>
    /// One instance wraps one config handler. The settings data itself lives in the
    /// PhSettings.Settings singleton, so this class mostly moves that object to and from the store
    /// and keeps a few extra keys beside it.
    /// </summary>
    public class MobileSettings
    {
        public MobileSettings(IPrxConfigHandler config)
        {
            Config = config;
            // Stays false until Initialize passes a value, so a SaveToConfig made before
            // Initialize takes the full-save branch if it reaches the iOS path.
            SaveActiveGatewayConfigsStatusOnly = false;
        }

        public void Initialize(HostServerPlatform platform, HostServerMode mode, HostDeviceFormFactor formFactor, bool saveActiveGatewayConfigsStatusOnly)
        {
            Log.WriteInfo(DBG.BRIDENOR, "Initialize Called: Platform: {0}, Mode: {1}, Form Factor: {2}, SaveGatewayConfigsStatusOnly: {3}",
                                                                     platform, mode, formFactor, saveActiveGatewayConfigsStatusOnly);
            FormFactor = formFactor;
            SaveActiveGatewayConfigsStatusOnly = saveActiveGatewayConfigsStatusOnly;
            // HostModuleState is a shared singleton. SaveToConfig tests ServerPlatform for IOS and
            // builds its merge copy from both values, so they must be set before any save.
            HostModuleState.Instance.ServerPlatform = platform;
            HostModuleState.Instance.ServerMode = mode;
			PhServer.Server.Instance.InitSettingsForMobileHost();
            // Runs after the shared state is set. An unparsable stored level or flag value makes
            // it throw FailedLoadSettingsException, with platform, mode and form factor already
            // applied.
            LoadLoggingSettings();
        }

        public void Reset()
        {
            Log.WriteInfo(DBG.BRIDENOR, "Reset Called");

            // Clearing this flag is the only way to make the next LoadFromConfig read the store
            // again.
            SettingsLoaded = false;
        }

        public void LoadFromConfig()
        {
            Log.WriteInfo(DBG.BRIDENOR, "LoadFromConfig Called");

            // Loads at most once per Reset. If LoadSettingsFromConfig throws, the flag stays false
            // and the next call retries.
            if (SettingsLoaded) return;

            LoadSettingsFromConfig(PhSettings.Settings.Instance, Config);

            SettingsLoaded = true;
        }

        public void SaveToConfig() // throws FailedSaveSettingsException
        {
            Log.WriteInfo(DBG.BRIDENOR, "SaveToConfig Called");

            // Only iOS gets the lock-and-merge path. Every other platform writes the in-memory
            // singleton directly with no lock, and FailedSaveSettingsException propagates to the
            // caller.
            if (HostModuleState.Instance.ServerPlatform == HostServerPlatform.IOS)
            {
                try
                {
                    Log.WriteDebug(DBG.BRIDENOR, "SaveToConfig Try and lock Config.");

                    // Waits for another writer's lock. Each pass reads the lock time and stops if
                    // there is none or it is at least 5 seconds old; otherwise it sleeps one
                    // second. After five passes, about 5 seconds, it goes ahead anyway. An
                    // unparsable lock value throws into the outer catch.
                    for (int n = 0; n < 5; Thread.Sleep(1000), n++)
                    {
                        string lockTimeStr;
                        Config.GetValue("writingToConfigLockTime", out lockTimeStr);
                        if (String.IsNullOrEmpty(lockTimeStr))
                            break;

                        // The lock value is DateTime.Ticks as decimal text, the same form written
                        // just below. Example: a lock stamped 2 seconds ago keeps the loop
                        // waiting, while one stamped 6 seconds ago counts as stale and ends the
                        // wait.
                        DateTime lockTime = new DateTime(long.Parse(lockTimeStr));
                        if (DateTime.Now - lockTime >= TimeSpan.FromSeconds(5))
                            break;
                    }

                    try
                    {
                        // Claims the lock with the current time. The finally below removes the key
                        // on every exit from this block.
                        Config.SetValue("writingToConfigLockTime", DateTime.Now.Ticks.ToString());
                        Log.WriteDebug(DBG.BRIDENOR, "SaveToConfig Config locked.");

                        // Create a DB to check for new settings saved by other instance - for Shared content.
                        DbDirectory db = new DbDirectory();

                        // A separate Settings object, not the singleton, receives what is
                        // currently stored, so other writers' changes can be compared with memory.
                        // It gets a new DbDirectory and the current platform and mode before it is
                        // filled from the store.
                        var empty_settings = new PhSettings.Settings();
                        empty_settings.Init(db);
                        empty_settings.InitializePlatform(HostModuleState.Instance.ServerPlatform);
                        empty_settings.InitializeMode(HostModuleState.Instance.ServerMode);

                        // This read goes through Global.Handler rather than the Config field. A
                        // FailedLoadSettingsException here ends up in the outer catch.
                        LoadSettingsFromConfig(empty_settings, Global.Handler);

                        // Now we are going to save changes we want to the config.
                        // Now with MDM we want to not save other changes, but do save what will help the status UI - gateway updates on the config so the Status View will have correct data.

                        Settings settings_to_save;
                        // Status-only mode writes the stored copy and changes only the active
                        // gateway's status fields in it. The active gateway is the in-memory entry
                        // with the lowest Ordinal, matched in the stored copy by StationSpecifier,
                        // Protocol and Port. With no active entry, no match, or an in-memory
                        // LastUpdate that is not newer, it returns without writing, and the
                        // finally still releases the lock.
                        if (SaveActiveGatewayConfigsStatusOnly)
                        {
                            settings_to_save = empty_settings;
                            var dst_gateway_cfg = GetActiveGatewayCfg(Settings.Instance.GatewayConfigs);
                            if (dst_gateway_cfg == null) return;
                            var src_gateway_cfg = empty_settings.GatewayConfigs.Find(x => x.StationSpecifier == dst_gateway_cfg.StationSpecifier && x.Protocol == dst_gateway_cfg.Protocol && x.Port == dst_gateway_cfg.Port);
                            // Example: in-memory LastUpdate later than the stored one copies
                            // LastStatus, LastUpdate and LastConnect into the stored copy. Equal
                            // timestamps count as not newer and lead to the early return.
                            if (src_gateway_cfg != null && dst_gateway_cfg.LastUpdate > src_gateway_cfg.LastUpdate)
                            {
                                src_gateway_cfg.LastStatus = dst_gateway_cfg.LastStatus;
                                src_gateway_cfg.LastUpdate = dst_gateway_cfg.LastUpdate;
                                src_gateway_cfg.LastConnect = dst_gateway_cfg.LastConnect;
                                Log.WriteDebug(DBG.BRIDENOR, "SaveToConfig Updated Saved Settings. Gateway: {0} {1}|{2}. Last Status: 0x{3:X8}",
                                    src_gateway_cfg.StationSpecifier, src_gateway_cfg.Protocol, src_gateway_cfg.Port, src_gateway_cfg.LastStatus);
                            }
                            else return;
                        }
                        else
                        {
                            // Full mode writes the whole in-memory singleton. First it pulls newer
                            // status the other way: the stored copy's lowest-Ordinal gateway is
                            // matched in memory by the same three keys, and its status fields
                            // overwrite the in-memory ones when its LastUpdate is later. Without a
                            // match the singleton is written unchanged.
                            settings_to_save = PhSettings.Settings.Instance;
                            var active_cfg = GetActiveGatewayCfg(empty_settings.GatewayConfigs);
                            if (active_cfg != null)
                            {
                                var save_cfg = Settings.Instance.GatewayConfigs.Find(x => x.StationSpecifier == active_cfg.StationSpecifier && x.Protocol == active_cfg.Protocol && x.Port == active_cfg.Port);
                                if (save_cfg != null && active_cfg.LastUpdate > save_cfg.LastUpdate)
                                {
                                    save_cfg.LastStatus = active_cfg.LastStatus;
                                    save_cfg.LastUpdate = active_cfg.LastUpdate;
                                    save_cfg.LastConnect = active_cfg.LastConnect;
                                    Log.WriteDebug(DBG.BRIDENOR, "SaveToConfig Updated Global Settings. Gateway: {0} {1}|{2}. Last Status: 0x{3:X8}",
                                        save_cfg.StationSpecifier, save_cfg.Protocol, save_cfg.Port, save_cfg.LastStatus);
                                }
                            }
                        }

                        // Now save "our" settings.
                        SaveSettingsToConfig(settings_to_save, Config);
                    }
                    finally
                    {
                        // Releases the lock after a write, an early return or an exception. If
                        // RemoveValue itself throws, that failure reaches the outer catch like any
                        // other.
                        Config.RemoveValue("writingToConfigLockTime");
                        Log.WriteDebug(DBG.BRIDENOR, "SaveToConfig Config unlocked.");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in locking, merging or writing lands here and is logged. In
                    // status-only mode a plain write of the in-memory settings follows without the
                    // merge. In full mode nothing is written and FailedSaveSettingsException is thrown.
                    Log.WriteError(DBG.BRIDENOR, "SaveToConfig Caught exception saving to Config: {0}", ex.Message);
                    // this save the current state of settings to the config, when it is saved through the UI... doesn't save the merge.
                    if (SaveActiveGatewayConfigsStatusOnly) SaveSettingsToConfig(PhSettings.Settings.Instance, Config);
                    else throw new FailedSaveSettingsException(String.Format("SaveToConfig() Failed to save settings to Config: {0}", ex.Message));
                }
            }
            else
            {
                SaveSettingsToConfig(PhSettings.Settings.Instance, Config);
            }
        }

        public string NetworkName
        {
            get
            {
                // Computed again on every read, so a changed station name shows at once. The
                // server manager's name gets the station name as its template, and macro
                // substitution mappings come from the platform info handler and the settings
                // singleton before the name is rendered.
                NetworkName name = new NetworkName(ServerMgr.Instance.NetworkName);
                name.SetTemplate(PhSettings.Settings.Instance.StationName);
                Server.InitializeMacroSubstitutionMappings(name,
                                                           PrxPlatformInfo.Global.Handler,
                                                           PhSettings.Settings.Instance);

                return name.ToString();
            }
        }

        public Version HostVersion
        {
            get
            {
                return Global.Version;
            }
        }

        public LogLevel LogLevel
        {
            get
            {
                // LogLevel and DebugFlags change LogManager in memory only; SaveLoggingSettings
                // persists them.
                return LogManager.LogLevel;
            }

            set
            {
                LogManager.LogLevel = value;
            }
        }

        public ulong DebugFlags
        {
            get
            {
                return LogManager.DebugFlags;
            }

            set
            {
                LogManager.DebugFlags = value;
            }
        }

        public void LoadLoggingSettings() // throws FailedLoadSettingsException
        {
            Log.WriteInfo(DBG.BRIDENOR, "LoadLoggingSettings Called");

            // Defaults used when the keys are missing or empty: Info level and no debug
            // flags.
            LogLevel logLevel = LogLevel.Info;
            // Both values are parsed before either is applied, so a parse failure leaves
            // LogManager unchanged.
            ulong logFlags = 0;
            try
            {
                string val;
                Config.GetValue("logLevel", out val);
                string flags;
                Config.GetValue("logFlags", out flags);
                if (!String.IsNullOrEmpty(val))
                {
                    // If DBG.StringToLogLevel throws on the stored text, the catch below rethrows
                    // it as FailedLoadSettingsException.
                    logLevel = DBG.StringToLogLevel(val);
                }
                if (!String.IsNullOrEmpty(flags))
                {
                    // Flags are stored as decimal text, the form SaveLoggingSettings writes. Hex
                    // or out-of-range text makes ulong.Parse throw.
                    logFlags = ulong.Parse(flags);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(DBG.BRIDENOR, "LoadLoggingSettings Caught exception loading from Config: {0}", ex.Message);
                throw new FailedLoadSettingsException(String.Format("LoadLoggingSettings() Failed to load settings from the Config: {0}", ex.Message));
            }

            LogManager.LogLevel = logLevel;
            LogManager.DebugFlags = logFlags;

            var flags_as_string = "";
            // Lists, comma separated, the name of every mapped flag set in logFlags, in the map's
            // key order. Example: logFlags 5 with map keys 1, 2 and 4 names the flags for 1 and 4.
            // Set bits with no map entry are not named.
            foreach (ulong flag in DBG.DebugFlagsMap.Keys)
            {
                if ((flag & logFlags) != 0)
                {
                    if (flags_as_string.Length == 0)
                    {
                        flags_as_string += DBG.DebugFlagsMap[flag];
                    }
                    else
                    {
                        flags_as_string += ", " + DBG.DebugFlagsMap[flag];
                    }
                }
            }
            Log.WriteInfo(DBG.BRIDENOR, "LoadLoggingSettings Log Level: {0}, Debug Flags: {1}", logLevel, flags_as_string);

            Log.WriteInfo(DBG.BRIDENOR, "Platform Version Name: " + PrxPlatformInfo.Global.Handler.PlatformVersionName);
            Log.WriteInfo(DBG.BRIDENOR, String.Format("Platform Version: {0}", PrxPlatformInfo.Global.Handler.PlatformVersion));
            Log.WriteInfo(DBG.BRIDENOR, String.Format("Host Version: {0}", HostVersion));
        }

        public void SaveLoggingSettings() // throws FailedLoadSettingsException
        {
            Log.WriteInfo(DBG.BRIDENOR, "SaveLoggingSettings Called Log Level: {0}, Debug Flags: {1:X16}", LogManager.LogLevel, LogManager.DebugFlags);

            try
            {
                string val = DBG.LogLevelToString(LogManager.LogLevel);
                // Written as plain decimal, not the hex in the log line above, because
                // LoadLoggingSettings reads it back with ulong.Parse.
                string flags = String.Format("{0}", LogManager.DebugFlags);
                Config.SetValue("logLevel", val);
                Config.SetValue("logFlags", flags);
            }
            catch (Exception ex)
            {
                Log.WriteError(DBG.BRIDENOR, "SaveLoggingSettings Caught exception saving to Config: {0}", ex.Message);
                throw new FailedLoadSettingsException(String.Format("SaveLoggingSettings() Failed to save settings to Config: {0}", ex.Message));
            }
        }

        public VideoSettings VideoSettings
        {
            get
            {
                try
                {
                    string bitrate;
                    Config.GetValue("videoSettings_Bitrate", out bitrate);
                    if (!String.IsNullOrEmpty(bitrate))
                    {
                        Log.WriteInfo(DBG.BRIDENOR, "VideoSettings Get() Bitrate: {0}", bitrate);
                        // A stored bitrate takes priority over the form-factor default. If
                        // StringToVideoBitrate throws, the error is logged and the default below
                        // is returned.
                        return new VideoSettings(VideoSettingsConversions.StringToVideoBitrate(bitrate));
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "VideoSettings Caught exception loading from Config {0}", ex.Message);
                }

                // Falls back to the default for FormFactor, which Initialize sets; before
                // Initialize it holds the enum's default value.
                return new VideoSettings(FormFactor);
            }

            set
            {
                Log.WriteInfo(DBG.BRIDENOR, "VideoSettings Set() Bitrate: {0}", value.Bitrate);

                try
                {
                    // Only the bitrate is persisted. A failed write is logged and dropped, so the
                    // caller gets no error.
                    Config.SetValue("videoSettings_Bitrate", VideoSettingsConversions.VideoBitrateToString(value.Bitrate));
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "VideoSettings Caught exception saving to Config {0}", ex.Message);
                }
            }
        }

        public bool PreventSleep
        {
            get
            {
                try
                {
                    string strVal;
                    Config.GetValue("preventSleep", out strVal);
                    if (!String.IsNullOrEmpty(strVal))
                    {
                        Log.WriteInfo(DBG.BRIDENOR, "PreventSleep Get: {0}", strVal);
                        // Only the exact text "true" gives true; any other non-empty value, "True"
                        // included, gives false. A missing or empty key, or a read error, gives
                        // true.
                        return (strVal == "true");
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "PreventSleep Caught exception loading from Config {0}", ex.Message);
                }
                return true;
            }

            set
            {
                Log.WriteInfo(DBG.BRIDENOR, "PreventSleep Set: {0}", value);

                try
                {
                    // Writes lowercase text so the getter's exact comparison matches.
                    Config.SetValue("preventSleep", (value ? "true" : "false"));
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "PreventSleep Caught exception saving to Config {0}", ex.Message);
                }
            }
        }
        public int DisconnectIfNobodyConnectsAfter
        {
            get
            {
                try
                {
                    string timeToWaitStr;
                    Config.GetValue("disconnectIfNobodyConnectsAfter", out timeToWaitStr);
                    if (!String.IsNullOrEmpty(timeToWaitStr))
                    {

                        Log.WriteInfo(DBG.BRIDENOR, "DisconnectIfNobodyConnectsAfter Get() Time in minutes (-1 is 'Never'): {0}", timeToWaitStr);

                        // The value is in minutes, with -1 meaning never, as the log text says.
                        // Non-numeric text makes int.Parse throw; that is logged and yields the
                        // default 5, as a missing key does.
                        return int.Parse(timeToWaitStr);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "DisconnectIfNobodyConnectsAfter Caught exception loading from Config {0}", ex.Message);
                }
                return 5;
            }

            set
            {
                Log.WriteInfo(DBG.BRIDENOR, "DisconnectIfNobodyConnectsAfter Set() Time in minutes (-1 is 'Never'): {0}", value);

                try
                {
                    Config.SetValue("disconnectIfNobodyConnectsAfter", String.Format("{0}", value));
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "DisconnectIfNobodyConnectsAfter Caught exception saving to Config {0}", ex.Message);
                }
            }
        }

        public int DisconnectWhenAllViewersLeftAfter
        {
            get
            {
                try
                {
                    string timeToWaitStr;
                    Config.GetValue("disconnectWhenAllViewersLeftAfter", out timeToWaitStr);
                    if (!String.IsNullOrEmpty(timeToWaitStr))
                    {

                        Log.WriteInfo(DBG.BRIDENOR, "DisconnectWhenAllViewersLeftAfter Get() Time in minutes (-1 is 'Never'): {0}", timeToWaitStr);

                        return int.Parse(timeToWaitStr);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "DisconnectWhenAllViewersLeftAfter Caught exception loading from Config {0}", ex.Message);
                }
                // Same scheme as the previous timeout, but the default is 1 minute.
                return 1;
            }

            set
            {
                Log.WriteInfo(DBG.BRIDENOR, "DisconnectWhenAllViewersLeftAfter Set() Time in minutes (-1 is 'Never'): {0}", value);

                try
                {
                    Config.SetValue("disconnectWhenAllViewersLeftAfter", String.Format("{0}", value));
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "DisconnectWhenAllViewersLeftAfter Caught exception saving to Config {0}", ex.Message);
                }
            }
        }

        public MDMConfiguration LastMDMConfiguration
        {
            get
            {
                try
                {
                    // bExists becomes true when any of the five keys has a non-empty value. With
                    // none set, the getter returns null rather than an empty configuration.
                    bool bExists = false;
                    MDMConfiguration mdmconfig = new MDMConfiguration();

                    string externalUrl = "";
                    Config.GetValue("mdm_external_settings_url", out externalUrl);
                    if (!String.IsNullOrEmpty(externalUrl))
                    {
                        Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration externalUrl: {0}", externalUrl);
                        mdmconfig.ExternalSettingsUrl = externalUrl;
                        bExists = true;
                    }

                    string internalUrl = "";
                    Config.GetValue("mdm_internal_settings_url", out internalUrl);
                    if (!String.IsNullOrEmpty(internalUrl))
                    {
                        Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration internalUrl: {0}", internalUrl);
                        mdmconfig.InternalSettingsUrl = internalUrl;
                        bExists = true;
                    }

                    string resetSettings;
                    Config.GetValue("mdm_reset_settings", out resetSettings);
                    if (!String.IsNullOrEmpty(resetSettings))
                    {
                        Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration resetSettings: {0}", resetSettings);
                        // Boolean keys compare exactly with "true", as PreventSleep does.
                        mdmconfig.ResetSettings = (resetSettings == "true");
                        bExists = true;
                    }

                    string resetGateways;
                    Config.GetValue("mdm_reset_gateways", out resetGateways);
                    if (!String.IsNullOrEmpty(resetGateways))
                    {
                        Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration resetGateways: {0}", resetGateways);
                        mdmconfig.ResetGateways = (resetGateways == "true");
                        bExists = true;
                    }

                    string processinError;
                    Config.GetValue("mdm_processing_error", out processinError);
                    if (!String.IsNullOrEmpty(processinError))
                    {
                        Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration processingError: {0}", processinError);
                        // Only the message survives storage, so the error always comes back as a
                        // new FailedLoadSettingsException.
                        mdmconfig.ProcessingError = new FailedLoadSettingsException(processinError);
                        bExists = true;
                    }

                    return bExists ? mdmconfig : null;
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "LastMDMConfiguration Caught exception loading from Config {0}", ex.Message);
                    // A read error gives the same null as having no stored configuration.
                    return null;
                }
            }

            set
            {
                try
                {
                    // null removes all five keys, after which the getter returns null.
                    if (value == null)
                    {
                        Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration Resetting saved MDM configuration (setting it to empty values).");
                        Config.RemoveValue("mdm_external_settings_url");
                        Config.RemoveValue("mdm_internal_settings_url");
                        Config.RemoveValue("mdm_reset_settings");
                        Config.RemoveValue("mdm_reset_gateways");
                        Config.RemoveValue("mdm_processing_error");
                    }
                    else
                    {
                        if (String.IsNullOrEmpty(value.ExternalSettingsUrl))
                        {
                            Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration Resetting MDM key-value: {0}.", "external_settings_url");
                            Config.RemoveValue("mdm_external_settings_url");
                        }
                        else
                        {
                            Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration Setting MDM key-value: {0} : {1}.", "external_settings_url", value.ExternalSettingsUrl);
                            Config.SetValue("mdm_external_settings_url", value.ExternalSettingsUrl);
                        }

                        if (String.IsNullOrEmpty(value.InternalSettingsUrl))
                        {
                            Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration Resetting MDM key-value: {0}.", "internal_settings_url");
                            Config.RemoveValue("mdm_internal_settings_url");
                        }
                        else
                        {
                            Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration Setting MDM key-value: {0} : {1}.", "internal_settings_url", value.InternalSettingsUrl);
                            Config.SetValue("mdm_internal_settings_url", value.InternalSettingsUrl);
                        }

                        Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration Setting MDM key-value: {0} : {1}.", "reset_settings", value.ResetSettings);
                        // Both reset flags are always written, even when false, so after any
                        // non-null set the getter returns a configuration, not null.
                        Config.SetValue("mdm_reset_settings", (value.ResetSettings ? "true" : "false"));

                        Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration Setting MDM key-value: {0} : {1}.", "reset_gateways", value.ResetGateways);
                        Config.SetValue("mdm_reset_gateways", (value.ResetGateways ? "true" : "false"));

                        if (value.ProcessingError != null)
                        {
                            Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration Setting this MDM Configuration had processing error: {0}.", value.ProcessingError.Message);
                            Config.SetValue("mdm_processing_error", value.ProcessingError.Message);
                        }
                        else
                        {
                            Log.WriteInfo(DBG.BRIDENOR, "LastMDMConfiguration Setting this MDM Configuration had no processing error.");
                            Config.RemoveValue("mdm_processing_error");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed. A failure part way through leaves the keys
                    // handled before it already written or removed.
                    Log.WriteError(DBG.BRIDENOR, "LastMDMConfiguration Caught exception saving to Config {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// A JSON-serialisable snapshot of a SharingStateSummary plus the time it was captured,
        /// used to persist the last sharing state under one config key.
        /// </summary>
        internal class SavedSharingStateSummary
        {
            public SavedSharingStateSummary()
            {
                LastState = SharingState.None;
                LastError = null;
                SharingType = SharingType.None;
                GatewayStationSpecifier = null;
                GatewayProtocol = null;
                GatewayPort = 0;
                TimeStamp = DateTime.MinValue;
            }
            /// <summary>
            /// TimeStamp is the moment of capture, not a value from the summary. The error is
            /// reduced to its message and HResult.
            /// </summary>
            public SavedSharingStateSummary(SharingStateSummary summary)
            {
                LastState = summary.LastState;

                if (summary.LastError != null)
                    LastError = new SharingExceptionRep(summary.LastError.Message, summary.LastError.HResult);

                SharingType = summary.SharingType;
                GatewayStationSpecifier = summary.GatewayStationSpecifier;
                GatewayProtocol = summary.GatewayProtocol;
                GatewayPort = summary.GatewayPort;
                TimeStamp = DateTime.Now;
            }
            public (SharingStateSummary, DateTime) GetSummary()
            {
                var summary = new SharingStateSummary();

                // An Error state is restored through SetError only when a stored error exists. An
                // Error state without one goes through SetState like any other state.
                if (LastState == SharingState.Error && LastError != null)
                {
                    summary.SetError(new SharingException(LastError.Message, LastError.HResult));
                }
                else
                {
                    summary.SetState(LastState, SharingType);
                }

                // The gateway is restored only when a station specifier was saved; protocol and
                // port on their own are ignored.
                if (!String.IsNullOrEmpty(GatewayStationSpecifier))
                    summary.SetGateway(GatewayStationSpecifier, GatewayProtocol, GatewayPort);

                return (summary, TimeStamp);
            }

            #region Serialization {

            public static SavedSharingStateSummary Deserialize(JsonObject jo)
            {
                var summary = new SavedSharingStateSummary();

                // Every field that is missing from the JSON keeps the value from the default
                // constructor: None, None, no gateway, port 0, DateTime.MinValue.
                summary.LastState = (SharingState)JsonObjectHelper.GetJsonInt(jo, "LastState", (int)summary.LastState);
                // LastError is optional, because Serialize omits it when null. The cast throws if
                // the stored value is not a JSON object.
                if (jo.ContainsKey("LastError"))
                    summary.LastError = SharingExceptionRep.Deserialize((JsonObject)jo["LastError"]);
                summary.SharingType = (SharingType)JsonObjectHelper.GetJsonInt(jo, "SharingType", (int)summary.SharingType);
                summary.GatewayStationSpecifier = JsonObjectHelper.GetJsonString(jo, "GatewayStationSpecifier", summary.GatewayStationSpecifier);
                summary.GatewayProtocol = JsonObjectHelper.GetJsonString(jo, "GatewayProtocol", summary.GatewayProtocol);
                summary.GatewayPort = JsonObjectHelper.GetJsonInt(jo, "GatewayPort", summary.GatewayPort);
                summary.TimeStamp = JsonObjectHelper.GetJsonDateTime(jo, "TimeStamp", summary.TimeStamp);

                return summary;
            }
            public JsonObject Serialize()
            {
                var jo = new JsonObject();

                // Enums are written as integers, so stored data depends on the numeric values of
                // the SharingState and SharingType members.
                JsonObjectHelper.SetJsonInt(jo, "LastState", (int)LastState);
                if (LastError != null)
                    jo.Add("LastError", LastError.Serialize());
                JsonObjectHelper.SetJsonInt(jo, "SharingType", (int)SharingType);
                JsonObjectHelper.SetJsonString(jo, "GatewayStationSpecifier", GatewayStationSpecifier);
                JsonObjectHelper.SetJsonString(jo, "GatewayProtocol", GatewayProtocol);
                JsonObjectHelper.SetJsonInt(jo, "GatewayPort", GatewayPort);
                JsonObjectHelper.SetJsonDateTime(jo, "TimeStamp", TimeStamp);

                return jo;
            }

            public static string SaveToString(SharingStateSummary summary)
            {
                // Captures the summary with the current time. LoadFromString later returns the
                // rebuilt summary together with that saved time.
                return new SavedSharingStateSummary(summary).Serialize().ToString();
            }

            public static (SharingStateSummary, DateTime) LoadFromString(string str)
            {
                // JsonValue.Parse throws on malformed text and a non-object root throws here.
                // LoadLastSharingStateSummary catches both.
                JsonValue jv = JsonValue.Parse(str);
                if (jv.JsonType != JsonType.Object)
                    throw new Exception("SharingStateSummary::LoadFromString: No root object.");

                return Deserialize((JsonObject)jv).GetSummary();
            }

            internal SharingState LastState { get; set; }
            internal SharingExceptionRep LastError { get; set; }
            internal SharingType SharingType { get; set; }
            internal string GatewayStationSpecifier { get; set; }
            internal string GatewayProtocol { get; set; }
            internal int GatewayPort { get; set; }
            internal DateTime TimeStamp { get; set; }

            /// <summary>
            /// Keeps only the message and HResult of a SharingException, enough for GetSummary to
            /// build a new one.
            /// </summary>
            internal class SharingExceptionRep
            {
                public SharingExceptionRep() { }
                public SharingExceptionRep(string message, int errorCode)
                {
                    Message = message;
                    HResult = errorCode;
                }

                public static SharingExceptionRep Deserialize(JsonObject jo)
                {
                    var summary = new SharingExceptionRep();

                    summary.Message = JsonObjectHelper.GetJsonString(jo, "Message", summary.Message);
                    summary.HResult = JsonObjectHelper.GetJsonInt(jo, "HResult", summary.HResult);

                    return summary;
                }
                public JsonObject Serialize()
                {
                    var jo = new JsonObject();

                    JsonObjectHelper.SetJsonString(jo, "Message", Message);
                    JsonObjectHelper.SetJsonInt(jo, "HResult", HResult);

                    return jo;
                }

                internal string Message { get; set; }
                internal int HResult { get; set; }
            }

            #endregion

        }

        public (SharingStateSummary, DateTime) LoadLastSharingStateSummary()
        {
            try
            {
                string jsonStr;
                Config.GetValue("lastSharingStateSummary", out jsonStr);
                // No stored state gives (null, DateTime.MinValue), the same pair returned on
                // failure, so callers cannot tell the two apart.
                if (String.IsNullOrEmpty(jsonStr))
                    return (null, DateTime.MinValue);    // there was no last state

                Log.WriteInfo(DBG.BRIDENOR, "LoadLastSharingStateSummary JSON: {0}", jsonStr);
                return SavedSharingStateSummary.LoadFromString(jsonStr);
            }
            catch (Exception ex)
            {
                Log.WriteError(DBG.BRIDENOR, "LoadLastSharingStateSummary Caught exception loading from Config: {0}", ex.Message);

                // A value that fails to load is deleted, so the error is logged once and later
                // loads report no state.
                Config.RemoveValue("lastSharingStateSummary");

                return (null, DateTime.MinValue);
            }
        }

        public void SaveLastSharingStateSummary(SharingStateSummary summary) // throws FailedLoadSettingsException
        {
            try
            {
                // null means forget the last state.
                if (summary == null)
                {
                    Config.RemoveValue("lastSharingStateSummary");
                    return;
                }

                string jsonStr = SavedSharingStateSummary.SaveToString(summary);
                Log.WriteInfo(DBG.BRIDENOR, "SaveLastSharingStateSummary JSON: {0}", jsonStr);
                Config.SetValue("lastSharingStateSummary", jsonStr);
            }
            catch (Exception ex)
            {
                Log.WriteError(DBG.BRIDENOR, "SaveLastSharingStateSummary Caught exception saving to Config: {0}", ex.Message);

                // On failure the old value is removed too before throwing, so no earlier state
                // remains stored.
                Config.RemoveValue("lastSharingStateSummary");

                throw new FailedLoadSettingsException(String.Format("SaveLastSharingStateSummary() Failed to save settings to Config: {0}", ex.Message));
            }
        }

        public void CleanLastSharingStateSummary()
        {
            Log.WriteInfo(DBG.BRIDENOR, "CleanLastSharingStateSummary Called");
            // Unlike SaveLastSharingStateSummary with null, a store error here is not caught.
            Config.RemoveValue("lastSharingStateSummary");
        }

        /// <summary>
        /// Applies the lowest-Ordinal selection to the shared settings singleton.
        /// </summary>
        public GatewayConfig GetActiveGatewayCfg()
        {
            Log.WriteInfo(DBG.BRIDENOR, "GetActiveGatewayCfg Called");

            return GetActiveGatewayCfg(PhSettings.Settings.Instance.GatewayConfigs);
        }

        #region private methods and properties
        private bool SaveActiveGatewayConfigsStatusOnly { get; set; }
        private IPrxConfigHandler Config { get; set; }
        private bool SettingsLoaded { get; set; }
        public Settings Settings => Settings.Instance;
        private HostDeviceFormFactor FormFactor { get; set; }
        /// <summary>
        /// Created on first use and cached in instanceLogger. The static methods below build their
        /// own loggers because they have no instance.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(DebugLogger.Log, this);
                }
                return instanceLogger;
            }
        }

        InstanceLogger instanceLogger;

        /// <summary>
        /// Reads the "settings" key, URL-decodes it and passes the JSON to settings.LoadSettings.
        /// Each of the three stages wraps its failure in FailedLoadSettingsException naming the
        /// stage. A missing or empty value leaves the settings object as it was.
        /// </summary>
        static public void LoadSettingsFromConfig(Settings settings, IPrxConfigHandler config) // throws FailedLoadSettingsException
        {
            var Log = new InstanceLogger(DebugLogger.Log, "MobileSettings::LoadSettingsFromConfig ");
            Log.WriteInfo(DBG.BRIDENOR, "Called");

            string enCodedSettingJson = "";
            try
            {
                config.GetValue("settings", out enCodedSettingJson);
            }
            catch (Exception ex)
            {
                Log.WriteError(DBG.BRIDENOR, "Caught exception loading from Config {0}", ex);
                throw new FailedLoadSettingsException(String.Format("Failed to load settings from the Config. Stage: Loading. {0}", ex.Message));
            }

            if (!String.IsNullOrEmpty(enCodedSettingJson))
            {
                Log.WriteDebug(DBG.BRIDENOR, "Encoded json: {0}", enCodedSettingJson);

                string decodedJson = null;
                try
                {
                    // Example: stored "%7B%22a%22%3A1%7D" decodes to {"a":1}, and a '+' decodes to
                    // a space.
                    decodedJson = WebUtility.UrlDecode(enCodedSettingJson);
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "Caught exception loading from Config {0}", ex);
                    throw new FailedLoadSettingsException(String.Format("Failed to load settings from the Config. Stage: UrlDecode. {0}", ex.Message));
                }

                Log.WriteInfo(DBG.BRIDENOR, "JSON: {0}", decodedJson);

                try
                {
                    settings.LoadSettings(decodedJson);
                }
                catch (Exception ex)
                {
                    Log.WriteError(DBG.BRIDENOR, "Caught exception converting from json {0}", ex);
                    throw new FailedLoadSettingsException(String.Format("Failed to load settings from the Config. Stage: Loading json. {0}", ex.Message));
                }
            }
            else
            {
                Log.WriteInfo(DBG.BRIDENOR, "No Settings were saved before.");
            }
        }

        /// <summary>
        /// Mirror of LoadSettingsFromConfig: SaveSettings produces JSON, UrlEncode escapes it, and
        /// the result replaces the "settings" key. Serialising and encoding share one stage label;
        /// the write has another.
        /// </summary>
        static public void SaveSettingsToConfig(Settings settings, IPrxConfigHandler config) // throws FailedSaveSettingsException
        {
            var Log = new InstanceLogger(DebugLogger.Log, "MobileSettings::SaveSettingsToConfig ");
            Log.WriteInfo(DBG.BRIDENOR, "Called");

            string enCodedJsonStr = null;
            try
            {
                string jsonStr = settings.SaveSettings();
                Log.WriteInfo(DBG.BRIDENOR, "JSON: {0}", jsonStr);

                // UrlEncode turns spaces into '+' and escapes braces and quotes; UrlDecode
                // reverses this on load.
                enCodedJsonStr = WebUtility.UrlEncode(jsonStr);
                Log.WriteDebug(DBG.BRIDENOR, "Encoded JSON: {0}", enCodedJsonStr);
            }
            catch (Exception ex)
            {
                Log.WriteError(DBG.BRIDENOR, "Caught exception saving Settings as json {0}", ex);
                throw new FailedSaveSettingsException(String.Format("Failed to save Settings. Stage: Converting Settings to json and encoding it. {0}", ex.Message));
            }

            try
            {
                config.SetValue("settings", enCodedJsonStr);
            }
            catch (Exception ex)
            {
                Log.WriteError(DBG.BRIDENOR, "caught exception saving Settings as encoded json to Config: {0}", ex);
                throw new FailedSaveSettingsException(String.Format("Failed to save Settings to the Config. Stage: Saving encoded json to Config. {0}", ex.Message));
            }
        }

        /// <summary>
        /// Returns the entry with the lowest Ordinal, or null for an empty list. Because the test
        /// is &lt;=, a later entry with an equal Ordinal replaces an earlier one. Example: ordinals
        /// 2, 1, 1 select the third entry, and a lone entry with Int32.MaxValue is still selected.
        /// </summary>
        static public GatewayConfig GetActiveGatewayCfg(GatewayConfigList gatewayConfigs)
        {
            var Log = new InstanceLogger(DebugLogger.Log, "MobileSettings::GetActiveGatewayCfg ");

            GatewayConfig savedStats = null;
            int minOrdinal = Int32.MaxValue;
            foreach (var gatewayCfg in gatewayConfigs)
            {
                if (!(gatewayCfg.Ordinal <= minOrdinal))
                    continue;

                minOrdinal = gatewayCfg.Ordinal;
                savedStats = gatewayCfg;
            }

            if (savedStats != null)
                Log.WriteInfo(DBG.BRIDENOR, "Found Gateway Config: {0} {1}|{2}", savedStats.StationSpecifier, savedStats.Protocol, savedStats.Port);
            else
                Log.WriteInfo(DBG.BRIDENOR, "Not found."); 

            return savedStats;
        }
        #endregion
    }
}
