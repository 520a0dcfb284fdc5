/*
 * Publishes one read-only record that describes this host to a gateway: machine identity, version,
 * user, license, state, listen ports and host PIN. Enumeration yields exactly one row: `EnumStart`
 * sets a flag, the first `EnumNext` clears it and returns 0, and later calls return 1. Both
 * `GetCurrent` and `GetRecord` build the record fresh on each call. Crc, extension tags and PIN
 * come from the `Settings` of the session's "context" parameter when one is given. Listen ports
 * are read from the root settings. Every write, delete and notification method returns
 * `E_NOT_IMPLEMENTED`.
 */
using System;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Config = Proxy.Mono.Utility.PrxConfig;

using Proxy.Mono.Transport.MsgServer;

namespace Proxy.Mono.Host.PhSettings
{
    public class HostInfoForGatewayDataset : IMsgSrvDataset
    {
        string m_table;
        /// <summary>
        /// True between `EnumStart` and the first `EnumNext`, which limits enumeration to a single
        /// row.
        /// </summary>
        bool m_enumStart;
        IMsgSrvReplyTarget m_replyTarget;

        public HostInfoForGatewayDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            m_table = table;
            m_replyTarget = replyTarget;
            m_enumStart = false;
        }

        public static SchemaField[] Schema = {
            new SchemaField ("machine", 's', 0),
            new SchemaField ("hostcrc", 'i', 1),
            new SchemaField ("version", 's', 2),
            new SchemaField ("user", 's', 3),
            new SchemaField ("trialexpiration", 'i', 4),
            new SchemaField ("platform", 's', 5),
            new SchemaField ("hostcaps", 'i', 6),
            new SchemaField ("hoststate", 'i', 7),
            new SchemaField ("macaddresses", 's', 8),
            new SchemaField ("transience", 'i', 9),
            new SchemaField ("transientrecid", 's', 10),
            new SchemaField ("sessionid", 'i', 11),
            new SchemaField ("TSclientaddr", 's', 12),
            new SchemaField ("TSclientname", 's', 13),
            new SchemaField ("extensiontags", 'p', 14),
            new SchemaField ("licenseList", 's', 15),
            new SchemaField ("fqdn", 's', 16),
            new SchemaField ("udplisten", 'i', 17),
            new SchemaField ("tcplisten", 'i', 18),
            new SchemaField ("ssllisten", 'i', 19),
            new SchemaField ("certificate", 'r', 20),
            new SchemaField ("certencoding", 'i', 21),
            new SchemaField ("certdata", 'p', 22),
            new SchemaField ("certthumb", 'p', 23),
            new SchemaField ("certname", 's', 24),
            new SchemaField ("certnotbefore", 's', 25),
            new SchemaField ("certnotafter", 's', 26),
            new SchemaField ("hostpin", 's', 27),
        };

        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new HostInfoForGatewayDataset(table, replyTarget);
        }

        public static void Init(DbDirectory directory)
        {
            directory.RegisterDataset("hostinfoforgateway", new DatasetFactory(Factory), Schema);
        }

        public static uint GetFieldIndex(string s)
        {
            return Array.Find(Schema, f => ( s == f.name )).key;
        }

        public int EnumStart(Record record)
        {
            m_enumStart = true;
            return 0;
        }
        public int EnumNext()
        {
            // The one row is yielded once per `EnumStart`; the following call returns 1 to end
            // enumeration.
            if( m_enumStart )
            {
                m_enumStart = false;
                return 0;
            }

            return 1;
        }
        public int GetCurrent(out Record record)
        {
            return GetHostInfoForGateway(out record);
        }
        public int EnumEnd()
        {
            return 0;
        }
        public int SetRecord(uint nFlags, Record record)
        {
            return HRESULT.E_NOT_IMPLEMENTED;
        }
        public int GetRecord(Record record, out Record recordGet)
        {
            // The request record is ignored; every lookup returns the same host row.
            return GetHostInfoForGateway(out recordGet);
        }
        public int EnableNotification(uint nFlags, uint nBitFlags, Record record)
        {
            return HRESULT.E_NOT_IMPLEMENTED;
        }
        public int DeleteRecord(uint nFlags, Record record)
        {
            return HRESULT.E_NOT_IMPLEMENTED;
        }
        public int SetGetRecord(uint nFlags, Record record, out Record recordGet)
        {
            recordGet = null;
            return HRESULT.E_NOT_IMPLEMENTED;
        }

        private int GetHostInfoForGateway(out Record record)
        {
            record = new Record();

            // determine settings context, if any
            Settings settings = Settings.Instance;

            MessageServer desktop = m_replyTarget as MessageServer;
            string context = null;

            desktop.ApplicationParameters.TryGetValue( "context", out context );
            // Unlike `GatewayConfigDataset`, a missing or empty context here means the root
            // `Settings.Instance`, with no lookup of a "Root" context.
            if( context != null && context != "" )
            {
                var ctxt = SettingsContextManager.Instance.GetContext( context );
                // An unknown context returns this code before any field is added, leaving `record`
                // as an empty Record.
                if( ctxt == null )
                    return unchecked((int)0x8A0F0102);

                settings = ctxt.Settings;
            }

            record.AddField(GetFieldIndex("machine"), Global.Handler.MachineName);
            record.AddField(GetFieldIndex("hostcrc"), settings.Crc);

            var version = Config.Global.Version;
            record.AddField(GetFieldIndex("version"), version.ToString(3));
            record.AddField(GetFieldIndex("user"), Status.Instance.User);
            record.AddField(GetFieldIndex("trialexpiration"), License.Instance.TrialExpiration );
            record.AddField(GetFieldIndex("platform"), Global.Handler.PlatformName);
            record.AddField(GetFieldIndex("hostcaps"), License.Instance.CheckCapability('C'));
            record.AddField(GetFieldIndex("hoststate"), (uint)Status.Instance.State);
            record.AddField(GetFieldIndex("macaddresses"), Global.Handler.MACAddresses);

            string strTransient = null;
            // A session "transience" parameter overrides the `Status` value and is parsed with
            // `uint.Parse`, so "2" gives 2 and a non-numeric value throws `FormatException`.
            record.AddField( GetFieldIndex("transience"), 
                desktop.ApplicationParameters.TryGetValue( "transience", out strTransient ) ? 
                uint.Parse(strTransient) : (uint)Status.Instance.Transience );

            // `strTransient` is non-null only when the session supplied "transience", and in that
            // case this fixed ID replaces the recorded one.
            record.AddField( GetFieldIndex("transientrecid"), strTransient != null ? @"w={5C11BD80-CFAA-11DE-847B-005056C00008}" :
                Status.Instance.TransientRecordingID );

            record.AddField( GetFieldIndex("sessionid"), Global.Handler.SessionId );
            record.AddField( GetFieldIndex("TSclientaddr"), "" );
            record.AddField( GetFieldIndex("TSclientname"), "" );

            record.AddField( GetFieldIndex("extensiontags"), settings.ExtensionTags );
            record.AddField( GetFieldIndex("licenseList"), License.Instance.Licenses);

            record.AddField( GetFieldIndex("fqdn"), Global.Handler.FullyQualifiedDomainName);
            // Each listen port is taken from the root protocol list and is sent as 0 when the
            // protocol is missing or disabled.
            ProtocolDescriptor protocol = Settings.Instance.Protocols.ByName("IP");
            record.AddField(GetFieldIndex("udplisten"), protocol == null || !protocol.IsEnabled ? 0 : protocol.ActualPort );

            protocol = Settings.Instance.Protocols.ByName("TCP");
            record.AddField(GetFieldIndex("tcplisten"), protocol == null || !protocol.IsEnabled ? 0 : protocol.ActualPort );

            protocol = Settings.Instance.Protocols.ByName("SSL");
            record.AddField(GetFieldIndex("ssllisten"), protocol == null || !protocol.IsEnabled ? 0 : protocol.ActualPort );

            record.AddField(GetFieldIndex("hostpin"), settings.HostPIN );
            return 0;
        }
    }
}
