using Proxy.Mono.Transport.PrxNetClient;
using System.Net.Security;
using System.Net.Sockets;
using Proxy.Mono.Transport.Websockets;

namespace Proxy.Mono.Transport.TransportWebSockets
{
    /// <summary>
    /// network connection transport
    /// </summary>
    public class ConnectionTransport
    {

        /// <summary>
        /// network connection transport
        /// </summary>
        /// <param name="tcpClient">tcp client</param>
        /// <param name="networkStream">network stream</param>
        /// <param name="sslStream">ssl stream</param>
        /// <param name="trustedSSLCertificate">was a trusted certificate encountered?</param>
        public ConnectionTransport(TcpClient tcpClient, NetworkStream networkStream, SslStream sslStream, bool trustedSSLCertificate)
        {
            TcpClient = tcpClient;
            NetworkStream = networkStream;
            SslStream = sslStream;
            TrustedSSLCertificate = trustedSSLCertificate;
        }

        /// <summary>
        /// tcp client
        /// </summary>
        public TcpClient TcpClient { get; set; }

        /// <summary>
        /// network stream
        /// </summary>
        public NetworkStream NetworkStream { get; set; }

        /// <summary>
        /// ssl stream
        /// </summary>
        public SslStream SslStream { get; set; }

        /// <summary>
        /// was a trusted certificate encountered?
        /// </summary>
        public bool TrustedSSLCertificate { get; set; }
    }
}
