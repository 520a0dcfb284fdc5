// Part of the gateway stand-in (see Program.cs): the settings file served over HTTP, the
// control-connection listeners on 127.0.0.1 and what the gateway reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.TransportTCP;
using Proxy.Mono.Transport.Websockets;

namespace Gateway
{
    /// <summary>
    /// A running gateway: Program.Start makes one; Stop (or Dispose) ends it and every connection.
    /// </summary>
    public sealed class RunningGateway : IDisposable
    {
        private readonly string settingsFile;
        private readonly TextWriter output;
        private readonly TcpListener http;
        private readonly List<Listener> listeners = new List<Listener>();
        private readonly List<GatewayConnection> connections = new List<GatewayConnection>();
        private readonly TaskCompletionSource finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        internal sealed class Listener
        {
            public TransportProtocols Protocol;
            public int Port;
            public string Secret;
            public Guid WorkstationId;
            public TcpListener Tcp;
        }

        internal RunningGateway(string settingsFile, int httpPort, List<(TransportProtocols, int)> listen, List<string> calls, string session, TimeSpan time, TextWriter output)
        {
            this.settingsFile = settingsFile;
            this.output = output;
            Calls = calls;
            Session = session;

            List<(TransportProtocols Protocol, int Port, string Secret, Guid Id)> configs = ReadGatewayConfigs(settingsFile);
            if (listen.Count == 0)
                listen = configs.Select(c => (c.Protocol, c.Port)).Distinct().ToList();
            if (listen.Count == 0)
                throw new ArgumentException("no --listen and no usable gateway config in " + settingsFile);
            if (listen.Any(l => l.Item1 == TransportProtocols.SSL || l.Item1 == TransportProtocols.WSS))
                Certificate = SelfSignedCertificate();

            try {
                http = Bind(httpPort);
                SettingsUrl = "http://127.0.0.1:" + ((IPEndPoint)http.LocalEndpoint).Port + "/" + Uri.EscapeDataString(Path.GetFileName(settingsFile));
                Print("settings: {0} (the invocation URL's hod)", SettingsUrl);
                _ = ServeHttp();

                foreach ((TransportProtocols protocol, int port) in listen) {
                    var config = configs.FirstOrDefault(c => c.Protocol == protocol && c.Port == port);
                    if (config.Secret == null)
                        config = configs.FirstOrDefault(c => c.Protocol == protocol);
                    if (config.Secret == null)
                        config = configs.FirstOrDefault();
                    var listener = new Listener {
                        Protocol = protocol, Secret = config.Secret ?? "",
                        WorkstationId = config.Id != Guid.Empty ? config.Id : Guid.NewGuid(), Tcp = Bind(port)
                    };
                    listener.Port = ((IPEndPoint)listener.Tcp.LocalEndpoint).Port;
                    listeners.Add(listener);
                    Print("listening: {0} 127.0.0.1:{1}{2}", protocol, listener.Port, Certificate != null && protocol != TransportProtocols.TCP && protocol != TransportProtocols.WS ? " (self-signed certificate " + Certificate.Thumbprint + ")" : "");
                    _ = Accept(listener);
                }
            }
            catch {
                Stop();
                throw;
            }
            if (time != Timeout.InfiniteTimeSpan)
                _ = Task.Delay(time).ContinueWith(t => Stop());
        }

        /// <summary>Where the settings file is served.</summary>
        public string SettingsUrl { get; }

        /// <summary>The certificate of the SSL and WSS listeners (null when there is none).</summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>Done once the gateway stopped.</summary>
        public Task Finished => finished.Task;

        /// <summary>The latest control connection (null before the first).</summary>
        public GatewayConnection Connection { get; private set; }

        /// <summary>A control connection negotiated and was marked as the control connection.</summary>
        public event Action<GatewayConnection> ControlConnected;

        /// <summary>The host made a status call.</summary>
        public event Action<GatewayConnection> StatusReported;

        /// <summary>A connection failed (e.g. the negotiation: E_ACCESSDENIED for a wrong secret); its HRESULT.</summary>
        public event Action<GatewayConnection, int> ConnectionFailed;

        /// <summary>A connection ended; 0 when it ended in order.</summary>
        public event Action<GatewayConnection, int> Disconnected;

        /// <summary>A session connection's viewer received a media packet (video descriptor, data or batch).</summary>
        public event Action<GatewayConnection, Proxy.Mono.Common.MediaDataStream.MediaPacket> SessionMedia;

        internal List<string> Calls { get; }

        internal string Session { get; }

        /// <summary>The port of the first listener of a protocol.</summary>
        public int PortOf(TransportProtocols protocol) => listeners.First(l => l.Protocol == protocol).Port;

        public void Stop()
        {
            lock (listeners) {
                if (finished.Task.IsCompleted)
                    return;
                finished.TrySetResult();
            }
            http?.Stop();
            foreach (Listener listener in listeners)
                listener.Tcp.Stop();
            GatewayConnection[] open;
            lock (connections)
                open = connections.ToArray();
            foreach (GatewayConnection connection in open)
                connection.Close();
            Print("stopped");
        }

        public void Dispose() => Stop();

        internal static bool Supported(TransportProtocols protocol) =>
            protocol == TransportProtocols.TCP || protocol == TransportProtocols.SSL || protocol == TransportProtocols.WS || protocol == TransportProtocols.WSS;

        internal void Print(string format, params object[] args)
        {
            lock (output)
                output.WriteLine(format, args);
        }

        internal void OnControlConnected(GatewayConnection connection)
        {
            Connection = connection;
            ControlConnected?.Invoke(connection);
        }

        internal void OnSessionMedia(GatewayConnection connection, Proxy.Mono.Common.MediaDataStream.MediaPacket media) => SessionMedia?.Invoke(connection, media);

        internal void OnStatusReported(GatewayConnection connection) => StatusReported?.Invoke(connection);

        internal void OnFailed(GatewayConnection connection, int hr) => ConnectionFailed?.Invoke(connection, hr);

        internal void OnDisconnected(GatewayConnection connection, int reason)
        {
            lock (connections)
                connections.Remove(connection);
            Disconnected?.Invoke(connection, reason);
        }

        // The gateway configs of the settings file: protocol, port, shared secret, gateway id.
        private static List<(TransportProtocols, int, string, Guid)> ReadGatewayConfigs(string file)
        {
            var configs = new List<(TransportProtocols, int, string, Guid)>();
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(file));
            if (json.RootElement.ValueKind != JsonValueKind.Object || !json.RootElement.TryGetProperty("gatewayconfigs", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
                return configs;
            foreach (JsonElement config in list.EnumerateArray()) {
                if (!Enum.TryParse(Text(config, "protocol"), true, out TransportProtocols protocol) || !Supported(protocol))
                    continue;
                int port = config.TryGetProperty("port", out JsonElement p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;
                Guid.TryParse(Text(config, "gatewayguid").Replace("w=", "", StringComparison.OrdinalIgnoreCase), out Guid id);
                configs.Add((protocol, port, Text(config, "sharedsecret"), id));
            }
            return configs;
        }

        private static string Text(JsonElement o, string key) =>
            o.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

        private static TcpListener Bind(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return listener;
        }

        /// <summary>A new self-signed certificate for 127.0.0.1 and localhost, with its private key.</summary>
        public static X509Certificate2 SelfSignedCertificate()
        {
            using RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }

        // HTTP: every GET (any path) answers the settings file as it is on disk now.
        private async Task ServeHttp()
        {
            for (;;) {
                TcpClient client;
                try {
                    client = await http.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) {
                    return;
                }
                _ = Task.Run(async () => {
                    using (client) {
                        try {
                            NetworkStream stream = client.GetStream();
                            string[] request = (await ReadHead(stream)).Split(' ');
                            bool get = request[0] == "GET";
                            byte[] body = get ? File.ReadAllBytes(settingsFile) : new byte[0];
                            byte[] head = Encoding.ASCII.GetBytes((get ? "HTTP/1.1 200 OK" : "HTTP/1.1 405 Method Not Allowed") +
                                "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n");
                            await stream.WriteAsync(head);
                            await stream.WriteAsync(body);
                            Print("http: {0} {1} -> {2}", request[0], request.Length > 1 ? request[1] : "", get ? 200 : 405);
                        }
                        catch (Exception e) when (e is IOException || e is SocketException || e is OperationCanceledException) {
                        }
                    }
                });
            }
        }

        // An HTTP request or response head, up to its empty line (read byte by byte, so nothing
        // after it is taken from the stream).
        private static async Task<string> ReadHead(Stream stream)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var head = new StringBuilder();
            byte[] one = new byte[1];
            while (head.Length < 4 || head[head.Length - 1] != '\n' || head[head.Length - 3] != '\n') {
                if (head.Length > 16384 || await stream.ReadAsync(one, timeout.Token) == 0)
                    throw new IOException("no HTTP head");
                head.Append((char)one[0]);
            }
            return head.ToString();
        }

        private async Task Accept(Listener listener)
        {
            for (;;) {
                TcpClient client;
                try {
                    client = await listener.Tcp.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) {
                    return;
                }
                _ = Task.Run(async () => {
                    try {
                        Print("connection: {0} over {1}", client.Client.RemoteEndPoint, listener.Protocol);
                        ITransport transport = await OpenTransport(listener.Protocol, client);
                        var connection = new GatewayConnection(this, listener);
                        lock (connections)
                            connections.Add(connection);
                        if (finished.Task.IsCompleted)
                            transport.Close();
                        else
                            connection.Accept(transport);
                    }
                    catch (Exception e) {
                        Print("connection failed: {0}", e.Message);
                        client.Dispose();
                    }
                });
            }
        }

        // The accepted end of a TCP (026's TransportTCP), SSL, WS or WSS (027's WebsocketConnection)
        // connection.
        private async Task<ITransport> OpenTransport(TransportProtocols protocol, TcpClient client)
        {
            if (protocol == TransportProtocols.TCP)
                return new TransportTCP(client);
            Stream stream = client.GetStream();
            if (protocol != TransportProtocols.WS) {
                var ssl = new SslStream(stream, false);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificate });
                stream = ssl;
            }
            if (protocol == TransportProtocols.SSL)
                return new AcceptedTransport(protocol, client, stream);

            // RFC 6455 opening handshake, then System.Net.WebSockets does the framing.
            string request = await ReadHead(stream);
            string key = request.Split("\r\n").Select(line => line.Split(':', 2))
                .FirstOrDefault(h => h.Length == 2 && h[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim()
                ?? throw new IOException("not a WebSocket request");
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            WebSocket webSocket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
            return new AcceptedTransport(protocol, client, new WebsocketConnection(webSocket));
        }
    }

    /// <summary>
    /// The accepted end of an SSL or WebSocket connection (the project's SSL and WebSocket
    /// transports only dial).
    /// </summary>
    internal sealed class AcceptedTransport : ITransport
    {
        private readonly TcpClient client;
        private Stream stream;

        public AcceptedTransport(TransportProtocols protocol, TcpClient client, Stream stream)
        {
            TransportProtocol = protocol;
            this.client = client;
            this.stream = stream;
        }

        public Task<TransportConnectionAttributes> OpenAsync(TransportProtocols transportProtocol, string host, int port, Proxy.Mono.Utility.PrxCom.ProxyCertError certError,
            IProgress<NetSessionMgrDef.ProgressState> progress = null, CancellationToken cancellationToken = default) => throw new NotSupportedException("an accepted connection");

        public void Close(bool abort = false)
        {
            Stream closing = Interlocked.Exchange(ref stream, null);
            if (closing == null)
                throw new TransportClosedException();
            if (closing is WebsocketConnection ws && !abort && ws.WebSocket.State == WebSocketState.Open)
                try { ws.WebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(TimeSpan.FromSeconds(5)); } catch (Exception) { }
            closing.Dispose();
            client.Dispose();
        }

        public Stream GetStream() => stream ?? throw new TransportClosedException();

        public TransportProtocols TransportProtocol { get; }
        public bool AllowUntrustedCertificate { set { } }
        public bool NeedFlush => false;
        public bool FlushAfterEveryWrite { set { } }
        public bool TrustedSSLCertificate { get; set; }
        public string SecurityLevelString => null;
    }
}
