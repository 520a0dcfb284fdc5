/*
 * Holds the host's settings in one object that is saved to and loaded from JSON and reports each
 * change it takes. Named scalar values go through Newtonsoft.Json, and SettingsCreator makes
 * loading fill the existing object. Gateway configs and user mode profiles are added to or read
 * from the same JSON object through System.Json, and extension tags travel as a key/value list
 * through ConvertRecordToFieldArray. Every tracked setter goes through Set, which raises
 * SettingsChanged at once and queues the ID for a batched SettingsChangedOccasionally that a
 * one-shot Timer built on Task.Delay raises later.
 */
using ProxyPort.Common;
using Foundation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using static Newtonsoft.Json.JsonConvert;
using System.Security.Cryptography.X509Certificates;
using Proxy.Mono.Utility.PrxCom;
using System.Threading;
using Proxy.Mono.Utility;

namespace Proxy.Mono.Host.PhSettings
{
    /// <summary>
    /// One-shot timer built on a CancellationTokenSource: it runs the callback once, dueTime ms
    /// after construction, unless Dispose cancels the delay first.
    /// </summary>
    sealed class Timer : CancellationTokenSource, IDisposable
    {
        internal Timer(TimerCallback callback, object state, int dueTime, int period)
        {
            // Callback and state travel as the continuation's state tuple. NotOnCanceled means a
            // cancelled delay never runs the callback. ExecuteSynchronously runs it on the thread
            // that completes the delay, which is a pool thread, not the constructor's caller.
            Task.Delay(dueTime, Token).ContinueWith((t, s) =>
            {
                var tuple = (Tuple<TimerCallback, object>)s;
                tuple.Item1(tuple.Item2);

            }, Tuple.Create(callback, state),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted,
            TaskScheduler.Default);
        }

        /// <summary>
        /// The class lists IDisposable again, so a call through IDisposable also lands here.
        /// Cancelling before the delay ends skips the callback; once the callback has started, it
        /// runs to the end.
        /// </summary>
        public new void Dispose()
        {
            Cancel();
        }
    }

    /// <summary>
    /// Hands Newtonsoft the existing Settings instead of a new one, so deserializing fills that
    /// object through its setters. Keys the JSON lacks leave their values untouched.
    /// </summary>
    public class SettingsCreator : CustomCreationConverter<Settings>
    {
        private Settings instance_;

        public SettingsCreator(Settings instance)
        {
            this.instance_ = instance;
        }

        public override Settings Create(Type objectType)
        {
            return this.instance_;
        }
    }

    [Preserve(AllMembers = true)]
    public class ConvertRecordToFieldArray : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(byte[]));
        }

        /// <summary>
        /// existingValue is not used: every read builds a fresh Record from the key/value list in
        /// list order.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load key/value list from stream
            KeyValueList<string, string> keyValuePairList = (KeyValueList<string, string>)serializer.Deserialize(reader, typeof(KeyValueList<string, string>));

            // Create target object 
            var record = new Record();
            // Pair n goes to field 2n (key) and 2n+1 (value). For example, [{a,1},{b,2}] gives
            // fields 0 "a", 1 "1", 2 "b", 3 "2", and an empty list gives an empty Record.
            uint fieldNum = 0;
            foreach (var keyValuePair in keyValuePairList)
            {
                record.AddField(fieldNum++, keyValuePair.Key);
                record.AddField(fieldNum++, keyValuePair.Value);
            }
            return record;
        }

        /// <summary>
        /// The inverse of ReadJson: consecutive fields are read two at a time into a key/value
        /// list, which is then written by the serializer.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            KeyValueList<string, string> keyValuePairList = new KeyValueList<string, string> { };
            var record = (Record)value;
            var numFields = record.GetNumFields();
            uint fieldNumber = 0;
            string field1 = ""; 
            // Stops at the first missing field, so fields after a gap are not written. A final
            // name with no value field after it is dropped; for example, fields 0 "a", 1 "1", 2
            // "b" write only {a,1}.
            while (record.GetField(fieldNumber++, out field1))
            {
                string field2 = "";
                if (record.GetField(fieldNumber++, out field2))
                {
                    keyValuePairList.Add(field1, field2);
                }
            }
            serializer.Serialize(writer, keyValuePairList);
        }
    }
    /// <summary>
    /// Has the same shape as System.Threading.TimerCallback. Inside this namespace, the name
    /// resolves to this declaration ahead of the using directive, and it is the type Timer takes.
    /// </summary>
    delegate void TimerCallback(object state);
}

namespace Proxy.Mono.Host.PhSettings
{
    using System.Collections.Generic;
    using System.IO.Hashing;
    using System.Json;
    using System.Text;
    using Proxy.Mono.Common.Host;
    using Proxy.Mono.Transport.MsgServer;
    using Proxy.Mono.Utility.PrxConfig;

    /// <summary>
    /// The gateway that a settings JSON of the web console names as preferred ("preferredgateway"):
    /// the gateway config of that station, protocol and port is the one to use first.
    /// </summary>
    public class PreferredGatewayConfig
    {
        [JsonProperty("stationspecifier")]
        public string Stationspecifier { get; set; }
        [JsonProperty("protocol")]
        public string Protocol { get; set; }
        [JsonProperty("port")]
        public int Port { get; set; }
    }

    /// <summary>
    /// The host's settings: one shared Instance, and a Settings of its own per settings context.
    ///
    /// JSON, the form MobileSettings stores under "settings" and LoadSettings reads from a settings
    /// JSON downloaded from the invocation URL (the stand-in gateway serves this form):
    ///   { "stationname": "...", "connectbygateway": true, "permission": 0, "granttime": 0,
    ///     "requesttime": 0, "hostnotifications": 0, "curprof": "0", "showbugpanel": false,
    ///     "extensiontags": [ { "Key": "tag", "Value": "value" } ],
    ///     "preferredgateway": { "stationspecifier": "...", "protocol": "TCP", "port": 2303 },
    ///     "usermodeprofiles": [ ... ], "gatewayconfigs": [ { GatewayConfig's keys } ] }
    /// Every key may be left out: a value the JSON lacks stays as it is. The named values are
    /// written with Newtonsoft.Json; the gateway configs and user mode profiles with their own
    /// System.Json serializers. The workstation id and host PIN are not part of it: they come from
    /// the workstation config (or, for a settings context, from InitWorkstationID/InitHostPIN).
    ///
    /// A change raises SettingsChanged at once with its SettingsID, and SettingsChangedOccasionally
    /// once per ID after SettingsChangedOccasionallyDelay, however often it changed meanwhile.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Settings : IHostSettings, IPersistJson
    {
        public delegate void OnChanged(int ID);
        public event OnChanged SettingsChanged;
        public event OnChanged SettingsChangedOccasionally;

        /// <summary>
        /// Counted from the first change of a batch. Later changes in the same batch do not push
        /// the event back.
        /// </summary>
        public const int SettingsChangedOccasionallyDelay = 1000;   // ms

        /// <summary>
        /// Guards only the creation and reset of the shared instance, not the settings values.
        /// </summary>
        private static readonly object instanceLock = new object();
        private static Settings instance;

        /// <summary>
        /// Used only when writing. Null members such as an unset PreferredGatewayConfig are left
        /// out of the JSON instead of being written as null.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// What this host does: report to gateways over control connections (TCP, SSL,
        /// WebSocket), hold extension tags and a host PIN, and send the screen as H.264. It has no
        /// password, beep, appearance, access times, encryption choice, connection restrictions or
        /// peer-to-peer listener.
        /// </summary>
        private static readonly SupportedSettings[] Supported =
        {
            SupportedSettings.supportControlConnections,
            SupportedSettings.supportExtensionTags,
            SupportedSettings.supportWebsocketProtocols,
            SupportedSettings.supportStatusReportingProtocol,
            SupportedSettings.supportHostPIN,
            SupportedSettings.supportScreenH264Encoding,
            SupportedSettings.supportNoSimplePassword,
            SupportedSettings.supportNoBeep,
            SupportedSettings.supportNoAppearance,
            SupportedSettings.supportNoAccess,
            SupportedSettings.supportNoAccessTimes,
            SupportedSettings.supportNoConfigureEncryption,
            SupportedSettings.supportNoConnectionRestrictions,
            SupportedSettings.supportNoPeerToPeer,
        };

        /// <summary>
        /// timerLock guards occasionalTimer and occasionalIDs together. The timer is non-null
        /// exactly while a batch waits to be raised.
        /// </summary>
        private readonly object timerLock = new object();
        private Timer occasionalTimer;
        /// <summary>
        /// IDs changed since the batch started, each at most once, in the order of their first
        /// change.
        /// </summary>
        private readonly List<SettingsID> occasionalIDs = new List<SettingsID>();

        /// <summary>
        /// Stored as written, macro included; StationNameEvaluated holds the substituted form.
        /// </summary>
        private string m_StationName = "%COMPUTERNAME%";
        private string m_StationNameEvaluated;
        /// <summary>
        /// Null means not read yet; the getter then fills it from WorkstationConfig. m_HostPIN
        /// works the same way.
        /// </summary>
        private string m_WorkstationID;
        private string m_HostPIN;
        private string m_CurrentProfileKey = "0";
        private bool m_ConnectByGateway = true;
        private bool m_ShowBugPanel;
        private int m_Permission, m_GrantTime, m_RequestTime, m_HostNotifications;
        private Record m_ExtensionTags = new Record();

        /// <summary>
        /// Created lazily on first read, under instanceLock, so concurrent first reads share one
        /// object. Construction reads HostModuleState.Instance.
        /// </summary>
        public static Settings Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new Settings();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// The next Instance read builds a new Settings. Code still holding the old object, and
        /// handlers subscribed to its events, keep it.
        /// </summary>
        public static void ResetInstance()
        {
            lock (instanceLock)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Platform and mode start from HostModuleState and can be overwritten later through
        /// InitializePlatform and InitializeMode.
        /// </summary>
        public Settings()
        {
            GatewayConfigs = new GatewayConfigList();
            Protocols = new ProtocolDescriptorList();
            UserModeProfiles = new UserModeProfileList();
            ServerPlatform = HostModuleState.Instance.ServerPlatform;
            ServerMode = HostModuleState.Instance.ServerMode;

            // Each list reports changes by int ID; they are cast back and raised through this
            // object's own events, so subscribers only need to watch Settings.
            GatewayConfigs.SettingsChanged += ID => NotifySettingsChanged((SettingsID)ID);
            Protocols.SettingsChanged += ID => NotifySettingsChanged((SettingsID)ID);
            UserModeProfiles.SettingsChanged += ID => NotifySettingsChanged((SettingsID)ID);
        }

        /// <summary>
        /// Registers the settings datasets with the message server's directory.
        /// </summary>
        public void Init(DbDirectory directory)
        {
            SettingsDataset.Init(directory);
            GatewayConfigDataset.Init(directory);
            ProtocolDataset.Init(directory);
            UserModeProfileDataset.Init(directory);
            LicenseDataset.Init(directory);
            LicenseSummaryDataset.Init(directory);
            HostInfoForGatewayDataset.Init(directory);
        }

        public HostServerPlatform ServerPlatform { get; private set; }
        public HostServerMode ServerMode { get; private set; }

        /// <summary>
        /// Sets the value directly, without raising a change event; InitializeMode does the same.
        /// </summary>
        public void InitializePlatform(HostServerPlatform platform)
        {
            ServerPlatform = platform;
        }

        public void InitializeMode(HostServerMode mode)
        {
            ServerMode = mode;
        }

        #region Settings
        public GatewayConfigList GatewayConfigs { get; private set; }
        public ProtocolDescriptorList Protocols { get; private set; }
        public UserModeProfileList UserModeProfiles { get; private set; }

        /// <summary>
        /// This and the following tracked values set through Set, so assigning an equal value
        /// raises nothing.
        /// </summary>
        [JsonProperty("stationname")]
        public string StationName { get { return m_StationName; } set { Set(ref m_StationName, value, SettingsID.DID_CMN_IHS_STATIONNAME); } }

        /// <summary>
        /// The station name with its macros substituted, as the server last evaluated it; until
        /// then the station name itself.
        /// </summary>
        public string StationNameEvaluated { get { return m_StationNameEvaluated ?? StationName; } set { m_StationNameEvaluated = value; } }

        /// <summary>
        /// The setter is private, so apart from this class, only Newtonsoft can assign it during
        /// deserialization, because of the JsonProperty attribute.
        /// </summary>
        [JsonProperty("connectbygateway")]
        public bool ConnectByGateway { get { return m_ConnectByGateway; } private set { Set(ref m_ConnectByGateway, value, SettingsID.DID_CMN_IHS_CONNECTBYGATEWAY); } }

        [JsonProperty("permission")]
        public int Permission { get { return m_Permission; } set { Set(ref m_Permission, value, SettingsID.DID_CMN_IHS_PERMISSION); } }

        [JsonProperty("granttime")]
        public int GrantTime { get { return m_GrantTime; } set { Set(ref m_GrantTime, value, SettingsID.DID_CMN_IHS_GRANTTIME); } }

        [JsonProperty("requesttime")]
        public int RequestTime { get { return m_RequestTime; } set { Set(ref m_RequestTime, value, SettingsID.DID_CMN_IHS_REQUESTTIME); } }

        [JsonProperty("hostnotifications")]
        public int HostNotifications { get { return m_HostNotifications; } set { Set(ref m_HostNotifications, value, SettingsID.DID_CMN_IHS4_HOSTNOTIFICATIONS); } }

        [JsonProperty("curprof")]
        public string CurrentProfileKey { get { return m_CurrentProfileKey; } set { Set(ref m_CurrentProfileKey, value, SettingsID.DID_CMN_IHS4_CURRENTUSERMODEPROFILE); } }

        [JsonProperty("showbugpanel")]
        public bool ShowBugPanel { get { return m_ShowBugPanel; } set { Set(ref m_ShowBugPanel, value, SettingsID.DID_CMN_IHS_SHOWBUGPANEL); } }

        /// <summary>
        /// Tag names and values in pairs of fields: 0 name, 1 value, 2 name, 3 value, ...
        /// </summary>
        [JsonProperty("extensiontags")]
        [JsonConverter(typeof(ConvertRecordToFieldArray))]
        public Record ExtensionTags { get { return m_ExtensionTags; } set { Set(ref m_ExtensionTags, value ?? new Record(), SettingsID.DID_CMN_IHS7_EXTENSIONTAGS); } }

        /// <summary>
        /// A view of ExtensionTags as name/value pairs. Each read builds a new dictionary, so
        /// changing the returned dictionary does not change the settings.
        /// </summary>
        public Dictionary<string, string> ExtensionTagsAsDictionary
        {
            get
            {
                var tags = new Dictionary<string, string>();
                string name, value;
                // Walks fields 0/1, 2/3, … and stops at the first pair that lacks either field. A
                // repeated name keeps its last value.
                for (uint nField = 0; ExtensionTags.GetField(nField, out name) && ExtensionTags.GetField(nField + 1, out value); nField += 2)
                {
                    tags[name] = value;
                }
                return tags;
            }
            // Builds a fresh Record in the dictionary's enumeration order and assigns it through
            // ExtensionTags, so Set decides whether a change is raised.
            set
            {
                var record = new Record();
                uint nField = 0;
                foreach (var tag in value)
                {
                    record.AddField(nField++, tag.Key);
                    record.AddField(nField++, tag.Value);
                }
                ExtensionTags = record;
            }
        }

        /// <summary>
        /// A plain property, so assigning it raises no change event.
        /// </summary>
        [JsonProperty("preferredgateway")]
        public PreferredGatewayConfig PreferredGatewayConfig { get; set; }

        /// <summary>
        /// The value from WorkstationConfig is read once and cached; a later WorkstationConfig
        /// change is not seen.
        /// </summary>
        public string WorkstationID
        {
            get
            {
                if (m_WorkstationID == null)
                    m_WorkstationID = WorkstationConfig.Instance.WorkstationId.ToString();
                return m_WorkstationID;
            }
            // Raises DID_CMN_IHS_WORKSTATIONID when the value differs, unlike InitWorkstationID.
            set
            {
                Set(ref m_WorkstationID, value, SettingsID.DID_CMN_IHS_WORKSTATIONID);
            }
        }

        /// <summary>
        /// Read-only here; it can only be seeded by InitHostPIN or taken lazily from
        /// WorkstationConfig.
        /// </summary>
        public string HostPIN
        {
            get
            {
                if (m_HostPIN == null)
                    m_HostPIN = WorkstationConfig.Instance.HostPIN;
                return m_HostPIN;
            }
        }

        /// <summary>
        /// Stores the ID without raising an event. Passing null makes the getter fall back to
        /// WorkstationConfig again; InitHostPIN behaves alike.
        /// </summary>
        public void InitWorkstationID(string workstationID)
        {
            m_WorkstationID = workstationID;
        }

        public void InitHostPIN(string hostPIN)
        {
            m_HostPIN = hostPIN;
        }

        // What this host has not: each reads as its empty value.
        public string Authority { get; } = "";
        public int ServicesAllowed { get; }
        public byte[] Password { get; } = new byte[0];
        public bool BeepOnConnect { get; }
        public int BeepEvery { get; }
        public string IdleAppearance { get; } = "";
        public int ConnectAppearance { get; }
        public int Access { get; }
        public byte[] AccessTimes { get; } = new byte[0];
        public int KeySuppression { get; }
        public int ScreenBlanking { get; }
        public bool Reboot { get; }
        public bool Normalize { get; }
        public bool AllowRemoteAdmin { get; }
        public bool ConfigByGateway { get; }
        public bool AccessControlPanel { get; }
        public bool LogoutOnDisconnect { get; }
        public byte[] AdminPassword { get; } = new byte[0];
        public bool AdminPasswordRequired { get; }
        public bool UseWindowsSecurity { get; }
        public string SecurityProxy { get; } = "";
        public byte[] EmergencyPassword { get; } = new byte[0];
        public bool UseEncryption { get; }
        public string ConnectSound { get; } = "";
        public string DisconnectSound { get; } = "";
        public string PeriodicSound { get; } = "";
        public bool LockWorkstation { get; }
        public bool IsPasswordSet { get; }
        public bool IsAdminPasswordSet { get; }
        public bool IsEmergencyPasswordSet { get; }
        public int VisualEffects { get; }
        public int ManageVisualEffects { get; }
        public string SupportedCiphers { get; } = "";
        public string PreferredCiphers { get; } = "";
        public bool PreferUserMode { get; }
        public bool LockWorkstationOnDefault { get; }
        public bool AllowKernelMode { get; }
        public bool AttachAtStartup { get; }
        public bool CitrixDesktopOnly { get; }
        public int KernelModeWaitTimeoutMS { get; }
        public int KernelModeRingBufferSizeKB { get; }
        public int ServicesEnabled { get; }
        public bool SensitiveToLockScreen { get; }
        public int HostConsoleWatermark { get; }

        /// <summary>
        /// CRC-32 of the settings' JSON, so that a gateway sees whether they changed.
        /// </summary>
        public uint Crc
        {
            // Each read serializes the whole settings again, gateway configs and user mode
            // profiles included, and hashes the UTF-8 bytes with CRC-32.
            get
            {
                return Crc32.HashToUInt32(Encoding.UTF8.GetBytes(Serialize()));
            }
        }

        /// <summary>
        /// The int is cast to SupportedSettings and looked up in Supported by linear search; an
        /// unknown id gives false.
        /// </summary>
        public bool IsSettingSupported(int id)
        {
            return Array.IndexOf(Supported, (SupportedSettings)id) >= 0;
        }

        /// <summary>
        /// The mask of supported settings: per SupportedSettings id a field, true if supported.
        /// </summary>
        public Record IsSettingSupported()
        {
            var record = new Record();
            // Bounds are inclusive: one bool field per id from supportFirst through supportLast,
            // with the field number equal to the id.
            for (int id = (int)SupportedSettings.supportFirst; id <= (int)SupportedSettings.supportLast; id++)
            {
                record.AddField((uint)id, IsSettingSupported(id));
            }
            return record;
        }

        /// <summary>
        /// The mask of locked settings: per LockedSettings id a field; nothing here locks one.
        /// </summary>
        public Record IsSettingLocked()
        {
            var record = new Record();
            // Covers ids from lockFirst up to lockLast - 1, each with a false field.
            for (int id = (int)LockedSettings.lockFirst; id < (int)LockedSettings.lockLast; id++)
            {
                record.AddField((uint)id, false);
            }
            return record;
        }
        #endregion

        #region Gateway configs
        /// <summary>
        /// Inserts the gateway config at index (-1: at the end). E_INVALID_ARG when it names no
        /// station or protocol.
        /// </summary>
        public int AddGatewayConfig(GatewayConfig gateway, int index)
        {
            // Null, or an empty protocol or station specifier, leaves the list unchanged.
            if (gateway == null || string.IsNullOrEmpty(gateway.Protocol) || string.IsNullOrEmpty(gateway.StationSpecifier))
                return HRESULT.E_INVALID_ARG;

            GatewayConfigs.Insert(index, gateway);
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Unlike the other overload, this one does no checks. It also stamps the settings context
        /// and control mode and returns the created config.
        /// </summary>
        public GatewayConfig AddGatewayConfig(string Context, string Protocol, int Port, string StationSpecifier, int ControlMode, int Ordinal)
        {
            var gateway = new GatewayConfig();
            gateway.SettingsContext = Context;
            gateway.Protocol = Protocol;
            gateway.Port = Port;
            gateway.StationSpecifier = StationSpecifier;
            gateway.ControlMode = ControlMode;
            // Ordinal is passed to Insert as the position.
            GatewayConfigs.Insert(Ordinal, gateway);
            return gateway;
        }

        public int DeleteGatewayConfig(GatewayConfig gateway)
        {
            return GatewayConfigs.Delete(gateway);
        }
        #endregion

        #region Save and load
        /// <summary>
        /// Gives the JSON of the named values followed by "usermodeprofiles" and "gatewayconfigs".
        /// </summary>
        public string Serialize()
        {
            return SerializeWith(GatewayConfigs.Serialize());
        }

        /// <summary>
        /// The same as Serialize except that the gateway array comes from the list's
        /// SerializeInternal with the given context and server flag.
        /// </summary>
        public string SerializeInternal(string Context, bool Server)
        {
            return SerializeWith(GatewayConfigs.SerializeInternal(Context, Server));
        }

        /// <summary>
        /// Gives the same result as Serialize; LoadSettings likewise calls Deserialize.
        /// </summary>
        public string SaveSettings()
        {
            return Serialize();
        }

        public string SaveSettingsInternal(string Context, bool Server)
        {
            return SerializeInternal(Context, Server);
        }

        public void Deserialize(string json)
        {
            DeserializeWith(json, GatewayConfigs.Deserialize);
        }

        public void LoadSettings(string json)
        {
            Deserialize(json);
        }

        public void LoadSettingsInternal(string Context, string json, bool Server)
        {
            DeserializeWith(json, gateways => GatewayConfigs.DeserializeInternal(Context, gateways, Server));
        }

        private string SerializeWith(JsonArray gateways)
        {
            // Newtonsoft writes only the members marked JsonProperty (OptIn). The text is then
            // parsed back into a System.Json object, so the two arrays can be appended after the
            // named keys.
            var jo = (JsonObject)JsonValue.Parse(SerializeObject(this, JsonSettings));
            jo.Add("usermodeprofiles", UserModeProfiles.Serialize());
            jo.Add("gatewayconfigs", gateways);
            return jo.ToString();
        }

        /// <summary>
        /// The JSON is parsed twice: System.Json checks the root and supplies the two arrays, and
        /// Newtonsoft fills the named values. The steps run in order and are not rolled back, so a
        /// failure in a later step keeps the earlier ones.
        /// </summary>
        private void DeserializeWith(string json, Action<JsonArray> loadGateways)
        {
            // A root that is an array or a literal throws the exception below before anything is
            // changed.
            var jv = JsonValue.Parse(json);
            if (jv == null || jv.JsonType != JsonType.Object)
                throw new Exception("Settings.Deserialize: No root object.");

            // The returned object is this instance itself, through SettingsCreator. Each changed
            // value raises its own change event here.
            DeserializeObject<Settings>(json, new SettingsCreator(this));

            // A missing key leaves that list as it is; a value there that is not an array throws
            // on the cast after the named values are already applied.
            if (jv.ContainsKey("usermodeprofiles"))
                UserModeProfiles.Deserialize((JsonArray)jv["usermodeprofiles"]);
            if (jv.ContainsKey("gatewayconfigs"))
                loadGateways((JsonArray)jv["gatewayconfigs"]);
        }

        /// <summary>
        /// Back to what a new Settings holds: no gateway configs, no tags, the default values.
        /// </summary>
        public int ResetAll()
        {
            // Clearing here does not rely on how loading an empty "gatewayconfigs" array treats
            // existing entries.
            GatewayConfigs.DeleteAll();
            // Needed because a fresh Settings has no preferred gateway, and the null is left out
            // of its JSON, so loading it would keep the old value.
            PreferredGatewayConfig = null;
            // Loading the JSON of a new Settings restores each default, such as "%COMPUTERNAME%"
            // and curprof "0", and empty tags and profiles, through the setters. The workstation
            // ID and host PIN are not part of that JSON.
            Deserialize(new Settings().Serialize());
            // Raised on top of the per-value events from the load, so listeners can treat the
            // reset as a whole.
            NotifySettingsChanged(SettingsID.newFile);
            return HRESULT.S_OK;
        }
        #endregion

        #region Change notification
        /// <summary>
        /// Compares with the type's default equality; an equal value leaves the field and both
        /// events untouched.
        /// </summary>
        private void Set<T>(ref T field, T value, SettingsID ID)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            NotifySettingsChanged(ID);
        }

        /// <summary>
        /// Public, so that callers can report a change made outside the setters, as ResetAll does
        /// with newFile.
        /// </summary>
        public void NotifySettingsChanged(SettingsID ID)
        {
            // Raised at once, synchronously, on the caller's thread and outside timerLock.
            SettingsChanged?.Invoke((int)ID);

            lock (timerLock)
            {
                if (!occasionalIDs.Contains(ID))
                    occasionalIDs.Add(ID);
                // Only the first change of a batch starts a timer. For example, StationName at 0
                // ms, Permission at 300 ms and StationName again at 600 ms give one callback near
                // 1000 ms, for STATIONNAME and PERMISSION once each.
                if (occasionalTimer == null)
                    occasionalTimer = new Timer(OnOccasionalTimer, null, SettingsChangedOccasionallyDelay, 0);
            }
        }

        /// <summary>
        /// Runs on a pool thread once per batch.
        /// </summary>
        private void OnOccasionalTimer(object state)
        {
            SettingsID[] ids;
            // Copies and clears under the lock, then raises the events outside it. That way a
            // handler can change settings and start the next batch without blocking on timerLock.
            lock (timerLock)
            {
                ids = occasionalIDs.ToArray();
                occasionalIDs.Clear();
                occasionalTimer = null;
            }

            // IDs are raised in the order of their first change within the batch.
            foreach (var ID in ids)
            {
                SettingsChangedOccasionally?.Invoke((int)ID);
            }
        }
        #endregion
    }
}
