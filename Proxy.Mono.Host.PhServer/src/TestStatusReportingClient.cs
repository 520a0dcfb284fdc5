using System;
using System.Threading;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Host.PhServer
{
    /// <summary>
    /// Tests, for a gateway (HostRpcServer TestGatewayConnection), whether this host reaches it with
    /// the protocol and port that status reporting would use: it opens a transport connection to
    /// the station and closes it again.
    /// </summary>
    public class TestStatusReportingClient
    {
        private const int Timeout = 30000;

        private readonly string protocol;
        private readonly int port;
        private readonly string gatewayGuid;
        private readonly ProxyCertError certError;
        private readonly MessageServer server;

        /// <param name="gatewayGuid">the gateway's id (for the log)</param>
        /// <param name="certError">a certificate error to accept, or null</param>
        /// <param name="server">the connection the request came on; its station is the one tested by default</param>
        public TestStatusReportingClient(string protocol, int port, string gatewayGuid, ProxyCertError certError, MessageServer server)
        {
            this.protocol = protocol;
            this.port = port;
            this.gatewayGuid = gatewayGuid;
            this.certError = certError;
            this.server = server;
        }

        /// <summary>
        /// 0 when a connection to the station (null: the requesting connection's) opens, else its
        /// error (ConnectionTimeOut after 30 seconds).
        /// </summary>
        public int TestGatewayConnection(string station)
        {
            station = station ?? server.CurrentConnection.Station;
            Debug.Log.WriteInfo("TestStatusReportingClient: testing {0} via {1}:{2} for gateway {3}", station, protocol, port, gatewayGuid);
            ITransport transport = null;
            try
            {
                TransportProtocols transportProtocol = ProtocolUtilities.ParseProtocolString(protocol);
                transport = TransportManager.Instance.CreateTransport(transportProtocol);
                using (CancellationTokenSource cancel = new CancellationTokenSource(Timeout))
                {
                    if (!transport.OpenAsync(transportProtocol, station, port, certError, null, cancel.Token).Wait(Timeout))
                        return (int)ReturnValue.ConnectionTimeOut;
                }
                return (int)ReturnValue.Success;
            }
            catch (Exception e)
            {
                Exception inner = e is AggregateException ? e.GetBaseException() : e;
                Debug.Log.WriteInfo("TestStatusReportingClient: {0} failed: {1}", station, inner.Message);
                return inner.HResult;
            }
            finally
            {
                if (transport != null)
                    transport.Close(true);
            }
        }
    }
}
