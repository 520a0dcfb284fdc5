using Proxy.Mono.Transport.MsgServer;
using System;
using System.Runtime.CompilerServices;
namespace Proxy.Mono.Host.PhServer
{
    /// <summary>
    /// The host's message server on a gateway connection ("rev-cHD"): it serves the gateway's
    /// calls (HostRpcServer, the settings datasets) and tells status reporting (StatRpt) how the
    /// connection stands.
    /// </summary>
    public sealed class HostMessageServer : MessageServer
    {
        public Guid ID {
            get { return base.ID; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set {
                base.ID = value;
            }
        }

        /// <summary>
        /// Runs before any request is read: status reporting learns of the connection first.
        /// </summary>
        protected override void OnConnect()
        {
            HostMessageServerManager.Instance.Add(this);
            Server.StatusReport.StatusReportProcessOpenAdminConnection(this, IsGatewayControlConnection, 0, true, STATRPT_CTX.STATRPT_CTX_INIT);
            Server.StatusReport.ProcessNewMessageServerConnection(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        sealed protected override void CloseData(int closeReason)
        {
            HostMessageServerManager.Instance.Remove(this);
            if (closeReason != 0)
            {
                Server.StatusReport.StatusReportProcessOpenAdminConnection(this, IsGatewayControlConnection, closeReason, false, STATRPT_CTX.STATRPT_CTX_CLOSEDATA);
            }
            Server.StatusReport.StatusReportProcessClosedAdminConnection(this, true, 0);
        }

        #region ------------------------public APIs---------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAppName(string appName)
        {
            ApplicationParameters["appname"] = appName;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkAsGWSControlConnection()
        {
            IsGatewayControlConnection = true;
            Server.StatusReport.StatusReportProcessOpenAdminConnection(this, true, 0, false, STATRPT_CTX.STATRPT_CTX_RPCCALL);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkHostStatusProcessComplete(bool status, int spid, int CID)
        {
            Server.StatusReport.StatusReportProcessOpenAdminConnection(this, IsGatewayControlConnection, status ? 0 : unchecked((int)0x80004005), false, STATRPT_CTX.STATRPT_CTX_MARKCOMPLETE);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReEvaluateSecurityModel()
        {
            Server.StatusReport.StatusReportReEvaluateSecurityModel(this);
        }
        #endregion
    }
}
