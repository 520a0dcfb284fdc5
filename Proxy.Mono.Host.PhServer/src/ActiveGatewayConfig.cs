using System;
using System.Collections.Generic;
using Proxy.Mono.Host.PhSettings;

namespace Proxy.Mono.Host.PhServer
{
    /// <summary>
    /// Where a gateway's record stands in status reporting (StatRpt's loop).
    /// </summary>
    public enum ActiveGatewayConfigState
    {
        not_resolved,   // the gateway is to be resolved (again) once due
        need_report,    // a report is due: by reverse connection, or a status call over the control connection
        idle,           // reported; waits for a change or the idle interval
        completed       // finished during shutdown reporting
    }

    /// <summary>
    /// What StatRpt's loop does next (its step 2).
    /// </summary>
    public enum ActionCode
    {
        wait,
        resolvespecifier,
        reverseconnect,
        rpctogws,
        dropcontrolconnection
    }

    /// <summary>
    /// StatRpt's record of one configured gateway: the config, a copy of the values the record was
    /// made from (TestGatewayConfigForEquivalence compares them with a config), and its reporting
    /// state.
    /// </summary>
    public class ActiveGatewayConfig
    {
        public GatewayConfig config;
        public string key;
        public string protocol;
        public int port;
        public string stationSpecifier;
        public int controlMode;
        public int securityModel;
        public int statusReportingProtocol;
        public string settingsContext = "";
        public Guid workstationID;        // the host's workstation id towards this gateway (its settings context's)
        public string hostPIN;

        public ActiveGatewayConfigState state;
        public uint lastReport;           // tick count the next report is measured from
        public uint consecutiveFailures;
        public Guid msgServerKey;         // id of the message server of this record's connection
        public bool isConnectionActive;
        public bool isCtrlConnection;

        /// <summary>
        /// Takes the config and copies its values; a record of a settings context reports with
        /// that context's workstation id and PIN, else with the host's.
        /// </summary>
        public void StoreConfig(GatewayConfig cfg)
        {
            config = cfg;
            key = cfg.Key;
            protocol = cfg.Protocol;
            port = cfg.Port;
            stationSpecifier = cfg.StationSpecifier;
            controlMode = cfg.ControlMode;
            securityModel = cfg.SecurityModel;
            statusReportingProtocol = cfg.StatusReportingProtocol;
            settingsContext = cfg.SettingsContext ?? "";
            SettingsContext ctx = settingsContext.Length > 0 ? SettingsContextManager.Instance.GetContext(settingsContext) : null;
            Guid.TryParse(ctx != null ? ctx.WorkstationID : Settings.Instance.WorkstationID, out workstationID);
            hostPIN = ctx != null ? ctx.HostPIN : Settings.Instance.HostPIN;
        }

        /// <summary>
        /// Whether the config stands for the same gateway connection this record was made from:
        /// same key, context, protocol, port and station.
        /// </summary>
        public bool TestGatewayConfigForEquivalence(GatewayConfig cfg)
        {
            return key == cfg.Key && settingsContext == (cfg.SettingsContext ?? "") && protocol == cfg.Protocol &&
                port == cfg.Port && stationSpecifier == cfg.StationSpecifier;
        }
    }

    /// <summary>
    /// StatRpt's records in settings order.
    /// </summary>
    public class ActiveGatewayConfigList : List<ActiveGatewayConfig>
    {
        public ActiveGatewayConfigList()
        {
        }

        public ActiveGatewayConfigList(IEnumerable<ActiveGatewayConfig> items) : base(items)
        {
        }
    }
}
