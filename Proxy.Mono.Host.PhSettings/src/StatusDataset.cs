/*
 * Serves the host's current status to the message server as a "hoststatus" dataset that holds a
 * single record. Init registers Factory and the fixed Schema under that name, and the server then
 * creates one StatusDataset per request with the table name and reply target. An enumeration
 * yields one record: EnumStart arms a flag, the first EnumNext consumes it, and GetCurrent, like
 * GetRecord, builds a fresh record through GetStatus. GetStatus reads process-wide singletons for
 * status, license, platform and version data. It takes the workstation ID, CRC and evaluated
 * station name from the settings chosen by the request's "context" parameter.
 */
using System;

using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.PrxCom;


namespace Proxy.Mono.Host.PhSettings {

	/// <summary>
	/// Numbering starts at 1, while the Schema keys below start at 0 and include version and
	/// platform fields that have no entry here; GetStatus keys every field by Schema, not by these
	/// values.
	/// </summary>
	public enum StatusID : int {
		DID_CMN_IHT_RUNSTATE = 1,
		DID_CMN_IHT_CONNECTNAME = 2,
		DID_CMN_IHT_CONNECTPROTOCOL = 3,
		DID_CMN_IHT_CONNECTADDRESS = 4,
		DID_CMN_IHT_TRAYICONSTATE = 5,
		DID_CMN_IHT2_WORKSTATIONID = 6,
		DID_CMN_IHT2_MACHINE = 7,
		DID_CMN_IHT2_HOSTCRC = 8,
		DID_CMN_IHT2_VERSION = 9,
		DID_CMN_IHT2_USER = 10,
		DID_CMN_IHT2_TRIALEXPIRATION = 11,
		DID_CMN_IHT2_PLATFORM = 12,
		DID_CMN_IHT2_HOSTCAPS = 13,
		DID_CMN_IHT3_MACADDRESSES = 14,
		DID_CMN_IHT4_HOSTVERSION = 15,
		DID_CMN_IHT5_TRANSIENCE = 16,
		DID_CMN_IHT5_TRANSIENTHOSTRECORDINGID = 17,
		DID_CMN_IHT5_SESSIONID = 18,
		DID_CMN_IHT6_TSCLIENTADDR = 19,
		DID_CMN_IHT6_TSCLIENTNAME = 20,
		DID_CMN_IHT7_DISPLAYNAME = 21,
		DID_CMN_IHT7_AUTHENTICATED = 22,
		DID_CMN_IHT7_AUTHPACKAGENAME = 23,
		DID_CMN_IHT8_ISGATEWAYBASED = 24,
		DID_CMN_IHT8_CLIENTWORKSTATIONID = 25,
		DID_CMN_IHT8_CLIENTPROCESSID = 26,
		DID_CMN_IHT8_APPLICATIONID = 27,
		DID_CMN_IHT9_STATUSREPORTINGSTATE = 28,
	}

	/// <summary>
	/// Each instance serves one request, while Schema and registration are static and shared.
	/// Schema keys run from 0 to 32 without gaps. Every name GetStatus asks for must match a Schema
	/// name exactly, including case such as "TSclientaddr".
	/// </summary>
	public class StatusDataset : IMsgSrvDataset {
		// Fixed schema of the host status.
		public static SchemaField[] Schema = {
			new SchemaField ("hoststate",						'i', 0),
			new SchemaField ("connectname",						's', 1),
			new SchemaField ("connectprot",						's', 2),
			new SchemaField ("connectaddr",						's', 3),
			new SchemaField ("iconstate",						'i', 4),
			new SchemaField ("workstationid",					's', 5),
			new SchemaField ("machine",							's', 6),
			new SchemaField ("hostcrc",							'i', 7),
			new SchemaField ("version",							's', 8),
			new SchemaField ("user",							's', 9),
			new SchemaField ("trialexpiration",					'i', 10),
			new SchemaField ("platform",						's', 11),
			new SchemaField ("hostcaps",						'i', 12),
			new SchemaField ("macaddresses",					's', 13),
			new SchemaField ("major",							'i', 14),
			new SchemaField ("minor",							'i', 15),
			new SchemaField ("revision",						'i', 16),
			new SchemaField ("buildno",							'i', 17),
			new SchemaField ("transience",						'i', 18),
			new SchemaField ("transientrecid",					's', 19),
			new SchemaField ("sessionid",						'i', 20),
			new SchemaField ("TSclientaddr",					's', 21),
			new SchemaField ("TSclientname",					's', 22),
			new SchemaField ("displayName",						's', 23),
			new SchemaField ("authenticated",					's', 24),
			new SchemaField ("authPackageName",					's', 25),
			new SchemaField ("isgatewaybased",					'i', 26),
			new SchemaField ("clientwksid",						's', 27),
			new SchemaField ("clientpsid",						's', 28),
			new SchemaField ("appid",							's', 29),
			new SchemaField ("statrptstate",					'i', 30),
			new SchemaField ("platformid",						'i', 31),
			new SchemaField ("stationnameevaluated",			's', 32),
		};

		// IMsgSrvDataset members.
		private string m_table;
		/// <summary>
		/// Set by EnumStart and cleared by the first EnumNext, so an enumeration reports one record
		/// and a second EnumNext returns E_NO_MORE_RECORDS.
		/// </summary>
		private bool m_enumStart;
		/// <summary>
		/// Must be a MessageServer when GetStatus runs, because GetStatus casts it to read the
		/// request's application parameters.
		/// </summary>
		IMsgSrvReplyTarget m_replyTarget;

		/// <summary>
		/// Starts with no enumeration armed, so an EnumNext before EnumStart reports no records.
		/// </summary>
		public StatusDataset(string table, IMsgSrvReplyTarget replyTarget) {
			m_table = table;
			m_replyTarget = replyTarget;
			m_enumStart = false;
		}

		// Static member methods.

		public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget) {
			return new StatusDataset(table, replyTarget);
		}

		/// <summary>
		/// Links the "hoststatus" table name in the directory to Factory and the shared Schema.
		/// </summary>
		public static void Init(DbDirectory directory) {
			directory.RegisterDataset("hoststatus", Factory, StatusDataset.Schema);
		}

		/// <summary>
		/// Callers must pass a name present in Schema, matched exactly and case-sensitively.
		/// </summary>
		public static uint GetFieldIndex(string s) {
			return Array.Find(Schema,  f => s == f.name).key;
		}

		/// <summary>
		/// The filter record is ignored because there is only one status record.
		/// </summary>
		public int EnumStart(Record record) {
			m_enumStart = true;
			return HRESULT.S_OK;
		}

		public int EnumNext() {
			if (m_enumStart) {
				m_enumStart = false;
				return HRESULT.S_OK;
			}
			
			return HRESULT.E_NO_MORE_RECORDS;
		}

		/// <summary>
		/// Builds a fresh snapshot on every call, so values can differ between two GetCurrent
		/// calls.
		/// </summary>
		public int GetCurrent(out Record record) {
			return GetStatus(out record);
		}

		public int EnumEnd() {
			return HRESULT.S_OK;
		}

		public int SetRecord(uint nFlags, Record record) {
			return HRESULT.E_NOT_IMPLEMENTED;
		}

		public int SetGetRecord(uint nFlags, Record record, out Record recordGet) {
			recordGet = null;
			return HRESULT.E_NOT_IMPLEMENTED;
		}

		public int DeleteRecord(uint nFlags, Record record) {
			return HRESULT.E_NOT_IMPLEMENTED;
		}

		/// <summary>
		/// Ignores the lookup record and returns the same single status record that enumeration
		/// gives.
		/// </summary>
		public int GetRecord(Record record, out Record recordGet) {
			return GetStatus(out recordGet);
		}

		public int EnableNotification(uint nFlags, uint nBitFlags, Record record) {
			return HRESULT.E_NOT_IMPLEMENTED;
		}

		/// <summary>
		/// Returns E_NOT_FOUND with an empty record when the request names an unknown settings
		/// context. Otherwise it fills every Schema field and returns S_OK.
		/// </summary>
		private int GetStatus(out Record record) {
			record = new Record();

			// Global settings are the default; a non-empty "context" parameter switches to that
			// context's settings.
			Settings settings = Settings.Instance;

			MessageServer msgServer = m_replyTarget as MessageServer;

			string processID = null;
			msgServer.ApplicationParameters.TryGetValue ("context", out processID);
			if (processID != null && processID != "") {
				SettingsContext context = SettingsContextManager.Instance.GetContext(processID);
				if (context == null) {
					return HRESULT.E_NOT_FOUND;
				}
				settings = context.Settings;
			}

			// Only workstationid, hostcrc and stationnameevaluated depend on the chosen settings;
			// the other fields come from process-wide sources whatever the context.
			record.AddField(GetFieldIndex("hoststate"), (uint)Status.Instance.State);
			record.AddField(GetFieldIndex("connectname"), Status.Instance.ConnectName);
			record.AddField(GetFieldIndex("connectprot"), Status.Instance.ConnectProtocol);
			record.AddField(GetFieldIndex("connectaddr"), Status.Instance.ConnectAddress);
			record.AddField(GetFieldIndex("iconstate"), (uint)Status.Instance.IconState);
			record.AddField(GetFieldIndex("workstationid"), settings.WorkstationID);
			record.AddField(GetFieldIndex("machine"), Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler.MachineName);
			record.AddField(GetFieldIndex("hostcrc"), settings.Crc);
			record.AddField(GetFieldIndex("user"), Status.Instance.User);
			record.AddField(GetFieldIndex("trialexpiration"), License.Instance.TrialExpiration);
			record.AddField(GetFieldIndex("platform"), Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler.PlatformName);
			record.AddField(GetFieldIndex("hostcaps"), License.Instance.CheckCapability('C'));
			record.AddField(GetFieldIndex("macaddresses"), Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler.MACAddresses);
			// ToString(3) gives Major.Minor.Build. For version 4.2.7.1234 this sends "4.2.7", then
			// major 4, minor 2, revision 7 and buildno 1234, because "revision" is filled from
			// Build and "buildno" from Revision.
			record.AddField(GetFieldIndex("version"), Proxy.Mono.Utility.PrxConfig.Global.Version.ToString(3));
			record.AddField(GetFieldIndex("major"), Proxy.Mono.Utility.PrxConfig.Global.Version.Major);
			record.AddField(GetFieldIndex("minor"), Proxy.Mono.Utility.PrxConfig.Global.Version.Minor);
			record.AddField(GetFieldIndex("revision"), Proxy.Mono.Utility.PrxConfig.Global.Version.Build);
			record.AddField(GetFieldIndex("buildno"), Proxy.Mono.Utility.PrxConfig.Global.Version.Revision);

			string val;
			// A "transience" application parameter overrides the status value and must parse as an
			// unsigned integer, or UInt32.Parse throws. The lookup also leaves val set for the
			// next field.
			record.AddField(GetFieldIndex("transience"), (msgServer.ApplicationParameters.TryGetValue("transience", out val)) ? UInt32.Parse(val) : (uint)Status.Instance.Transience);

			// As a fix for the display tools requiring strictly the non-transient 'w' string to open up the dialog window.
			record.AddField(GetFieldIndex("transientrecid"), (val != null) ? "w={5C11BD80-CFAA-11DE-847B-005056C00008}" : Status.Instance.TransientRecordingID);
			
			record.AddField(GetFieldIndex("sessionid"), Status.Instance.SessionID);

			// Keep this field blank for version fallback compatibility with WTS.
			record.AddField(GetFieldIndex("TSclientaddr"), "");
			record.AddField(GetFieldIndex("TSclientname"), "");

			record.AddField(GetFieldIndex("displayName"), Status.Instance.DisplayName);
			record.AddField(GetFieldIndex("authenticated"), Status.Instance.AuthenticatedName);
			record.AddField(GetFieldIndex("authPackageName"), Status.Instance.AuthPackageName);
			record.AddField(GetFieldIndex("isgatewaybased"), Status.Instance.IsGatewayBasedConnection);
			record.AddField(GetFieldIndex("clientwksid"), Status.Instance.ClientWorkstationID);
			record.AddField(GetFieldIndex("clientpsid"), Status.Instance.ClientProcessID);
			record.AddField(GetFieldIndex("appid"), Status.Instance.ApplicationID);
			record.AddField(GetFieldIndex("statrptstate"), (uint)Status.Instance.StatusReportingState);
			record.AddField(GetFieldIndex("platformid"), (uint)Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler.PlatformID);
			record.AddField(GetFieldIndex("stationnameevaluated"), settings.StationNameEvaluated);

			return HRESULT.S_OK;
		}
	}
}
