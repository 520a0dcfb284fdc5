/*
 * One gateway the host reports its status to and takes connections through: the gateway's
 * station, protocol and port, the shared secret, and the outcome of the last report. A change of a
 * value raises SettingsChanged with that value's GatewayConfigSettingsID; the *Internal setters
 * are the server's own changes and raise the non-user-editable ...EX ids.
 *
 * JSON (System.Json, through JsonObjectHelper): key, name, stationspecifier, address, protocol
 * ("TCP"), port, controlmode, gatewayguid, authenticatedidentity, sharedsecret, lastupdate,
 * lastconnect, laststatus, securitymodel, ordinal, certerror, statusreportingprotocol. The
 * internal form adds isconnectionactive, iscontrolconnection and isduplicate; its shared secret
 * travels only between server-side settings (Server true).
 */
using System;
using System.Collections.Generic;
using System.Json;

using Proxy.Mono.Common.Host;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Host.PhSettings
{
    public class GatewayConfig : IGatewayConfig
    {
        public delegate void OnChanged(int ID);
        public event OnChanged SettingsChanged;

        /// <summary>
        /// FILETIME 0, the earliest time the gatewayconfig dataset's FILETIME fields hold: never.
        /// </summary>
        private static readonly DateTime Never = DateTime.FromFileTimeUtc(0);

        private string m_Name, m_StationSpecifier, m_Address, m_Protocol, m_GatewayGUID, m_AuthenticatedIdentity, m_SharedSecret;
        private int m_Port, m_LastStatus, m_SecurityModel, m_Ordinal, m_StatusReportingProtocol;
        private int m_ControlMode = (int)GatewayControlMode.controlmodeAuto;
        private DateTime m_LastUpdate = Never, m_LastConnect = Never;
        private bool m_IsConnectionActive, m_IsDuplicate, m_IsControlConnection;
        private ProxyCertError m_CertError;

        /// <summary>
        /// A new gateway config has a key of its own and belongs to no settings context yet.
        /// </summary>
        public GatewayConfig()
        {
            Key = Guid.NewGuid().ToString();
            SettingsContext = "";
        }

        /// <summary>
        /// A copy of every value, the key included, without the original's listeners.
        /// </summary>
        public GatewayConfig(GatewayConfig other) : this()
        {
            SetGatewayConfigInfoInternal(this, other.SerializeInternal(true), true);
            SettingsContext = other.SettingsContext;
        }

        public string Key { get; set; }
        public string SettingsContext { get; set; }

        public string Name { get { return m_Name; } set { Set(ref m_Name, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYDISPLAYNAME); } }
        public string StationSpecifier { get { return m_StationSpecifier; } set { Set(ref m_StationSpecifier, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYSTATIONSPECIFIER); } }
        public string Address { get { return m_Address; } set { Set(ref m_Address, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYNETWORKADDRESS); } }
        public string Protocol { get { return m_Protocol; } set { Set(ref m_Protocol, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYPROTOCOL); } }
        public int Port { get { return m_Port; } set { Set(ref m_Port, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYPROTOCOL); } }
        public int ControlMode { get { return m_ControlMode; } set { Set(ref m_ControlMode, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYCONTROLMODE); } }
        public int Ordinal { get { return m_Ordinal; } set { Set(ref m_Ordinal, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYORDINAL); } }
        public ProxyCertError CertError { get { return m_CertError; } set { Set(ref m_CertError, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYCERTERROR); } }
        public string GatewayGUID { get { return m_GatewayGUID; } set { Set(ref m_GatewayGUID, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYGUID); } }
        public string AuthenticatedIdentity { get { return m_AuthenticatedIdentity; } set { Set(ref m_AuthenticatedIdentity, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYAUTHENTICATEDIDENTITY); } }
        public string SharedSecret { get { return m_SharedSecret; } set { Set(ref m_SharedSecret, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYSHAREDSECRET); } }
        public DateTime LastUpdate { get { return m_LastUpdate; } set { Set(ref m_LastUpdate, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYLASTUPDATE); } }
        public DateTime LastConnect { get { return m_LastConnect; } set { Set(ref m_LastConnect, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYLASTCONNECT); } }
        public int LastStatus { get { return m_LastStatus; } set { Set(ref m_LastStatus, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYLASTSTATUS); } }
        public int SecurityModel { get { return m_SecurityModel; } set { Set(ref m_SecurityModel, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYSECURITYMODEL); } }
        public bool IsConnectionActive { get { return m_IsConnectionActive; } set { Set(ref m_IsConnectionActive, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYISCONNECTIONACTIVE); } }
        public bool IsDuplicate { get { return m_IsDuplicate; } set { Set(ref m_IsDuplicate, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYISDUPLICATE); } }
        public bool IsControlConnection { get { return m_IsControlConnection; } set { Set(ref m_IsControlConnection, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYISCONTROLCONNECTION); } }
        public int StatusReportingProtocol { get { return m_StatusReportingProtocol; } set { Set(ref m_StatusReportingProtocol, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYSTATUSREPORTINGPROTOCOL); } }

        public ProxyCertError CertErrorInternal { get { return m_CertError; } set { Set(ref m_CertError, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYCERTERROREX); } }
        public int ControlModeInternal { get { return m_ControlMode; } set { Set(ref m_ControlMode, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYCONTROLMODEEX); } }
        public int SecurityModelInternal { get { return m_SecurityModel; } set { Set(ref m_SecurityModel, value, GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYSECURITYMODELEX); } }

        /// <summary>
        /// Protocol and port in one string, e.g. "TCP:2303" (or "TCP" with no port); two configs
        /// with the same station and this string are duplicates.
        /// </summary>
        public string ProtocolForSerialization
        {
            get
            {
                return new ProtocolAndPort(Protocol, Port).ToString();
            }
        }

        private void Set<T>(ref T field, T value, GatewayConfigSettingsID ID)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            NotifySettingsChanged(ID);
        }

        public void NotifySettingsChanged(GatewayConfigSettingsID ID)
        {
            if (SettingsChanged != null)
            {
                SettingsChanged((int)ID);
            }
        }

        // Save ===========================================================
        public JsonObject Serialize()
        {
            var jo = new JsonObject();
            Write(jo, true);
            return jo;
        }

        public JsonObject SerializeInternal(bool Server)
        {
            var jo = new JsonObject();
            Write(jo, Server);
            jo.SetJsonBool("isconnectionactive", IsConnectionActive);
            jo.SetJsonBool("iscontrolconnection", IsControlConnection);
            jo.SetJsonBool("isduplicate", IsDuplicate);
            return jo;
        }

        private void Write(JsonObject jo, bool withSecret)
        {
            jo.SetJsonString("key", Key);
            jo.SetJsonString("name", Name);
            jo.SetJsonString("stationspecifier", StationSpecifier);
            jo.SetJsonString("address", Address);
            jo.SetJsonString("protocol", Protocol);
            jo.SetJsonInt("port", Port);
            jo.SetJsonInt("controlmode", ControlMode);
            jo.SetJsonString("gatewayguid", GatewayGUID);
            jo.SetJsonString("authenticatedidentity", AuthenticatedIdentity);
            if (withSecret)
                jo.SetJsonString("sharedsecret", SharedSecret);
            jo.SetJsonDateTime("lastupdate", LastUpdate);
            jo.SetJsonDateTime("lastconnect", LastConnect);
            jo.SetJsonInt("laststatus", LastStatus);
            jo.SetJsonInt("securitymodel", SecurityModel);
            jo.SetJsonInt("ordinal", Ordinal);
            if (CertError != null)
                jo.Add("certerror", PrxCertErrorJson.SerializeProxyCertError(CertError));
            jo.SetJsonInt("statusreportingprotocol", StatusReportingProtocol);
        }

        // Load ===========================================================
        public static void Deserialize(GatewayConfig cfg, JsonObject jo)
        {
            SetGatewayConfigInfoInternal(cfg, jo, true);
        }

        public static GatewayConfig DeserializeInternal(JsonObject jo, bool Server)
        {
            var cfg = new GatewayConfig();
            SetGatewayConfigInfoInternal(cfg, jo, Server);
            return cfg;
        }

        /// <summary>
        /// Sets the values the JSON object holds; a value it lacks stays as it is.
        /// </summary>
        public static void SetGatewayConfigInfoInternal(GatewayConfig cfg, JsonObject jo, bool Server)
        {
            cfg.Key = jo.GetJsonString("key", cfg.Key);
            cfg.Name = jo.GetJsonString("name", cfg.Name);
            cfg.StationSpecifier = jo.GetJsonString("stationspecifier", cfg.StationSpecifier);
            cfg.Address = jo.GetJsonString("address", cfg.Address);
            cfg.Protocol = jo.GetJsonString("protocol", cfg.Protocol);
            cfg.Port = jo.GetJsonInt("port", cfg.Port);
            cfg.ControlMode = jo.GetJsonInt("controlmode", cfg.ControlMode);
            cfg.GatewayGUID = jo.GetJsonString("gatewayguid", cfg.GatewayGUID);
            cfg.AuthenticatedIdentity = jo.GetJsonString("authenticatedidentity", cfg.AuthenticatedIdentity);
            if (Server)
                cfg.SharedSecret = jo.GetJsonString("sharedsecret", cfg.SharedSecret);
            cfg.LastUpdate = jo.GetJsonDateTime("lastupdate", cfg.LastUpdate);
            cfg.LastConnect = jo.GetJsonDateTime("lastconnect", cfg.LastConnect);
            cfg.LastStatus = jo.GetJsonInt("laststatus", cfg.LastStatus);
            cfg.SecurityModel = jo.GetJsonInt("securitymodel", cfg.SecurityModel);
            cfg.Ordinal = jo.GetJsonInt("ordinal", cfg.Ordinal);
            if (jo.ContainsKey("certerror"))
                cfg.CertError = PrxCertErrorJson.DeserializeProxyCertError((JsonObject)jo["certerror"]);
            cfg.StatusReportingProtocol = jo.GetJsonInt("statusreportingprotocol", cfg.StatusReportingProtocol);
            cfg.IsConnectionActive = jo.GetJsonBool("isconnectionactive", cfg.IsConnectionActive);
            cfg.IsControlConnection = jo.GetJsonBool("iscontrolconnection", cfg.IsControlConnection);
            cfg.IsDuplicate = jo.GetJsonBool("isduplicate", cfg.IsDuplicate);
        }
    }
}
