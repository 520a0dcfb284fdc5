//
// Name: TransportWebSockets.cs
//
// Summary: WebSocket transport client (WS and WSS).
//

using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.Websockets;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Proxy.Mono.Utility.PrxSecSSL;

namespace Proxy
{
    static class Debug
    {
        public static Logger Log = new Logger("PrxTransportWebSockets");
    }
}

namespace Proxy.Mono.Transport.TransportWebSockets
{
    public class TransportWebSocketsFactory : ITransportFactory
    {
        public ITransport Create(TransportProtocols Protocol)
        {
            return (Protocol == TransportProtocols.WS || Protocol == TransportProtocols.WSS) ? new TransportWebSockets(Protocol) : null;
        }
    }

    /// <summary>
    /// Carries the connection through a websocket at ws://host:port/ or wss://host:port/, directly or
    /// through the web proxies that the platform's IWebProxyConfiguration names for that URL.
    /// </summary>
    public class TransportWebSockets : ITransport, IDisposable
    {
        const ulong LogMask = 0x100;

        public static void Initialize(SslProtocols sslProtocols = SslProtocols.Tls12)
        {
            UseSslProtocols = sslProtocols;
            TransportWebSocketsFactory factory = new TransportWebSocketsFactory();
            TransportManager.Instance.RegisterTransportFactory(TransportProtocols.WS, factory);
            TransportManager.Instance.RegisterTransportFactory(TransportProtocols.WSS, factory);
        }

        public static SslProtocols UseSslProtocols { get; set; }

        private readonly object thisLock = new object();
        private WebsocketConnectionParams connection;
        private bool closing;
        private InstanceLogger instanceLogger;

        public TransportWebSockets(TransportProtocols protocol)
        {
            TransportProtocol = protocol;
        }

        public async Task<TransportConnectionAttributes> OpenAsync(TransportProtocols protocol, string host, int port,
            ProxyCertError certError, IProgress<NetSessionMgrDef.ProgressState> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            lock (thisLock) {
                if (closing || connection != null)
                    throw new TransportClosedException();
            }
            if (protocol != TransportProtocols.WS && protocol != TransportProtocols.WSS)
                throw new BadProtocolTargetException();

            TransportProtocol = protocol;
            Uri uri = new UriBuilder(protocol == TransportProtocols.WSS ? "wss" : "ws", host, port, "/").Uri;
            Log.WriteInfo(LogMask, "OpenAsync {0}", uri);

            IWebProxyConfiguration proxyConfig = Global.Handler.WebProxyConfiguration;
            ProxyServerDef[] proxies = proxyConfig?.GetWebProxiesForUrl(uri, null);
            if (proxies == null || proxies.Length == 0)
                proxies = new ProxyServerDef[] { null };

            WebsocketConnectionException failure = null;
            foreach (ProxyServerDef proxy in proxies) {
                progress?.Report(proxy == null ? NetSessionMgrDef.ProgressState.NSMPROGRESSSTATE_CONNECTING : NetSessionMgrDef.ProgressState.NSMPROGRESSSTATE_CONNECTING_VIA_PROXY);
                try {
                    WebsocketConnectionParams opened = await ConnectAsync(uri, proxy, certError, cancellationToken);
                    if (proxy != null)
                        proxyConfig.SetLastConnectMethodForUrl(uri, proxy);
                    lock (thisLock) {
                        connection = opened;
                    }
                    TrustedSSLCertificate = opened.Transport.TrustedSSLCertificate;
                    return new TransportConnectionAttributes(opened.Connection, opened.CertError);
                } catch (WebsocketConnectionException e) {
                    Log.WriteError(LogMask, "OpenAsync {0} via {1} failed: {2}", uri, proxy?.Address ?? "direct", e.Exception.Message);
                    failure = e;
                }
            }

            if (failure.Exception is AuthenticationException)
                throw failure.CertError != null ? new UntrustedCertificateException(failure.CertError) : (Exception)new FailedSSLAuthentication();
            throw new PrxNetClientException(failure.Exception.Message, true);
        }

        private async Task<WebsocketConnectionParams> ConnectAsync(Uri uri, ProxyServerDef proxy, ProxyCertError certErrorWithAction, CancellationToken cancellationToken)
        {
            TcpClient tcpClient = new TcpClient(AddressFamily.InterNetworkV6);
            tcpClient.Client.DualMode = true;
            SslStream sslStream = null;
            ProxyCertError lastCertError = null;
            bool trusted = false;
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                try {
                    await tcpClient.ConnectAsync(proxy != null ? proxy.Address : uri.Host, proxy != null ? proxy.Port : uri.Port, timeout.Token);
                    NetworkStream networkStream = tcpClient.GetStream();
                    Stream stream = networkStream;
                    string target = uri.Host + ":" + uri.Port;
                    if (proxy != null)
                        await HttpRequestAsync(stream, "CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n\r\n", "200", timeout.Token);

                    if (uri.Scheme == "wss") {
                        sslStream = new SslStream(networkStream, true, (sender, certificate, chain, sslPolicyErrors) => {
                            SslException sslEx;
                            bool certOK = new SSLCertificateValidation(AllowUntrustedCertificate, certErrorWithAction, uri.Host)
                                .ValidateRemoteCertificate(certificate, chain, sslPolicyErrors, out sslEx);
                            if (sslEx != null) {
                                lastCertError = ToCertError(sslEx);
                                trusted = certOK && sslEx.PolicyError == SslPolicyErrors.None;
                            }
                            return certOK;
                        });
                        await sslStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions {
                            TargetHost = uri.Host,
                            EnabledSslProtocols = UseSslProtocols
                        }, timeout.Token);
                        stream = sslStream;
                    }

                    // RFC 6455 opening handshake; then System.Net.WebSockets does the framing.
                    string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                    string response = await HttpRequestAsync(stream, "GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + target +
                        "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n", "101", timeout.Token);
                    string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    if (response.IndexOf(accept, StringComparison.Ordinal) < 0)
                        throw new WebSocketException(WebSocketError.HeaderError, "Bad Sec-WebSocket-Accept");

                    WebSocket webSocket = WebSocket.CreateFromStream(stream, false, null, TimeSpan.FromSeconds(30));
                    PeerConnection peer = new PeerConnection() {
                        Protocol = TransportProtocol,
                        Address = new PeerAddress() { Name = uri.Host, Port = uri.Port }
                    };
                    return new WebsocketConnectionParams(new WebsocketConnection(webSocket), peer, lastCertError, proxy,
                        new ConnectionTransport(tcpClient, networkStream, sslStream, trusted));
                } catch (Exception e) {
                    sslStream?.Dispose();
                    tcpClient.Dispose();
                    throw new WebsocketConnectionException(e, lastCertError, proxy);
                }
            }
        }

        /// <summary>Sends an HTTP request and reads the response head; throws unless its status is the one expected.</summary>
        private static async Task<string> HttpRequestAsync(Stream stream, string request, string expectedStatus, CancellationToken cancellationToken)
        {
            byte[] requestBytes = Encoding.ASCII.GetBytes(request);
            await stream.WriteAsync(requestBytes, 0, requestBytes.Length, cancellationToken);

            StringBuilder response = new StringBuilder();
            byte[] one = new byte[1];
            while (!response.ToString().EndsWith("\r\n\r\n")) {
                if (await stream.ReadAsync(one, 0, 1, cancellationToken) == 0)
                    throw new IOException("Connection closed during the HTTP exchange.");
                response.Append((char)one[0]);
            }

            string[] status = response.ToString().Split(' ');
            if (status.Length < 2 || status[1].Trim() != expectedStatus)
                throw new WebSocketException(WebSocketError.NotAWebSocket, "Unexpected HTTP response: " + response.ToString().Split('\r')[0]);
            return response.ToString();
        }

        private static ProxyCertError ToCertError(SslException sslEx)
        {
            X509Certificate2 cert = new X509Certificate2(sslEx.Certificate);

            ProxyEncodedCert proxyCert = new ProxyEncodedCert();
            proxyCert.Data = cert.Export(X509ContentType.Cert);
            proxyCert.Encoding = (uint)ProxyEncodedCert.Format.X509_ASN_ENCODING;
            proxyCert.Name = cert.SubjectName.Name;
            proxyCert.Thumbprint = cert.GetCertHash();
            proxyCert.NotBefore = cert.NotBefore;
            proxyCert.NotAfter = cert.NotAfter;

            ProxyCertError certError = new ProxyCertError();
            certError.Cert = proxyCert;
            certError.Action = CertErrorAction.certReject;
            certError.Error = SslException.SslPolicyErrorsToHRESULT(sslEx.PolicyError);
            return certError;
        }

        public void Close(bool abort = false)
        {
            WebsocketConnectionParams closeConnection;
            lock (thisLock) {
                if (closing)
                    throw new TransportClosedException();
                closing = true;
                closeConnection = connection;
            }
            if (closeConnection == null)
                return;

            try {
                WebSocket webSocket = closeConnection.Websocket.WebSocket;
                if (abort)
                    webSocket.Abort();
                else if (webSocket.State == WebSocketState.Open || webSocket.State == WebSocketState.CloseReceived)
                    webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
            } catch (Exception e) {
                Log.WriteError(LogMask, "Close caught Exception: {0}", e.Message);
            }
            Dispose();
        }

        public void Dispose()
        {
            WebsocketConnectionParams disposeConnection;
            lock (thisLock) {
                closing = true;
                disposeConnection = connection;
            }
            if (disposeConnection != null) {
                disposeConnection.Websocket.Dispose();
                disposeConnection.Transport.SslStream?.Dispose();
                disposeConnection.Transport.TcpClient.Dispose();
            }
        }

        public Stream GetStream()
        {
            lock (thisLock) {
                if (closing || connection == null)
                    throw new TransportClosedException();
                return connection.Websocket;
            }
        }

        public TransportProtocols TransportProtocol { get; private set; }

        public bool AllowUntrustedCertificate { get; set; }

        public bool NeedFlush => false;

        public bool FlushAfterEveryWrite { get; set; }

        public bool TrustedSSLCertificate { get; set; }

        public string SecurityLevelString
        {
            get
            {
                SslStream sslStream = connection?.Transport.SslStream;
                return (sslStream != null && sslStream.IsAuthenticated) ? string.Format("{0} {1}", sslStream.SslProtocol, sslStream.NegotiatedCipherSuite) : null;
            }
        }

        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                return instanceLogger;
            }
        }
    }
}
