/*
 * Exposes a read-only "license" dataset of key strings to message-server clients, with one
 * instance built per table by Factory once Init has registered it with the directory. The key
 * array starts empty in the constructor and nothing in the class fills it, so an enumeration ends
 * on its first EnumNext. Every write, delete and notification request answers E_NOTIMPL.
 */
using System;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.MsgServer;

namespace Proxy.Mono.Host.PhSettings
{
    public class LicenseDataset : IMsgSrvDataset
    {
        public static SchemaField[] Schema = new SchemaField[]
        {
            new SchemaField("key", 's', 0),
            new SchemaField("description", 's', 1),
        };

        private string m_table;
        private string[] m_licenses;

        /// <summary>
        /// Cursor into m_licenses, where -1 means before the first entry; EnumStart resets it there
        /// so each enumeration begins again.
        /// </summary>
        private int m_current;

        IMsgSrvReplyTarget m_replyTarget;

        public LicenseDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            m_table = table;
            m_replyTarget = replyTarget;
            m_licenses = new string[] { };
            m_current = -1;
        }

        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new LicenseDataset(table, replyTarget);            
        }

        public static void Init(DbDirectory directory)
        {
            directory.RegisterDataset("license", (DatasetFactory)Factory, Schema);
        }


        /// <summary>
        /// Maps a field name to its key number in Schema, e.g. "description" gives 1.
        /// </summary>
        public static uint GetFieldIndex(string s)
        {
            return Array.Find(Schema, f => s == f.name).key;
        }

        public int EnumStart(Record record)
        {
            m_current = -1;
            return (int)PrxErrorCode.OK;
        }

        public int EnumNext()
        {
            ++m_current;
            // Returns 1 instead of OK once the cursor passes the last key; with an empty array the
            // first call moves to 0 and ends at once.
            return (m_current >= m_licenses.Length ? 1 : (int)PrxErrorCode.OK);
        }

        public int GetCurrent(out Record record)
        {
            return GetLicense(out record);
        }

        public int EnumEnd()
        {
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

            // The record comes from the enumeration cursor, not from the key read above; before
            // any EnumNext and after the last key the answer is E_NOT_FOUND.
            if (m_current != -1 && m_current < m_licenses.Length)
            {
                return GetLicense(out recordGet);
            }
            else
                return (int)PrxErrorCode.E_NOT_FOUND;
        }

        public int EnableNotification(uint nFlags, uint nBitFlags, Record record)
        {
            return (int)PrxErrorCode.E_NOTIMPL;
        }

        private int GetLicense(out Record record)
        {
            record = new Record();

            // Only the key field is filled, so description never appears in the record.
            record.AddField(GetFieldIndex("key"), m_licenses[m_current]);
            return (int)PrxErrorCode.OK;
        }
    }
}
