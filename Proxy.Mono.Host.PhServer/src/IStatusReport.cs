/*
 * Declares what a status-report component offers the host: startup and shutdown, updates keyed by
 * a numeric event code, configuration refresh, and handling of message-server connections that
 * open, close or fail.
 */
using System;
using Proxy.Mono.Transport.MsgServer;

namespace Proxy.Mono.Host.PhServer
{
  public interface IStatusReport
  {
    void StatusReportStartup();
    void StatusReportShutdown();
    void UpdateStatusReportAtInterrupt(uint dwEvent);
    void UpdateStatusReportInternal(uint dwEvent);
    void UpdateStatusReportConfiguration();
    /// <summary>
    /// The caller argument is one of the STATRPT_CTX values.
    /// </summary>
    void StatusReportProcessOpenAdminConnection(HostMessageServer pServer, bool bIsControlConnection, int hrCtrlConnReason, bool bFirstCall, STATRPT_CTX caller);
    bool StatusReportProcessClosedAdminConnection(HostMessageServer pServer, bool bNeedToReconnectToGateway, int dwReportAgainTime);
    void StatusReportReEvaluateSecurityModel(MessageServer pServer);
    int ProcessNewMessageServerConnection(HostMessageServer server);
    void ProcessMessageServerConnectionError(string id, Exception e);
  }
}
