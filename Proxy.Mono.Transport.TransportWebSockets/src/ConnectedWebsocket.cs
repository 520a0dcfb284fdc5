using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.Websockets;

namespace Proxy.Mono.Transport.TransportWebSockets
{
    /// <summary>
    /// defines an arbitrary tunnel through a websocket
    /// </summary>
    public class ConnectedWebsocket
    {
        /// <summary>
        /// defines an arbitrary tunnel through a websocket
        /// </summary>
        /// <param name="websocket">websocket to use</param>
        /// <param name="connection">peer connection to use</param>
        public ConnectedWebsocket(WebsocketConnection websocket, PeerConnection connection)
        {
            Websocket = websocket;
            Connection = connection;
        }

        /// <summary>
        /// websocket
        /// </summary>
        public WebsocketConnection Websocket { get; private set; }

        /// <summary>
        /// peer to peer connection
        /// </summary>
        public PeerConnection Connection { get; private set; }
    }
}
