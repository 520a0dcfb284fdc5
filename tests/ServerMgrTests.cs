using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.TransportTCP;
using Xunit;

// ServerMgr (006) with both ends of a loopback connection made by it: a reverse connection (the
// host's end) dials a listener of the same ServerMgr (the gateway's end); both reach the
// registered application.
[Collection("ServerMgr")]
public class ServerMgrTests
{
    internal static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    // Connects a reverse connection for the application to a loopback listener; returns the
    // host's end (the reference given) and the gateway's end.
    internal static async Task<(ClientApplication Host, ClientApplication Gateway)> Connect(string application, string reference,
        MediumType readable, MediumType writable, int version)
    {
        TransportTCP.Initialize();
        TransportListenerTCP.Initialize();
        ServerMgr mgr = ServerMgr.Instance;
        var host = new TaskCompletionSource<ClientApplication>(TaskCreationOptions.RunContinuationsAsynchronously);
        var gateway = new TaskCompletionSource<ClientApplication>(TaskCreationOptions.RunContinuationsAsynchronously);
        ServerMgr.NewApplicationHandler arrived = (station, app) => (app.CurrentConnection.Reference == reference ? host : gateway).TrySetResult(app);
        mgr.AddApplication(application);
        mgr.NewApplication += arrived;
        try {
            int port = mgr.StartListener(TransportProtocols.TCP, 0);
            mgr.StartReverseConnection("TCP", port, application, "127.0.0.1", reference, "", readable, writable, version, null, null, true, true);
            return (await host.Task.WaitAsync(Limit), await gateway.Task.WaitAsync(Limit));
        } finally {
            mgr.NewApplication -= arrived;
            mgr.StopListener(TransportProtocols.TCP);
            mgr.RemoveApplication(application);
        }
    }

    internal static async Task<string> Read(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        for (int done = 0, n; done < count; done += n)
            if ((n = await stream.ReadAsync(buffer, done, count - done).WaitAsync(Limit)) == 0)
                break;
        return Encoding.ASCII.GetString(buffer);
    }

    [Fact]
    public async Task ReverseConnection_ReachesTheApplication_AndItsMediumsCarryDataBothWays()
    {
        var (host, gateway) = await Connect("rev-cMP4", "gw|rev-cMP4", MediumType.MEDIUM_MOBILEHOSTMEDIA_CLIENT, MediumType.MEDIUM_MOBILEHOSTMEDIA_SERVER, 3);
        ConnectionInfo ci = host.CurrentConnection;
        Assert.Equal(("rev-cMP4", "127.0.0.1", "gw|rev-cMP4"), (ci.Application, ci.Station, ci.Reference));
        Assert.Equal((MediumType.MEDIUM_MOBILEHOSTMEDIA_CLIENT, MediumType.MEDIUM_MOBILEHOSTMEDIA_SERVER), (ci.ReadableStream, ci.WritableStream));
        Assert.Equal("rev-cMP4", gateway.CurrentConnection.Application);

        // The host (autoStart) asks for its readable medium and starts its writable one.
        var requested = new TaskCompletionSource<int>();
        gateway.RequestStart += (s, e) => requested.TrySetResult(gateway.OutgoingMediumRequestedVersion);
        host.LocalSinkAttached();
        host.OutgoingStream.Write(Encoding.ASCII.GetBytes("hello"));
        Assert.Equal("hello", await Read(gateway.IncomingStream, 5));

        gateway.LocalSinkAttached();
        Assert.Equal(3, await requested.Task.WaitAsync(Limit));
        gateway.OutgoingStream.Write(Encoding.ASCII.GetBytes("world"));
        Assert.Equal("world", await Read(host.IncomingStream, 5));
        host.Close();
    }

    [Fact]
    public async Task UnreachableGateway_RaisesReverseConnectionError()
    {
        TransportTCP.Initialize();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var failed = new TaskCompletionSource<string>();
        ServerMgr.ReverseConnectionErrorHandler onError = (host, ex) => failed.TrySetResult(host);
        ServerMgr.Instance.ReverseConnectionError += onError;
        try {
            ServerMgr.Instance.StartReverseConnection("TCP", port, "rev-cMP4", "127.0.0.1", "gw", "", MediumType.MEDIUM_MOBILEHOSTMEDIA_CLIENT,
                MediumType.MEDIUM_MOBILEHOSTMEDIA_SERVER, 3, null, null, true, false);
            Assert.Equal("127.0.0.1", await failed.Task.WaitAsync(Limit));
        } finally {
            ServerMgr.Instance.ReverseConnectionError -= onError;
        }
    }
}
