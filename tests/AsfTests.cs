using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.TransportTCP;
using Xunit;

// The ASF wire protocol (006) between a host end (IsServer) that dials and a gateway end that
// accepts, both WireProtocolAsf over loopback TCP.
public class AsfTests
{
    static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    // Receives one medium and, when asked to start its outgoing one, starts it and sends Reply.
    sealed class Medium : IAsfMediumHandlerIncoming, IAsfMediumHandlerOutgoing
    {
        public IAsfDataWriter Writer;
        public byte[] Reply;
        public readonly TaskCompletionSource<string> Received = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Medium(MediumType incoming, MediumType outgoing) { IncomingMediumId = incoming; OutgoingMediumId = outgoing; }
        public MediumType IncomingMediumId { get; }
        public MediumType OutgoingMediumId { get; }
        public void InitIncoming(IAsfDataWriter writer) => Writer = writer;
        public void OnStartIncoming() { }
        public void OnStopIncoming() { }
        public Task ProcessData(byte[] buf, int offset, int count) { Received.TrySetResult(Encoding.ASCII.GetString(buf, offset, count)); return Task.CompletedTask; }
        public void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION msg) { }
        public void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL msg) { }
        public void OnStartOutgoing(IAsfDataWriter writer, int version) { writer.SendMediumStart(OutgoingMediumId); writer.SendDataAsync(Reply, 0, Reply.Length); }
        public void OnRequestStopOutgoing() { }
        public Stream GetOutgoingStream() => null;
    }

    sealed class End
    {
        public readonly WireProtocolAsf Wire;
        public readonly TaskCompletionSource Handshake = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<int> Disconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<Exception> Error = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // The host end proves the secret; the gateway end checks it.
        public End(bool host, string secret = null)
        {
            Wire = new WireProtocolAsf(host);
            Wire.HandshakeComplete += (s, e) => Handshake.TrySetResult();
            Wire.Disconnected += (s, e) => Disconnected.TrySetResult(e.HResult);
            Wire.Error += (s, e) => Error.TrySetResult(e.Exception);
            if (secret != null) {
                Wire.SetCryptography(new CryptoV6Factory(null, null).Create());
                new ConnectionNegotiatorMediumHandler(Wire, new Gateway.GatewayConnection.SharedSecret(secret), !host);
            }
        }
    }

    // Connects host to gateway (through a relay that records the bytes, when given a record);
    // returns the host's transport.
    static async Task<ITransport> Connect(End host, End gateway, MemoryStream record = null)
    {
        ITransportListener listener = TransportTests.ListenTcp(out int port);
        try {
            Task<NewTransportConnection> accepting = listener.AcceptAsync();
            ITransport transport = TransportManager.Instance.CreateTransport(TransportProtocols.TCP);
            host.Wire.Connect(transport, TransportProtocols.TCP, "127.0.0.1", record == null ? port : Relay(port, record));
            gateway.Wire.Accept((await accepting.WaitAsync(Limit)).Transport);
            return transport;
        } finally {
            listener.Stop();
        }
    }

    static int Relay(int target, MemoryStream record)
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        _ = Task.Run(async () => {
            using TcpClient a = await server.AcceptTcpClientAsync(), b = new TcpClient();
            server.Stop();
            await b.ConnectAsync(IPAddress.Loopback, target);
            await Task.WhenAny(Pump(a.GetStream(), b.GetStream(), record), Pump(b.GetStream(), a.GetStream(), record));
        });
        return ((IPEndPoint)server.LocalEndpoint).Port;
    }

    static async Task Pump(Stream from, Stream to, MemoryStream record)
    {
        byte[] buffer = new byte[4096];
        for (int n; (n = await from.ReadAsync(buffer)) > 0; await to.WriteAsync(buffer.AsMemory(0, n)))
            lock (record) record.Write(buffer, 0, n);
    }

    [Fact]
    public async Task VersionHandshake_CompletesOnBothEnds_WithThePeersVersionDetail()
    {
        End host = new End(true), gateway = new End(false);
        host.Wire.InteroperabilityIds = new ushort[] { 5, 2 };
        var detail = new TaskCompletionSource<WireProtocolysFyiVersionDetailEventArgs>();
        gateway.Wire.FyiVersionDetail += (s, e) => detail.TrySetResult(e);
        await Connect(host, gateway);

        await Task.WhenAll(host.Handshake.Task, gateway.Handshake.Task).WaitAsync(Limit);
        WireProtocolysFyiVersionDetailEventArgs e = await detail.Task.WaitAsync(Limit);
        Assert.Equal(9, e.PlatformId);
        Assert.Equal(new ushort[] { 2, 5 }, e.SoftwareVersion);

        // Asked for its options, the host answers and stays open: its close then ends the session.
        var options = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        gateway.Wire.SysFyiAppOptions += (s, o) => options.TrySetResult();
        gateway.Wire.SendAsf(new ASF_SYS_REQ_APPOPTIONS());
        await options.Task.WaitAsync(Limit);
        host.Wire.Close();
        Assert.Equal(0, await gateway.Disconnected.Task.WaitAsync(Limit));
    }

    [Fact]
    public async Task RightSecret_Negotiates_AndTheEncryptedMediumsCarryDataBothWays()
    {
        End host = new End(true, "s3cret"), gateway = new End(false, "s3cret");
        var hostMedium = new Medium(MediumType.MEDIUM_TEST1_CLIENT, MediumType.MEDIUM_TEST1_SERVER) { Reply = Encoding.ASCII.GetBytes("pong") };
        var gatewayMedium = new Medium(MediumType.MEDIUM_TEST1_SERVER, MediumType.MEDIUM_TEST1_CLIENT);
        host.Wire.RegisterIncomingMediumHandler(hostMedium);
        host.Wire.RegisterOutgoingMediumHandler(hostMedium);
        gateway.Wire.RegisterIncomingMediumHandler(gatewayMedium);
        var record = new MemoryStream();
        await Connect(host, gateway, record);
        await Task.WhenAll(host.Handshake.Task, gateway.Handshake.Task).WaitAsync(Limit);

        // The gateway asks for the host's medium and starts its own; the host answers on its medium.
        gatewayMedium.Writer.SendMediumControlReqStart(MediumType.MEDIUM_TEST1_SERVER, 3);
        gatewayMedium.Writer.SendMediumStart(MediumType.MEDIUM_TEST1_CLIENT);
        await gatewayMedium.Writer.SendDataAsync(Encoding.ASCII.GetBytes("ping"), 0, 4);

        Assert.Equal("ping", await hostMedium.Received.Task.WaitAsync(Limit));
        Assert.Equal("pong", await gatewayMedium.Received.Task.WaitAsync(Limit));
        string wire;
        lock (record) wire = Encoding.ASCII.GetString(record.ToArray());
        Assert.DoesNotContain("ping", wire);
        Assert.DoesNotContain("pong", wire);
        host.Wire.Close();
    }

    [Fact]
    public async Task DroppedTransport_DisconnectsBothEndsAsDropped()
    {
        End host = new End(true), gateway = new End(false);
        ITransport transport = await Connect(host, gateway);
        await Task.WhenAll(host.Handshake.Task, gateway.Handshake.Task).WaitAsync(Limit);

        transport.Close();
        Assert.Equal(WireProtocolAsf.E_CONNECTION_DROPPED, await gateway.Disconnected.Task.WaitAsync(Limit));
        Assert.Equal(WireProtocolAsf.E_CONNECTION_DROPPED, await host.Disconnected.Task.WaitAsync(Limit));
    }
}
