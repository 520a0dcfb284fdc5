/*
 * Exposes the gateway configurations held in `Settings.Instance` as a message-server dataset. It
 * supports enumeration, lookup by key, add, update and delete, and converts each row to and from a
 * `Record` keyed by the numbers in `Schema`. Enumeration needs a fixed call order: `EnumStart`
 * takes a filtered snapshot for the session's "context" application parameter, `EnumNext` advances
 * a cursor that `GetCurrent` reads, and `EnumEnd` drops the snapshot. Adds and deletes act on the
 * root settings first and, when the session context is not "Root", are repeated on that context's
 * `Settings`. Updates change the root object in place and then copy its serialized state onto the
 * context's object with the same key.
 */
using System;
using System.Linq;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility;

using Proxy.Mono.Transport.MsgServer;

namespace Proxy.Mono.Host.PhSettings
{
    public class GatewayConfigDataset : IMsgSrvDataset
    {
        string m_table;
        /// <summary>
        /// Snapshot of the configurations visible to this session. It is set in `EnumStart` and is
        /// null before that call and after `EnumEnd`.
        /// </summary>
        GatewayConfig[] m_gateways;
        /// <summary>
        /// Cursor into `m_gateways`. It starts at -1 so that the first `EnumNext` moves it to
        /// element 0.
        /// </summary>
        int m_current;
        /// <summary>
        /// The session that owns this dataset. Methods cast it to `MessageServer` to read the
        /// "context" application parameter.
        /// </summary>
        IMsgSrvReplyTarget m_replyTarget;

        public GatewayConfigDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            m_table = table;
            m_replyTarget = replyTarget;
            m_current = -1;
            m_gateways = null;
        }

        /// <summary>
        /// Each entry pairs a field name with a type code and the numeric key used in Records, for
        /// example 's' for strings and 'r' for the nested cert-error Record. `GetFieldIndex`
        /// resolves names against this table.
        /// </summary>
        public static SchemaField[] Schema = {
            new SchemaField("key", 's', 0),
            new SchemaField("name", 's', 1),
            new SchemaField("station", 's', 2),
            new SchemaField("protocol", 's', 3),
            new SchemaField("address", 's', 4),
            new SchemaField("hostcrc", 'i', 5),
            new SchemaField("controlmode", 'i', 6),
            new SchemaField("gatewayguid", 's', 7),
            new SchemaField("authenticatedidentity", 's', 8),
            new SchemaField("sharedsecret", 's', 9),
            new SchemaField("lastupdate", 't', 10),
            new SchemaField("lastconnect", 't', 11),
            new SchemaField("laststatus", 'i', 12),
            new SchemaField("securitymodel", 'i', 13),
            new SchemaField("isconnectionactive", 'i', 14),
            new SchemaField("isduplicate", 'i', 15),
            new SchemaField("ordinal", 'i', 16),
            new SchemaField("certerror", 'r', 17),
            new SchemaField("certencoding", 'i', 18),
            new SchemaField("certdata", 'p', 19),
            new SchemaField("certthumb", 'p', 20),
            new SchemaField("certname", 's', 21),
            new SchemaField("certerrorcode", 'i', 22),
            new SchemaField("certaction", 'i', 23),
            new SchemaField("certnotbefore", 's', 24),
            new SchemaField("certnotafter", 's', 25),
            new SchemaField("iscontrolconnection", 'i', 26),
            new SchemaField("statusreportingprotocol", 'i', 27)
            };

        /// <summary>
        /// Matches the `DatasetFactory` delegate. Each call builds a separate instance, so each one
        /// has its own enumeration cursor and snapshot.
        /// </summary>
        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new GatewayConfigDataset(table, replyTarget);
        }

        public static void Init(DbDirectory directory)
        {
            directory.RegisterDataset("gatewayconfig", new DatasetFactory(Factory), Schema);
        }

        public static uint GetFieldIndex(string s)
        {
            // Linear search by exact, case-sensitive name that returns the entry's key; for
            // example, "protocol" gives 3 and "certerror" gives 17.
            return Array.Find(Schema, f => ( s == f.name )).key;
        }

        public int EnumStart(Record record)
        {
            // Resetting the cursor lets an enumeration be restarted on the same instance.
            m_current = -1;

            var configurations = Settings.Instance.GatewayConfigs.CopyToArray();

            // filter the configurations based on SettingsContext
            var session = m_replyTarget as MessageServer;
            string context = null;

            // A missing or empty "context" parameter is treated as "Root", here and in the write
            // methods.
            session.ApplicationParameters.TryGetValue("context", out context);
            if( context == null || context == "" )
                context = "Root";

            // Because && binds tighter than ||, a config is kept if either the session is Root and
            // the config has an empty `SettingsContext`, or its `SettingsContext` equals the
            // context ignoring case. With context "Root", both "" and "root" configs are listed;
            // with context "Lab", only configs tagged "lab" or "Lab" are listed.
            m_gateways = configurations.Where( cfg => context == "Root" && cfg.SettingsContext == "" || 
                cfg.SettingsContext.EqualsNoCase( context ) )
                .ToArray();

            // Returns success even when nothing matched; the first `EnumNext` then returns 1.
            return 0;
        }
        public int EnumNext()
        {
            // Pre-increments, then returns 0 while the cursor is inside the snapshot and 1 once it
            // passes the end. With two gateways, successive calls return 0, 0, 1 as the cursor
            // reaches 0, 1, 2.
            return ++m_current >= m_gateways.Length ? 1 : 0;
        }
        public int GetCurrent(out Record record)
        {
            // Valid only after an `EnumNext` that returned 0, because the cursor must point inside
            // the snapshot.
            return GetGatewayConfigInfo(m_gateways[m_current], out record);
        }
        public int EnumEnd()
        {
            m_gateways = null;
            return 0;
        }
        public int SetRecord(uint nFlags, Record record)
        {
            // Same add/update logic, with the resulting record discarded.
            return SetGetRecord(nFlags, record, out _);
        }

        /// <summary>
        /// Whether "key" is present selects the mode: update an existing config or add a new one.
        /// Each mode requires its own bit in `nFlags` (2 for update, 1 for add), otherwise
        /// `E_INVALID_ARG` is returned before anything changes.
        /// </summary>
        public int SetGetRecord(uint nFlags, Record record, out Record recordGet)
        {
            var session = m_replyTarget as MessageServer;
            string context = null;

            session.ApplicationParameters.TryGetValue("context", out context);
            if( context == null || context == "" )
                context = "Root";

            recordGet = null;

            // if key not specified, then we are adding
            record.GetField(GetFieldIndex("key"), out string keyToUpdate);
            GatewayConfig gateway;
            if( keyToUpdate != null )
            {
                if( ( nFlags & 2u ) == 0 )
                    return HRESULT.E_INVALID_ARG;

                // The key is looked up in the root settings whatever the session context. An
                // unknown key returns the same code that `GetRecord` uses for a missing key.
                gateway = Settings.Instance.GatewayConfigs.ByKey(keyToUpdate);
                if( gateway == null )
                    return unchecked((int)0x8A0F0102);
            }
            else
            {
                if( ( nFlags & 1u ) == 0 )
                    return HRESULT.E_INVALID_ARG;

                gateway = new GatewayConfig();
                // Tagging the new config with the session context is what makes the `EnumStart`
                // filter list it for sessions in that context.
                gateway.SettingsContext = context;
            }
            // Applies only the fields present in the record. On an update, this changes the root
            // object in place before the context copy is synchronized.
            SetGatewayConfigInfo(gateway, record);

            // add the configuration - success should be S_OK , E_INVALIDARG80070057 is no
            // station or protocol specified
            int hr = HRESULT.S_OK;
            if( keyToUpdate == null )
            {
                // This check runs after `SetGatewayConfigInfo`, so it tests the values taken from
                // the request record.
                if( ( gateway.Protocol == null || gateway.Protocol.Length == 0 ) ||
                    ( gateway.StationSpecifier == null || gateway.StationSpecifier.Length == 0 ) )
                {
                    return HRESULT.E_INVALID_ARG;
                }

                // check for existing identical gateway config. if we match one, we'll treat this as a
                // no-op and return the existing config.
                var find = Settings.Instance.GatewayConfigs.Find( g=> {
                    // A duplicate is a root config with the same station, serialized protocol and
                    // context, all compared case-insensitively.
                    return g.StationSpecifier.EqualsNoCase( gateway.StationSpecifier ) &&
                        g.ProtocolForSerialization.EqualsNoCase( gateway.ProtocolForSerialization ) &&
                        g.SettingsContext.EqualsNoCase( context );
                });
                if( find != null )
                {
                    Debug.Log.WriteInfo("GatewayConfigDataset.SetGetRecord: ignoring duplicate new config Station:{0}, Protocol:{1}, in context {2}", 
                        gateway.StationSpecifier, gateway.Protocol, context);
                    // A duplicate add still succeeds: the caller receives the existing config's
                    // record, and the new object is discarded.
                    GetGatewayConfigInfo(find, out recordGet);
                    return HRESULT.S_OK;
                }

                // The config is added to root first; the context copy is made only if this add
                // succeeds.
                hr = Settings.Instance.AddGatewayConfig(gateway, -1);
                if( HRESULT.SUCCEEDED(hr) )
                {
                    // Add the gateway config to child contexts, in addition to root.
                    if( context != "Root" )
                    {
                        Debug.Log.WriteInfo("GatewayConfigDataset.SetGetRecord: adding new config Key:{0}, Station:{1}, to context {2}", 
                            gateway.Key, gateway.StationSpecifier, context);
                        // Find the corresponding settings context for this session's context,
                        // and add the gateway config to it.
                        Settings contextSettings = SettingsContextManager.Instance.GetContext(context)?.Settings;
                        // The same object instance is added to the context. If the context or its
                        // settings is not found, the copy is skipped and `hr` still reports the
                        // root result.
                        contextSettings?.AddGatewayConfig(gateway, -1);
                    }
                }
            }
            else
            {
                // We are updating an existing config.
                if( context != "Root" )
                {
                    // Find all matching configs and update.
                    GatewayConfig[] configs = SettingsContextManager.Instance.GetContext(context)?.Settings?.GatewayConfigs?.CopyToArray();
                    if( configs != null )
                    {
                        // Matches on exact `Key` equality against the context's own config list.
                        GatewayConfig state = Array.Find( configs, ctxgateway => gateway.Key == ctxgateway.Key );
                        if( state != null )
                        {
                            // Round-tripping through serialization copies the updated root values
                            // onto the context's existing object, so references to that object
                            // stay valid.
                            var retVal = gateway.SerializeInternal(false);
                            // Status and connection flag are captured before the copy so the log
                            // line can show old and new values.
                            int curStatus = state.LastStatus;
                            bool curConnected = state.IsConnectionActive;

                            GatewayConfig.SetGatewayConfigInfoInternal(state, retVal, false);
                            Debug.Log.WriteInfo("GatewayConfigDataset.SetGetRecord: matched config Key:{0}, Station:{1}, Status:{2}=>{3}, IsConnectionActive:{4}=>{5}",
                                state.Key, state.StationSpecifier, curStatus, state.LastStatus, curConnected, state.IsConnectionActive);
                        }
                        else
                            Debug.Log.WriteError("GatewayConfigDataset.SetGetRecord: could not match Config Key:{0}, Station:{1} in context {2}", 
                                gateway.Key, gateway.StationSpecifier, context);
                    }
                }
            }

            // On the update path `hr` stays `S_OK`, so the reply is always built from the updated
            // root object; on the add path it is built only if the root add succeeded.
            if( HRESULT.SUCCEEDED(hr) )
                GetGatewayConfigInfo(gateway, out recordGet);

            return hr;
        }
        /// <summary>
        /// Deletes by key from root. Only if that succeeds, and the session is not in Root, is the
        /// same key deleted from the session's context. The root result is returned.
        /// </summary>
        public int DeleteRecord(uint nFlags, Record record)
        {
            var session = m_replyTarget as MessageServer;
            string context = null;

            session.ApplicationParameters.TryGetValue("context", out context);
            if( context == null || context == "" )
                context = "Root";

            record.GetField( GetFieldIndex("key"), out string key );
            int hr = Settings.Instance.GatewayConfigs.Delete(key);
            Debug.Log.WriteInfo("GatewayConfigDataset.DeleteRecord: deleted config Key:{0} from root", key);
            
            // Delete the gateway config from child contexts, in addition to root.
            if( HRESULT.SUCCEEDED(hr) && context != "Root" )
            {
                Debug.Log.WriteInfo("GatewayConfigDataset.DeleteRecord: deleting config Key:{0} from context {1}", key, context);
                Settings contextSettings = SettingsContextManager.Instance.GetContext(context)?.Settings;
                // The context-side result is ignored. A missing context or collection is skipped
                // by the null-conditional operators.
                contextSettings?.GatewayConfigs?.Delete(key);
            }

            return hr;
        }
        /// <summary>
        /// Looks only in the root settings, without the context filter that `EnumStart` applies.
        /// </summary>
        public int GetRecord(Record record, out Record recordGet)
        {
            recordGet = null;
            record.GetField( GetFieldIndex("key"), out string strKey );
            GatewayConfig config = Settings.Instance.GatewayConfigs.ByKey(strKey);;
            if( config != null )
                return GetGatewayConfigInfo(config, out recordGet);

            return unchecked((int)0x8A0F0102);
        }
        public int EnableNotification(uint nFlags, uint nBitFlags, Record record)
        {
            return HRESULT.E_NOT_IMPLEMENTED;
        }

        /// <summary>
        /// Builds a new Record from the config. Booleans are written as -1/0, times as UTC file
        /// times, and protocol and port are joined into one string by `ProtocolAndPort`, the
        /// reverse of the parsing in `SetGatewayConfigInfo`.
        /// </summary>
        private int GetGatewayConfigInfo(GatewayConfig gateway, out Record record)
        {
            record = new Record();
            record.AddField(GetFieldIndex("key"), gateway.Key);
            record.AddField(GetFieldIndex("name"), gateway.Name);
            record.AddField(GetFieldIndex("station"), gateway.StationSpecifier);
            record.AddField(GetFieldIndex("protocol"), new ProtocolAndPort(gateway.Protocol, gateway.Port).ToString());
            record.AddField(GetFieldIndex("address"), gateway.Address);
            record.AddField(GetFieldIndex("controlmode"), gateway.ControlMode);
            record.AddField(GetFieldIndex("gatewayguid"), gateway.GatewayGUID);
            record.AddField(GetFieldIndex("authenticatedidentity"), gateway.AuthenticatedIdentity);
            record.AddField(GetFieldIndex("sharedsecret"), gateway.SharedSecret);
            // `ToFileTimeUtc` counts 100-nanosecond ticks since 1601 UTC and throws
            // `ArgumentOutOfRangeException` for earlier times.
            record.AddField(GetFieldIndex("lastupdate"), (ulong)gateway.LastUpdate.ToFileTimeUtc());
            record.AddField(GetFieldIndex("lastconnect"), (ulong)gateway.LastConnect.ToFileTimeUtc());
            record.AddField(GetFieldIndex("laststatus"), gateway.LastStatus);
            record.AddField(GetFieldIndex("securitymodel"), gateway.SecurityModel);
            // True is sent as -1 and false as 0; `SetGatewayConfigInfo` reads any non-zero value
            // back as true.
            record.AddField(GetFieldIndex("isconnectionactive"), gateway.IsConnectionActive ? -1 : 0);
            record.AddField(GetFieldIndex("isduplicate"), gateway.IsDuplicate? -1 : 0);
            record.AddField(GetFieldIndex("ordinal"), gateway.Ordinal);

            Record recordMaybeEmpty;
            // Casting to `object` forces a plain reference null test that bypasses any overloaded
            // == on the cert-error type.
            if( (object)gateway.CertError != null )
                Proxy.Mono.Transport.MsgServer.Utility.GetCertErrorInfo( gateway.CertError, out recordMaybeEmpty );
            else
                recordMaybeEmpty = new Record();

            // "certerror" is always present in the record, as an empty Record when the config has
            // no error.
            record.AddField(GetFieldIndex("certerror"), recordMaybeEmpty);
            record.AddField(GetFieldIndex("iscontrolconnection"), gateway.IsControlConnection ? -1 : 0);
            record.AddField(GetFieldIndex("statusreportingprotocol"), gateway.StatusReportingProtocol);
            return HRESULT.S_OK;
        }
        /// <summary>
        /// Copies only fields present in the record, leaving others unchanged; "key" and
        /// "authenticatedidentity" are never read. Station and protocol are also skipped when
        /// empty, so they cannot be cleared, while name, address, GUID and secret can be set to
        /// empty strings.
        /// </summary>
        private int SetGatewayConfigInfo(GatewayConfig gateway, Record record)
        {
            if( record.GetField(GetFieldIndex("station"), out string strStation) && strStation.Length > 0 )
                gateway.StationSpecifier = strStation;

            if( record.GetField(GetFieldIndex("protocol"), out string strProtocol) && strProtocol.Length > 0 )
            {
                var protocolAndPort = new ProtocolAndPort(strProtocol);
                gateway.Protocol = protocolAndPort.Protocol;
                gateway.Port = protocolAndPort.Port;
            }

            // Values read as uint are cast to int in the default unchecked context, so 0xFFFFFFFF
            // becomes -1.
            if( record.GetField(GetFieldIndex("controlmode"), out uint nControlMode) )
                gateway.ControlMode = (int)nControlMode;

            if( record.GetField(GetFieldIndex("ordinal"), out uint nOrdinal) )
                gateway.Ordinal = (int)nOrdinal;

            if( record.GetField(GetFieldIndex("securitymodel"), out uint nSecurityModel ) )
                gateway.SecurityModel = (int)nSecurityModel;

            if( record.GetField(GetFieldIndex("certerror"), out Record recCertError ) )
            {
                // A new cert-error object is built from the nested record and replaces the old one
                // rather than changing it.
                var certError = new ProxyCertError();
                Proxy.Mono.Transport.MsgServer.Utility.SetCertErrorInfo(certError, recCertError);
                gateway.CertError = certError;
            }

            if( record.GetField(GetFieldIndex("name"), out string strName ) )
                gateway.Name = strName;

            if( record.GetField(GetFieldIndex("address"), out string strAddress ) )
                gateway.Address = strAddress;

            if( record.GetField(GetFieldIndex("gatewayguid"), out string strGUID ) )
                gateway.GatewayGUID = strGUID;

            if( record.GetField(GetFieldIndex("sharedsecret"), out string strSharedSecret ) )
                gateway.SharedSecret = strSharedSecret;

            // Reverses the file-time encoding used in `GetGatewayConfigInfo`.
            if( record.GetField(GetFieldIndex("lastupdate"), out ulong fileTimeLastUpdateUtc ) )
                gateway.LastUpdate = DateTime.FromFileTimeUtc((long)fileTimeLastUpdateUtc);

            if( record.GetField(GetFieldIndex("lastconnect"), out ulong fileTimeLastConnectUtc ) )
                gateway.LastConnect = DateTime.FromFileTimeUtc((long)fileTimeLastConnectUtc);

            if( record.GetField(GetFieldIndex("laststatus"), out uint nLastStatus ) )
                gateway.LastStatus = (int)nLastStatus;

            // The -1 written for true arrives as 0xFFFFFFFF; any non-zero value means true.
            if( record.GetField(GetFieldIndex("isconnectionactive"), out uint fIsConnectionActive ) )
                gateway.IsConnectionActive = fIsConnectionActive != 0;

            if( record.GetField(GetFieldIndex("isduplicate"), out uint fIsDuplicate ) )
                gateway.IsDuplicate = fIsDuplicate != 0;

            if( record.GetField(GetFieldIndex("iscontrolconnection"), out uint fIsControlConnection) )
                gateway.IsControlConnection = fIsControlConnection != 0;

            if( record.GetField(GetFieldIndex("statusreportingprotocol"), out uint nStatusReportingProtocol))
                gateway.StatusReportingProtocol = (int)nStatusReportingProtocol;

            // Returns 0 in every case, and `SetGetRecord` ignores the result.
            return 0;
        }
    }
}
