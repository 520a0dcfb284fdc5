using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.Websockets;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxPlatformInfo;

namespace Proxy.Mono.Transport.TransportWebSockets
{
    /// <summary>
    /// contains arbitrary parameters to a websocket connection
    /// </summary>
    public class WebsocketConnectionParams
    {
        /// <summary>
        /// contains arbitrary parameters to a websocket connection
        /// </summary>
        /// <param name="websocket">websocket connection</param>
        /// <param name="connection">peer connection</param>
        /// <param name="transport">network connection transport</param>
        /// <param name="certError">error encountered</param>
        /// <param name="webProxy">web proxy used</param>
        public WebsocketConnectionParams(WebsocketConnection websocket, PeerConnection connection, 
            ProxyCertError certError, ProxyServerDef webProxy, ConnectionTransport transport)
        {
            Websocket = websocket;
            Connection = connection;
            Transport = transport;
            CertError = certError;
            WebProxy = webProxy;
        }

        /// <summary>
        /// websocket
        /// </summary>
        public WebsocketConnection Websocket { get; private set; }

        /// <summary>
        /// peer to peer connection
        /// </summary>
        public PeerConnection Connection { get; private set; }

        /// <summary>
        /// error when connecting to websocket
        /// </summary>
        public ProxyCertError CertError { get; private set; }

        /// <summary>
        /// web proxy used for connection
        /// </summary>
        public ProxyServerDef WebProxy { get; private set; }

        /// <summary>
        /// transport
        /// </summary>
        public ConnectionTransport Transport { get; private set; }
    }
}
