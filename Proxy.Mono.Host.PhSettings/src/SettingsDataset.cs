/*
 * Serves the "hostsettings" dataset of a message server as one record of host settings, which
 * callers can enumerate, read, partly write, or reset. Init registers the factory and the Schema
 * table, and the directory then builds one instance per table and reply target. Each read, write
 * or reset first picks a Settings object from the "context" application parameter of the
 * MessageServer behind the reply target. GetSettings turns that object into a Record keyed by
 * Schema entries, and SetSettings copies back a fixed subset of fields. Enumeration always yields
 * exactly one record, built fresh on each GetCurrent call.
 */
using System;
using System.Reflection;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Host.PhSettings
{
    /// <summary>
    /// Adapts a Settings object to the IMsgSrvDataset calls. Field keys in every Record come from
    /// the Schema table below, looked up by name through GetFieldIndex.
    /// </summary>
    internal class SettingsDataset : IMsgSrvDataset
    {
        /// <summary>
        /// Returned by every context-resolving method when a non-empty "context" parameter names no
        /// context the SettingsContextManager knows. No settings are read or changed in that case.
        /// </summary>
        private const int E_KEY_INVALID = unchecked((int)0x8A0F0102);

        private string m_table;
        /// <summary>
        /// True only between EnumStart and the first EnumNext after it, so that one EnumNext call
        /// reports a record and the next reports the end.
        /// </summary>
        private bool m_enumStart;
        /// <summary>
        /// Later cast to MessageServer to reach its ApplicationParameters, which is where the
        /// settings context name is read on every call.
        /// </summary>
        private IMsgSrvReplyTarget m_replyTarget;

        /// <summary>
        /// The enumeration flag starts cleared, so EnumNext returns S_FALSE until EnumStart has
        /// been called.
        /// </summary>
        public SettingsDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            m_table = table;
            m_replyTarget = replyTarget;
            m_enumStart = false;
        }

        /// <summary>
        /// Matches the DatasetFactory delegate that Init registers, so the directory can build a
        /// new dataset per table and reply target.
        /// </summary>
        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new SettingsDataset(table, replyTarget);
        }

        /// <summary>
        /// Publishes this dataset under the name "hostsettings", together with its factory and its
        /// field table, so the directory can create instances and describe their fields.
        /// </summary>
        public static void Init(DbDirectory directory)
        {
            directory.RegisterDataset("hostsettings", new DatasetFactory(Factory), Schema);
        }

        /// <summary>
        /// Linear search of Schema by exact, case-sensitive name, returning the entry's key rather
        /// than its array position. For example "stationname" gives 0 and "hostpin" gives 74.
        /// GetSettings calls this once per field, so one read performs about seventy searches of
        /// the table.
        /// </summary>
        public static uint GetFieldIndex(string s)
        {
            return Array.Find(Schema, delegate(SchemaField f) { return s == f.name; }).key;
        }

        #region Dataset Service interface

        /// <summary>
        /// The filter record is ignored; it only arms the single-record enumeration. Calling it
        /// again re-arms it, so a new enumeration can start after an earlier one ended.
        /// </summary>
        public int EnumStart(Record record)
        {
            m_enumStart = true;
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Yields one step: the first call after EnumStart clears the flag and returns S_OK, and
        /// any later call returns S_FALSE until EnumStart runs again.
        /// </summary>
        public int EnumNext()
        {
            if (m_enumStart)
            {
                m_enumStart = false;
                return HRESULT.S_OK;
            }
            else
            {
                return HRESULT.S_FALSE;
            }
        }

        /// <summary>
        /// Builds a new record from the current settings on each call, so two calls can differ if
        /// settings change between them.
        /// </summary>
        public int GetCurrent(out Record record)
        {
            return GetSettings(out record);
        }

        /// <summary>
        /// Nothing to release, since no enumeration state other than the flag is kept and EnumStart
        /// resets it.
        /// </summary>
        public int EnumEnd()
        {
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Flags are ignored; the record is applied through SetSettings, which writes only the
        /// fields it recognizes.
        /// </summary>
        public int SetRecord(uint nFlags, Record record)
        {
            return SetSettings(record);
        }

        /// <summary>
        /// Writes, then reads back, so the caller sees the whole record after its changes.
        /// recordGet stays null when the write fails; the read's own status is not checked and does
        /// not change the returned code.
        /// </summary>
        public int SetGetRecord(uint nFlags, Record record, out Record recordGet)
        {
            recordGet = null;
            int hr = SetSettings(record);
            if (HRESULT.SUCCEEDED(hr))
                GetSettings(out recordGet);
            return hr;
        }

        /// <summary>
        /// Ignores the flags and the record: "deleting" resets every setting of the resolved
        /// Settings object through ResetAll, whose result is returned as is.
        /// </summary>
        public int DeleteRecord(uint nFlags, Record record)
        {
            Settings settings = Settings.Instance;
            MessageServer ms = m_replyTarget as MessageServer;

            string context = null;
            // An absent or empty "context" parameter keeps the global Settings.Instance; only a
            // non-empty name switches to a per-context Settings.
            ms.ApplicationParameters.TryGetValue("context", out context);
            if (context != null && context != "")
            {
                SettingsContext settingsContext = SettingsContextManager.Instance.GetContext(context);
                if (settingsContext == null)
                    return E_KEY_INVALID;
                settings = settingsContext.Settings;
            }
            return settings.ResetAll();
        }

        /// <summary>
        /// The dataset holds one record, so the search record is not consulted and a full read is
        /// returned.
        /// </summary>
        public int GetRecord(Record record, out Record recordGet)
        {
            return GetSettings(out recordGet);// nothing to search for
        }

        /// <summary>
        /// Change notifications are not offered by this dataset; callers always get
        /// E_NOT_IMPLEMENTED.
        /// </summary>
        public int EnableNotification(uint nFlags, uint nBitFlags, Record record)
        {
            return HRESULT.E_NOT_IMPLEMENTED;
        }

        #endregion

        #region Record Marshal
        /// <summary>
        /// Fills a record with every readable setting, each keyed by the Schema key of its name.
        /// Returns E_KEY_INVALID for an unknown context and S_OK otherwise.
        /// </summary>
        private int GetSettings(out Record record)
        {
            // Created before the context check, so even on E_KEY_INVALID the caller receives an
            // empty record rather than null.
            record = new Record();
            Settings settings = Settings.Instance;
            MessageServer ms = m_replyTarget as MessageServer;

            string context = null;
            ms.ApplicationParameters.TryGetValue("context", out context);
            // Same context resolution as SetSettings and DeleteRecord, so reads, writes and resets
            // all act on the same Settings object for a given connection.
            if (context != null && context != "")
            {
                SettingsContext settingsContext = SettingsContextManager.Instance.GetContext(context);
                if (settingsContext == null)
                    return E_KEY_INVALID;
                settings = settingsContext.Settings;
            }
            // Field order here has no effect on the keys; each key comes from the name alone. The
            // schema entries passwordkey, adminpasswordkey, emergencypasswordkey, exttagname and
            // exttagvalue are not written by this method.
            record.AddField(GetFieldIndex("authority"), settings.Authority);
            record.AddField(GetFieldIndex("workstationid"), settings.WorkstationID);
            record.AddField(GetFieldIndex("hostServicesAllowed"), settings.ServicesAllowed);
            record.AddField(GetFieldIndex("stationname"), settings.StationName);
            record.AddField(GetFieldIndex("password"), settings.Password);
            record.AddField(GetFieldIndex("beeponconnect"), settings.BeepOnConnect);
            record.AddField(GetFieldIndex("beepevery"), settings.BeepEvery);
            record.AddField(GetFieldIndex("idleappearance"), settings.IdleAppearance);
            record.AddField(GetFieldIndex("connectedappearance"), settings.ConnectAppearance);
            record.AddField(GetFieldIndex("access"), settings.Access);
            record.AddField(GetFieldIndex("accesstimes"), settings.AccessTimes);
            record.AddField(GetFieldIndex("permission"), settings.Permission);
            record.AddField(GetFieldIndex("granttime"), settings.GrantTime);
            record.AddField(GetFieldIndex("requesttime"), settings.RequestTime);
            record.AddField(GetFieldIndex("suppresskeys"), settings.KeySuppression);
            record.AddField(GetFieldIndex("blankscreen"), settings.ScreenBlanking);
            record.AddField(GetFieldIndex("reboot"), settings.Reboot);
            record.AddField(GetFieldIndex("normalize"), settings.Normalize);
            record.AddField(GetFieldIndex("allowremoteadmin"), settings.AllowRemoteAdmin);
            record.AddField(GetFieldIndex("configbygateway"), settings.ConfigByGateway);
            record.AddField(GetFieldIndex("connectbygateway"), settings.ConnectByGateway);
            record.AddField(GetFieldIndex("accesscontrolpanel"), settings.AccessControlPanel);
            record.AddField(GetFieldIndex("logout"), settings.LogoutOnDisconnect);
            record.AddField(GetFieldIndex("adminpassword"), settings.AdminPassword);
            record.AddField(GetFieldIndex("adminpasswordreq"), settings.AdminPasswordRequired);
            record.AddField(GetFieldIndex("usewindowssecurity"), settings.UseWindowsSecurity);
            record.AddField(GetFieldIndex("securityproxy"), settings.SecurityProxy);
            record.AddField(GetFieldIndex("emergencypassword"), settings.EmergencyPassword);
            record.AddField(GetFieldIndex("useencryption"), settings.UseEncryption);
            record.AddField(GetFieldIndex("connectsound"), settings.ConnectSound);
            record.AddField(GetFieldIndex("disconnectsound"), settings.DisconnectSound);
            record.AddField(GetFieldIndex("periodicsound"), settings.PeriodicSound);
            record.AddField(GetFieldIndex("lockwks"), settings.LockWorkstation);
            record.AddField(GetFieldIndex("ispassword"), settings.IsPasswordSet);
            record.AddField(GetFieldIndex("isadminpassword"), settings.IsAdminPasswordSet);
            record.AddField(GetFieldIndex("isemergencypassword"), settings.IsEmergencyPasswordSet);
            record.AddField(GetFieldIndex("visualeffects"), settings.VisualEffects);
            record.AddField(GetFieldIndex("managevisualeffects"), settings.ManageVisualEffects);
            record.AddField(GetFieldIndex("supportedciphers"), settings.SupportedCiphers);
            record.AddField(GetFieldIndex("preferredciphers"), settings.PreferredCiphers);
            record.AddField(GetFieldIndex("usermode"), settings.PreferUserMode);
            record.AddField(GetFieldIndex("curprof"), settings.CurrentProfileKey);
            record.AddField(GetFieldIndex("hostnot"), settings.HostNotifications);
            record.AddField(GetFieldIndex("lockondef"), settings.LockWorkstationOnDefault);
            record.AddField(GetFieldIndex("kernelmode"), settings.AllowKernelMode);
            record.AddField(GetFieldIndex("attachatstart"), settings.AttachAtStartup);
            record.AddField(GetFieldIndex("citrixdesktop"), settings.CitrixDesktopOnly);
            record.AddField(GetFieldIndex("kernelmodeWaitTimeoutMS"), settings.KernelModeWaitTimeoutMS);
            record.AddField(GetFieldIndex("kernelmodeRingBufferSizeKB"), settings.KernelModeRingBufferSizeKB);
            record.AddField(GetFieldIndex("hostServicesEnabled"), settings.ServicesEnabled);
            record.AddField(GetFieldIndex("sensitivetolockscreen"), settings.SensitiveToLockScreen);
            record.AddField(GetFieldIndex("showbugpanel"), settings.ShowBugPanel);
            record.AddField(GetFieldIndex("hostconsolewatermark"), settings.HostConsoleWatermark);
            record.AddField(GetFieldIndex("hostpin"), settings.HostPIN);
            record.AddField(GetFieldIndex("extensiontags"), settings.ExtensionTags);

            // optional fields
            record.AddField(GetFieldIndex("authorities"), GetAuthorities());

            // Fixed access values and empty byte arrays are reported for every context; none of
            // these come from the Settings object.
            record.AddField(GetFieldIndex("serviceaccess"), 0xFFFF);
            record.AddField(GetFieldIndex("adminaccess"), 0xFFFF);
            record.AddField(GetFieldIndex("settingsaccess"), 0xFFFF);
            record.AddField(GetFieldIndex("tsusersaccess"), 0x0000);
            record.AddField(GetFieldIndex("servicesecurity"), new byte[0]);
            record.AddField(GetFieldIndex("adminsecurity"), new byte[0]);
            record.AddField(GetFieldIndex("settingssecurity"), new byte[0]);
            record.AddField(GetFieldIndex("tsusers"), new byte[0]);
            record.AddField(GetFieldIndex("servicesecurityblob"), new byte[0]);
            record.AddField(GetFieldIndex("adminsecurityblob"), new byte[0]);
            record.AddField(GetFieldIndex("settingssecurityblob"), new byte[0]);
            record.AddField(GetFieldIndex("tsusersblob"), new byte[0]);

            // Per-setting masks taken from the Settings object as records, for the read-only
            // "supported" and "locked" entries.
            record.AddField(GetFieldIndex("supported"), settings.IsSettingSupported());
            record.AddField(GetFieldIndex("locked"), settings.IsSettingLocked());
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Applies only the fields listed below; every other field in the incoming record,
        /// including passwords and appearance values, is ignored without an error. A field that is
        /// missing from the record leaves its setting unchanged.
        /// </summary>
        private int SetSettings(Record record)
        {
            Settings settings = Settings.Instance;
            MessageServer ms = m_replyTarget as MessageServer;

            string context = null;
            ms.ApplicationParameters.TryGetValue("context", out context);
            if (context != null && context != "")
            {
                SettingsContext settingsContext = SettingsContextManager.Instance.GetContext(context);
                if (settingsContext == null)
                    return E_KEY_INVALID;
                settings = settingsContext.Settings;
            }
            string sVal;
            int iVal;
            bool bVal;
            Record recVal;
            // Each GetField overload is picked by the out variable's type: string, int, bool or
            // nested Record. A field is copied only when the call returns true.
            if (record.GetField(GetFieldIndex("workstationid"), out sVal))
                settings.WorkstationID = sVal;
            if (record.GetField(GetFieldIndex("stationname"), out sVal))
                settings.StationName = sVal;
            if (record.GetField(GetFieldIndex("showbugpanel"), out bVal))
                settings.ShowBugPanel = bVal;
            if (record.GetField(GetFieldIndex("extensiontags"), out recVal))
                settings.ExtensionTags = recVal;

            // default profile is only affected via this dataset's data - so we honor it here
            if (record.GetField(GetFieldIndex("curprof"), out sVal))
                settings.CurrentProfileKey = sVal;
            if (record.GetField(GetFieldIndex("hostnot"), out iVal))
                settings.HostNotifications = iVal;

            // These three request and grant values are written after the profile fields; all of
            // them reach the same Settings object chosen above.
            if (record.GetField(GetFieldIndex("permission"), out iVal))
                settings.Permission = iVal;
            if (record.GetField(GetFieldIndex("granttime"), out iVal))
                settings.GrantTime = iVal;
            if (record.GetField(GetFieldIndex("requesttime"), out iVal))
                settings.RequestTime = iVal;

            // S_OK is returned even when the record held none of the writable fields.
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Each call builds a new 10-byte array, so the "authorities" field always has that length
        /// and is never shared between records.
        /// </summary>
        public byte[] GetAuthorities()
        {
            return new byte[10];
        }
        #endregion

        #region schema

        /// <summary>
        /// Each entry gives a field name, a one-letter type code and the numeric key that records
        /// use on the wire. Init hands this table to the directory, and GetFieldIndex searches it
        /// by name. Names must be unique, because the search returns the first match.
        /// </summary>
        public static SchemaField[] Schema =
            {
                new SchemaField("stationname", 's', 0), // station name
                new SchemaField("password", 'p', 1), // password
                new SchemaField("passwordkey", 'i', 2), // for HostSettingsDBSchema
                new SchemaField("beeponconnect", 'i', 3), // beep once on connect to authority
                new SchemaField("beepevery", 'i', 4), // minutes between approval beeps
                new SchemaField("idleappearance", 's', 5), // screen saver display mode
                new SchemaField("connectedappearance", 'i', 6), // 0=monitor off, 1=monitor full, 2=monitor screen saver
                new SchemaField("access", 'i', 7), // Access mode default
                new SchemaField("accesstimes", 'v', 8), // Access time ranges
                new SchemaField("permission", 'i', 9), // Request permission?
                new SchemaField("granttime", 'i', 10), // Auto-grant period
                new SchemaField("requesttime", 'i', 11), // Timeout time on user request screen
                new SchemaField("suppresskeys", 'i', 12), // Suppress local keyboard and mouse
                new SchemaField("blankscreen", 'i', 13), // Blank local display 
                new SchemaField("reboot", 'i', 14), // Offer Reboot after disconnect
                new SchemaField("normalize", 'i', 15), // Screen normal resolution
                new SchemaField("authority", 's', 16), // Currently selected authority (read only)
                new SchemaField("authorities", 'p', 17), // Security authorities
                new SchemaField("servicesecurity", 'p', 18), // Services security descriptor (self-relative)
                new SchemaField("serviceaccess", 'i', 19), // Services secured access mask
                new SchemaField("servicesecurityblob", 'p', 20), // Security descriptor as byte array
                new SchemaField("adminsecurity", 'p', 21), // Admin security descriptor (self-relative)
                new SchemaField("adminaccess", 'i', 22), // Admin secured access mask
                new SchemaField("adminsecurityblob", 'p', 23), // Security descriptor as byte array
                new SchemaField("settingssecurity", 'p', 24), // Admin security descriptor (self-relative)
                new SchemaField("settingsaccess", 'i', 25), // Admin secured access mask
                new SchemaField("settingssecurityblob", 'p', 26), // Security descriptor as byte array
                new SchemaField("allowremoteadmin", 'i', 27), // Allow (network) remote administration of settings
                new SchemaField("configbygateway", 'i', 28), // Allow config by gateway
                new SchemaField("connectbygateway", 'i', 29), // Allow connect by gateway
                new SchemaField("accesscontrolpanel", 'i', 30), // Allow access control panel
                new SchemaField("logout", 'i', 31), // Become default account on disconnect
                new SchemaField("adminpassword", 'p', 32), // Administration password
                new SchemaField("adminpasswordkey", 'i', 33), // for HostSettingsDBSchema
                new SchemaField("adminpasswordreq", 'i', 34), // Require admin password for service configuration
                new SchemaField("usewindowssecurity", 'i', 35), // Use Windows security for managing authority users
                new SchemaField("securityproxy", 's', 36), // Configured security proxy in the form hostname:port
                new SchemaField("emergencypassword", 'p', 37), // Emergency administration password
                new SchemaField("emergencypasswordkey", 'i', 38), // for HostSettingsDBSchema
                new SchemaField("supported", 'r', 39), // record mask of supported settings (read-only)
                new SchemaField("locked", 'r', 40), // record mask of settings locked (read-only)
                new SchemaField("workstationid", 's', 41), // Workstation ID
                new SchemaField("useencryption", 'i', 42), // Encrypt all client server communications
                new SchemaField("connectsound", 's', 43), // Connection sound
                new SchemaField("disconnectsound", 's', 44), // Disconnection sound
                new SchemaField("periodicsound", 's', 45), // Periodic sound
                new SchemaField("ispassword", 'i', 46), // "IsPassword" property
                new SchemaField("isadminpassword", 'i', 47), // "IsAdminPassword" property
                new SchemaField("isemergencypassword", 'i', 48), // "IsEmergencyPassword" property
                new SchemaField("lockwks", 'i', 49), // Lock workstation at startup
                new SchemaField("visualeffects", 'i', 50), // Visual Effects
                new SchemaField("managevisualeffects", 'i', 51), // Manage visual effects?
                new SchemaField("supportedciphers", 's', 52), // Crypto - Supported Ciphers
                new SchemaField("preferredciphers", 's', 53), // Crypto - Preferred Ciphers
                new SchemaField("usermode", 'i', 54), // Make default the first account that connects
                new SchemaField("curprof", 's', 55), // CurrentProfile
                new SchemaField("hostnot", 'i', 56), // Host notifications
                new SchemaField("lockondef", 'i', 57), // Lock workstation when becoming default account
                new SchemaField("tsusers", 'p', 58), // TS Users security descriptor (self-relative)
                new SchemaField("tsusersaccess", 'i', 59), // TS Users secured access mask
                new SchemaField("tsusersblob", 'p', 60), // Security descriptor as byte array
                new SchemaField("extensiontags", 'r', 61), // Host extension key/value pairs
                new SchemaField("exttagname", 's', 62), // Name: "TagName" - compatible with old
                new SchemaField("exttagvalue", 's', 63), // Value: "TagValue" - compatible with old
                new SchemaField("kernelmode", 'i', 64), // Use KernelMode Support Driver (if it's installed)
                new SchemaField("attachatstart", 'i', 65), // Attach immediately upon service start
                new SchemaField("citrixdesktop", 'i', 66), // Restrict attachment to Citrix virtual desktops
                new SchemaField("kernelmodeWaitTimeoutMS", 'i', 67), // KernelMode attachment Wait timeout
                new SchemaField("kernelmodeRingBufferSizeKB", 'i', 68), // KernelMode attachment Shared memory size
                new SchemaField("hostServicesAllowed", 'i', 69), // Client overrideable host service enables
                new SchemaField("hostServicesEnabled", 'i', 70), // Actual host service enables - Allowed for older clients
                new SchemaField("sensitivetolockscreen", 'i', 71), // Disconnect the user if the host is locked
                new SchemaField("showbugpanel", 'i', 72), // Show Open Bug Panel action in user panel
                new SchemaField("hostconsolewatermark", 'i', 73), // Show watermark on attached host console
                new SchemaField("hostpin", 's', 74), // Host pin/personal identification number
            };

        #endregion
    }
}
