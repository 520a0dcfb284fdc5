/*
 * Serves the "protocol" dataset, one record per ProtocolDescriptor in Settings.Instance.Protocols,
 * keyed by protocol name. An enumeration works on a snapshot that EnumStart takes under the list
 * lock and EnumEnd releases, so descriptors inserted meanwhile do not shift the cursor. GetRecord
 * instead searches the live list for the requested key. GetProtocol builds each record from the
 * descriptor's properties plus the host-wide CRC, and writes are refused with E_NOTIMPL.
 */
using System;
using System.Linq;
using Proxy.Mono.Common;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Common.Host;

namespace Proxy.Mono.Host.PhSettings
{
    public class ProtocolDataset : IMsgSrvDataset
    {
        public static SchemaField[] Schema = new SchemaField[]
        {
            new SchemaField("key",              's',  0),
            new SchemaField("usersettings",     's',  1),
            new SchemaField("primaryaddress",   's',  2),
            new SchemaField("fulladdress",      's',  3),
            new SchemaField("isenabled",        'i',  4),
            new SchemaField("port",             'i',  5),
            new SchemaField("actualport",       'i',  6),
            new SchemaField("serveraccessmode", 'i',  7),
            new SchemaField("serverrestrictions", 's', 8),
            new SchemaField("hostcrc",          'i',  9),
            new SchemaField("status",           'i', 10),
        };

        private string m_table;

        /// <summary>
        /// Index into m_protocols; EnumStart sets it to -1, before the first entry.
        /// </summary>
        private int m_current;

        /// <summary>
        /// Snapshot array, which is null before EnumStart and again after EnumEnd.
        /// </summary>
        private ProtocolDescriptor[] m_protocols;

        IMsgSrvReplyTarget m_replyTarget;

        public ProtocolDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            m_table = table;
            m_replyTarget = replyTarget;
        }

        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return (IMsgSrvDataset)new ProtocolDataset(table, replyTarget);
        }

        public static void Init(DbDirectory directory)
        {
            directory.RegisterDataset("protocol", (DatasetFactory)Factory, Schema);
        }

        public static uint GetFieldIndex(string s)
        {
            return Array.Find(Schema, f => s == f.name).key;
        }

        public int EnumStart(Record record)
        {
            m_current = -1;
            // CopyToArray copies under m_crit, so the snapshot is a consistent view even while
            // other threads insert descriptors.
            m_protocols = Settings.Instance.Protocols.CopyToArray();                                
            return (int)PrxErrorCode.OK;
        }

        public int EnumNext()
        {
            ++m_current;
            // Example: with two protocols, EnumNext returns OK when the cursor reaches 0 and 1,
            // and returns 1 when it reaches 2.
            return (m_current >= m_protocols.Length ? 1 : (int)PrxErrorCode.OK);
        }

        public int GetCurrent(out Record record)
        {
            // Call only after EnumNext has returned OK, because the cursor indexes the snapshot
            // directly.
            return GetProtocol(m_protocols[m_current], out record);
        }

        public int EnumEnd()
        {
            m_protocols = null;
            return (int)PrxErrorCode.OK;
        }

        public int SetRecord(uint nFlags, Record record)
        {
            return (int)PrxErrorCode.E_NOTIMPL;
        }

        public int SetGetRecord(uint nFlags, Record record, out Record recordGet)
        {
            recordGet = null;
            return (int)PrxErrorCode.E_NOTIMPL;
        }

        public int DeleteRecord(uint nFlags, Record record)
        {
            return (int)PrxErrorCode.E_NOTIMPL;
        }

        public int GetRecord(Record record, out Record recordGet)
        {
            recordGet = null;
            string key;

            record.GetField(GetFieldIndex("key"), out key);

            // Names are compared with ==, an exact ordinal match. An unmatched key gives
            // E_NOT_FOUND, with recordGet left null.
            var protocol = Settings.Instance.Protocols
                .FirstOrDefault(prot => prot.Name == key);

            if (protocol != null)
            {
                return GetProtocol(protocol, out recordGet);
            }
            else
                return (int)PrxErrorCode.E_NOT_FOUND;
        }

        public int EnableNotification(uint nFlags, uint nBitFlags, Record record)
        {
            return (int)PrxErrorCode.E_NOTIMPL;
        }

        private int GetProtocol(ProtocolDescriptor protocol, out Record record)
        {
            record = new Record();
            record.AddField(GetFieldIndex("key"), protocol.Name);
            record.AddField(GetFieldIndex("usersettings"), protocol.UserSettings);
            record.AddField(GetFieldIndex("primaryaddress"), protocol.PrimaryAddress);
            record.AddField(GetFieldIndex("fulladdress"), protocol.FullAddress);
            record.AddField(GetFieldIndex("isenabled"), protocol.IsEnabled);
            record.AddField(GetFieldIndex("port"), protocol.Port);
            // Reading ActualPort queries the server manager each time, so this field shows the
            // live listener port rather than the configured one.
            record.AddField(GetFieldIndex("actualport"), protocol.ActualPort);
            record.AddField(GetFieldIndex("status"), protocol.Status);
            record.AddField(GetFieldIndex("serveraccessmode"), protocol.AccessMode);
            record.AddField(GetFieldIndex("serverrestrictions"), protocol.ServerRestrictions);
            // The same Settings.Instance.Crc goes into every protocol record.
            record.AddField(GetFieldIndex("hostcrc"), Settings.Instance.Crc);
            return (int)PrxErrorCode.OK;
        }
    }
}
