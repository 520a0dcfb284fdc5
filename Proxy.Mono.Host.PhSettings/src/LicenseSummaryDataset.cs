/*
 * Publishes the licence state as a single-record "licensesummary" dataset, and fills each field
 * from License.Instance at the moment a record is asked for. Enumeration is a one-shot flag:
 * EnumStart arms it, the first EnumNext consumes it and succeeds, and every later EnumNext returns
 * 1, so a client sees exactly one row. GetRecord and GetCurrent build the same record, and all
 * changes are refused with E_NOTIMPL.
 */
using System;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.MsgServer;

namespace Proxy.Mono.Host.PhSettings
{
    public class LicenseSummaryDataset : IMsgSrvDataset
    {
        /// <summary>
        /// Keys run from 0 to 13 in declaration order, and GetFieldIndex returns them by name.
        /// </summary>
        public static SchemaField[] Schema = new SchemaField[]
        {
            new SchemaField("username",         's', 0),
            new SchemaField("company",          's', 1),
            new SchemaField("islicensevalid",   'i', 2),
            new SchemaField("istriallicense",   'i', 3),
            new SchemaField("trialexpiration",  'i', 4),
            new SchemaField("isfipsmode",       'i', 5),
            new SchemaField("softwareexpiration", 'i', 6),
            new SchemaField("trialinfooverride", 's', 7),
            new SchemaField("capabilityA", 'i', 8),
            new SchemaField("capabilityB", 'i', 9),
            new SchemaField("capabilityC", 'i', 10),
            new SchemaField("capabilityE", 'i', 11),
            new SchemaField("capabilityH", 'i', 12),
            new SchemaField("capabilityT", 'i', 13),
        };

        private string m_table;        

        IMsgSrvReplyTarget m_replyTarget;

        /// <summary>
        /// Set by EnumStart and cleared by the first EnumNext after it. It stays false until the
        /// next EnumStart.
        /// </summary>
        bool m_enumStart;

        public LicenseSummaryDataset(string table, IMsgSrvReplyTarget replyTarget)
        {            
            m_table = table;            
            m_replyTarget = replyTarget;
            m_enumStart = false;
        }

        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new LicenseSummaryDataset(table, replyTarget);
        }

        public static void Init(DbDirectory directory)
        {
            directory.RegisterDataset("licensesummary", (DatasetFactory)Factory, Schema);
        }


        public static uint GetFieldIndex(string s)
        {
            return Array.Find(Schema, f => s == f.name).key;
        }

        public int EnumStart(Record record)
        {
            m_enumStart = true;
            return (int)PrxErrorCode.OK;
        }

        public int EnumNext()
        {
            // Example: after EnumStart, the first EnumNext gives OK, GetCurrent gives the summary,
            // and a second EnumNext gives 1. An EnumNext with no EnumStart before it gives 1 at
            // once.
            if (m_enumStart)
            {
                m_enumStart = false;
                return (int)PrxErrorCode.OK;
            }
            else
                return 1;
        }

        public int GetCurrent(out Record record)
        {
            return GetLicenseSummary(out record);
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
            // The request record is ignored, so any lookup returns the one summary.
            return GetLicenseSummary(out recordGet);            
        }

        public int EnableNotification(uint nFlags, uint nBitFlags, Record record)
        {
            return (int)PrxErrorCode.E_NOTIMPL;
        }

        /// <summary>
        /// Every value is read live from License.Instance, so two calls can return different
        /// records if the licence state changes between them.
        /// </summary>
        private int GetLicenseSummary(out Record record)
        {
            record = new Record();

            // Username and company are always sent as empty strings, and trialinfooverride,
            // although it is in the schema, is never added.
            record.AddField(GetFieldIndex("username"), "");
            record.AddField(GetFieldIndex("company"), "");
            record.AddField(GetFieldIndex("islicensevalid"), License.Instance.IsLicenseValid);
            record.AddField(GetFieldIndex("istriallicense"), License.Instance.IsDemoLicense);
            record.AddField(GetFieldIndex("trialexpiration"), License.Instance.TrialExpiration);
            // Masks capability C with the FIPS bit, so the field holds that bit's value when the
            // bit is set and 0 otherwise, not a 1/0 flag. The capabilityC field below sends the
            // full value without the mask.
            record.AddField(GetFieldIndex("isfipsmode"), (License.Instance.CheckCapability('C') & (ushort)PrxCpbC.CPB_C_FIPS));
            record.AddField(GetFieldIndex("softwareexpiration"), License.Instance.SoftwareExpirationDate);
            record.AddField(GetFieldIndex("capabilityA"), License.Instance.CheckCapability('A'));
            record.AddField(GetFieldIndex("capabilityB"), License.Instance.CheckCapability('B'));
            record.AddField(GetFieldIndex("capabilityC"), License.Instance.CheckCapability('C'));
            record.AddField(GetFieldIndex("capabilityE"), License.Instance.CheckCapability('E'));
            record.AddField(GetFieldIndex("capabilityH"), License.Instance.CheckCapability('H'));
            record.AddField(GetFieldIndex("capabilityT"), License.Instance.CheckCapability('T'));
            return (int)PrxErrorCode.OK;
        }
    }
}
