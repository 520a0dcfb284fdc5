using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.TransportSSL;
using Proxy.Mono.Transport.TransportTCP;
using Proxy.Mono.Transport.TransportWebSockets;
using Proxy.Mono.Utility.PrxCom;
using Xunit;

// Transports (026 TCP, 025 SSL, 027 WebSockets) against loopback peers that each test starts.
public class TransportTests
{
    static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    static async Task<string> Read(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(Limit);
        return Encoding.ASCII.GetString(buffer);
    }

    static Task Write(Stream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask().WaitAsync(Limit);

    // A loopback server that serves each accepted connection (over TLS when given a certificate).
    static int Serve(X509Certificate2 cert, int connections, Func<Stream, Task> serve)
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        _ = Task.Run(async () => {
            for (int i = 0; i < connections; i++) {
                TcpClient client = await server.AcceptTcpClientAsync();
                _ = Task.Run(async () => {
                    try {
                        Stream stream = client.GetStream();
                        if (cert != null) {
                            var ssl = new SslStream(stream);
                            await ssl.AuthenticateAsServerAsync(cert, false, SslProtocols.Tls12, false);
                            stream = ssl;
                        }
                        await serve(stream);
                    } catch (Exception) {
                        // the client refused us
                    }
                });
            }
            server.Stop();
        });
        return ((IPEndPoint)server.LocalEndpoint).Port;
    }

    // A TCP transport listener on a free loopback port.
    internal static ITransportListener ListenTcp(out int port)
    {
        TransportTCP.Initialize();
        TransportListenerTCP.Initialize();
        ITransportListener listener = TransportManager.Instance.CreateTransportListener(TransportProtocols.TCP);
        port = listener.Start(0);
        return listener;
    }

    [Fact]
    public async Task Tcp_ListenerAccepts_TransportOpensWritesReadsCloses()
    {
        ITransportListener listener = ListenTcp(out int port);
        try {
            Task<NewTransportConnection> accepting = listener.AcceptAsync();
            ITransport client = TransportManager.Instance.CreateTransport(TransportProtocols.TCP);
            TransportConnectionAttributes attributes = await client.OpenAsync(TransportProtocols.TCP, "127.0.0.1", port, null).WaitAsync(Limit);
            NewTransportConnection accepted = await accepting.WaitAsync(Limit);

            Assert.Equal(port, attributes.Connection.Address.Port);
            Assert.Equal("127.0.0.1", accepted.Peer.Address.Name);
            await Write(client.GetStream(), "ping");
            Assert.Equal("ping", await Read(accepted.Transport.GetStream(), 4));
            await Write(accepted.Transport.GetStream(), "pong");
            Assert.Equal("pong", await Read(client.GetStream(), 4));

            client.Close();
            Assert.Throws<TransportClosedException>(() => client.GetStream());
            Assert.Equal(0, await accepted.Transport.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(Limit));
        } finally {
            listener.Stop();
        }
    }

    // A loopback port that nothing listens on.
    internal static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task Tcp_UnreachablePort_FailsRecoverableWithConnectionRefused()
    {
        int port = ClosedPort();

        var e = await Assert.ThrowsAsync<PrxNetClientException>(() => new TransportTCP().OpenAsync(TransportProtocols.TCP, "127.0.0.1", port, null).WaitAsync(Limit));
        Assert.Equal(unchecked((int)0xC004C04D), e.HResult);
        Assert.True(e.Recoverable);
    }

    [Fact]
    public async Task Ssl_SelfSignedCertificate_RefusedUnlessTheCertErrorActionAcceptsIt()
    {
        using X509Certificate2 cert = Gateway.RunningGateway.SelfSignedCertificate();
        int port = Serve(cert, 2, async stream => await Write(stream, await Read(stream, 5)));
        TransportSSL.Initialize();

        ITransport refused = TransportManager.Instance.CreateTransport(TransportProtocols.SSL);
        var e = await Assert.ThrowsAsync<UntrustedCertificateException>(() => refused.OpenAsync(TransportProtocols.SSL, "127.0.0.1", port, null).WaitAsync(Limit));
        Assert.Equal(cert.GetCertHash(), e.CertError.Cert.Thumbprint);

        e.CertError.Action = CertErrorAction.certAcceptCertWithError;
        ITransport accepted = TransportManager.Instance.CreateTransport(TransportProtocols.SSL);
        await accepted.OpenAsync(TransportProtocols.SSL, "127.0.0.1", port, e.CertError).WaitAsync(Limit);
        await Write(accepted.GetStream(), "hello");
        Assert.Equal("hello", await Read(accepted.GetStream(), 5));
        Assert.StartsWith("Tls12 ", accepted.SecurityLevelString);
        accepted.Close();
    }

    [Theory]
    [InlineData(TransportProtocols.WS)]
    [InlineData(TransportProtocols.WSS)]
    public async Task WebSocket_OpensAndCarriesData(TransportProtocols protocol)
    {
        using X509Certificate2 cert = protocol == TransportProtocols.WSS ? Gateway.RunningGateway.SelfSignedCertificate() : null;
        int port = Serve(cert, 1, async stream => {
            var head = new StringBuilder();
            byte[] one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
                head.Append((char)one[0]);
            string key = Regex.Match(head.ToString(), "Sec-WebSocket-Key: (.*)\r\n").Groups[1].Value;
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            WebSocket ws = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
            byte[] buffer = new byte[16];
            WebSocketReceiveResult message = await ws.ReceiveAsync(buffer, default);
            await ws.SendAsync(new ArraySegment<byte>(buffer, 0, message.Count), WebSocketMessageType.Binary, true, default);
        });
        TransportWebSockets.Initialize();

        ITransport transport = TransportManager.Instance.CreateTransport(protocol);
        ProxyCertError acceptAny = new ProxyCertError() { Action = CertErrorAction.certAcceptAny };
        await transport.OpenAsync(protocol, "127.0.0.1", port, cert != null ? acceptAny : null).WaitAsync(Limit);
        await Write(transport.GetStream(), "hello");
        Assert.Equal("hello", await Read(transport.GetStream(), 5));
        transport.Close();
    }
}
