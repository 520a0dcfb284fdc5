using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.TransportSSL;
using Proxy.Mono.Transport.TransportTCP;
using Proxy.Mono.Transport.TransportWebSockets;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Xunit;

namespace Tests
{
// PhServer (017) against the stand-in gateway on loopback: the host is set up as 011's
// MobileHost.Initialize does it, with one gateway config pointing at the gateway. Each test resets
// the singletons and stops the host.
public class PhServerTests : IDisposable
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(15);
    private const string Secret = "s3cret";

    private readonly string file = Path.Combine(Path.GetTempPath(), "phserver-gw-" + Guid.NewGuid().ToString("N") + ".json");
    private Gateway.RunningGateway gateway;
    private readonly BlockingCollection<StatRptMobile.StateEventArgs> states = new BlockingCollection<StatRptMobile.StateEventArgs>();
    private readonly TaskCompletionSource<Gateway.GatewayConnection> connected = new TaskCompletionSource<Gateway.GatewayConnection>(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool stopped;

    public PhServerTests()
    {
        File.WriteAllText(file, Gateways(Config(0, Secret)));
        gateway = Gateway.Program.Start(new[] { "--settings", file, "--listen", "TCP:0" }, TextWriter.Null);
        gateway.ControlConnected += c => connected.TrySetResult(c);
    }

    private static string Gateways(params string[] configs) => @"{""gatewayconfigs"":[" + string.Join(",", configs) + "]}";

    private static string Config(int port, string secret, string protocol = "TCP", string more = "") =>
        @"{""stationspecifier"":""127.0.0.1"",""protocol"":""" + protocol + @""",""port"":" + port + @",""sharedsecret"":""" + secret + @"""" + more + "}";

    // Sets the host up and starts it (MobileHost.Initialize's calls) with this shared secret, or
    // with these settings.
    private void StartHost(string secret, string settings = null)
    {
        Server.ResetInstance();
        StatRptMobile.ResetInstance();
        Settings.ResetInstance();
        Status.ResetInstance();
        ServerMgr.ResetInstance();
        HostModuleState.ResetInstance();
        TransportTCP.Initialize();
        TransportSSL.Initialize();
        TransportWebSockets.Initialize();
        Global.Handler = new MobileHostTests.Info();
        HostModuleState.Instance.ServerPlatform = HostServerPlatform.Android;
        HostModuleState.Instance.ServerMode = HostServerMode.MobileHost;
        ServerMgr.Instance.SetCryptographyV6(new CryptoV6Factory(null, null));
        ClientApplication.CryptoV6Factory = new CryptoV6Factory(null, null);
        ClientApplication.InteroperabilityIds = new ushort[] { 2 };
        Server.RegisterCryptoProvider(new CryptoV6Factory(null, null));
        Server.Instance.Init(new ClipboardServices(), true);
        StatRptMobile.Instance.ReportStateChanged += (s, e) => states.Add(e);
        Settings.Instance.LoadSettings(settings ?? Gateways(Config(gateway.PortOf(TransportProtocols.TCP), secret)));
        ServerMgr.Instance.SetNetworkNameTemplate(Settings.Instance.StationName);
        Server.Instance.Start();
    }

    // The StatRptMobile states up to and with the first of that state.
    private List<StatRptMobile.StateEventArgs> StatesUntil(StatRptMobile.State last)
    {
        var seen = new List<StatRptMobile.StateEventArgs>();
        while (seen.Count == 0 || seen[^1].State != last)
            seen.Add(states.TryTake(out var e, Limit) ? e : throw new TimeoutException("no StatRptMobile " + last));
        return seen;
    }

    private async Task<Gateway.GatewayConnection> Connected()
    {
        StartHost(Secret);
        return await connected.Task.WaitAsync(Limit);
    }

    private static async Task<(int Result, object[] Reply)> Call(Gateway.GatewayConnection c, string function, params string[] args) =>
        await Task.Run(() => c.Call(function, args)).WaitAsync(Limit);

    public void Dispose()
    {
        if (!stopped)
            Server.Instance.Stop();
        // A stopped server is not started again: the next host gets new ones, as MobileHost's stop does.
        Server.ResetInstance();
        StatRptMobile.ResetInstance();
        gateway.Stop();
        File.Delete(file);
    }

    [Fact]
    public async Task ControlConnection_ComesUp_AndStatRptMobileReachesConnect()
    {
        await Connected();
        Assert.Equal(new[] { StatRptMobile.State.Listen, StatRptMobile.State.Wait, StatRptMobile.State.Connect },
            StatesUntil(StatRptMobile.State.Connect).ConvertAll(e => e.State));
    }

    [Fact]
    public async Task HostRpcs_AreAnswered()
    {
        Gateway.GatewayConnection c = await Connected();
        var stopAsked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var reported = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Server.Instance.StopHostInstance += (s, e) => stopAsked.TrySetResult();
        gateway.StatusReported += g => reported.TrySetResult();

        var (rc, reply) = await Call(c, "GetWorkstationID");
        Assert.Equal((int)ReturnValue.Success, rc);
        Guid.ParseExact((string)reply[0], "B");
        foreach (string[] call in new[] {
            new[] { "SetAppName", "viewer" }, new[] { "ReEvaluateSecurityModel" }, new[] { "MarkHostStatusProcessComplete", "1", "0", "0" },
            new[] { "MarkAsGWSControlConnection" }, new[] { "EnableNotifications", "1", "1" }, new[] { "EnableChangeNotifications", "1", "1", "gw", "0" },
            new[] { "TestGatewayConnection", "TCP:" + gateway.PortOf(TransportProtocols.TCP), "gw" },
            new[] { "ResendHostStatusToGateways" }, new[] { "StopHostInstance" } })
            Assert.True((int)ReturnValue.Success == (await Call(c, call[0], call[1..])).Result, call[0]);
        // No screen session runs, so there is nothing to terminate, pause or resume.
        Assert.Equal((int)ReturnValue.ConnectionClosed, (await Call(c, "TerminateConnection")).Result);
        Assert.Equal((int)ReturnValue.ConnectionClosed, (await Call(c, "PauseScreenCapture", "1", "agent", "0", "5")).Result);
        Assert.Equal((int)ReturnValue.ConnectionClosed, (await Call(c, "ResumeScreenCapture")).Result);
        await reported.Task.WaitAsync(Limit);
        await stopAsked.Task.WaitAsync(Limit);
    }

    [Fact]
    public async Task SessionRequest_cMP4_AnswersNotLicensed()
    {
        Gateway.GatewayConnection c = await Connected();
        Assert.Equal((int)ReturnValue.CAP_E_USE_NOT_LICENSED, await Task.Run(() => c.RequestSession("cMP4")).WaitAsync(Limit));
        var (rc, reply) = await Call(c, "RequestReverseConnectEx", "2", "cMP4");
        Assert.Equal(((int)ReturnValue.CAP_E_USE_NOT_LICENSED, (int)ReturnValue.CAP_E_USE_NOT_LICENSED), (rc, (int)reply[0]));
    }

    [Fact]
    public async Task WrongSharedSecret_FailsAndIsReported()
    {
        var failed = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        gateway.ConnectionFailed += (c, hr) => failed.TrySetResult(hr);
        StartHost("wrong");
        Assert.Equal(ConnectionNegotiatorMediumHandler.E_ACCESSDENIED, await failed.Task.WaitAsync(Limit));
        Exception error = StatesUntil(StatRptMobile.State.Die)[^1].Error;
        Assert.Equal((ConnectionNegotiatorMediumHandler.E_ACCESSDENIED, "Credentials denied"), (error.HResult, error.Message));
        Assert.Equal(ConnectionNegotiatorMediumHandler.E_ACCESSDENIED, Settings.Instance.GatewayConfigs[0].LastStatus);
        Assert.Equal(StatusReportingModuleState.error, Status.Instance.StatusReportingState);
        Assert.False(connected.Task.IsCompleted);
    }

    // The first gateway down: the host waits and connects to the next; the next status pass retries
    // the down gateway, and its failure leaves the state at Connect.
    [Fact]
    public async Task FirstGatewayDown_WaitsAndConnectsToTheNext_ItsRetryLeavesConnect()
    {
        StartHost(null, Gateways(Config(TransportTests.ClosedPort(), Secret, more: @",""name"":""Sales gateway"",""address"":""gw.test"""), Config(gateway.PortOf(TransportProtocols.TCP), Secret)));
        Gateway.GatewayConnection c = await connected.Task.WaitAsync(Limit);
        Assert.DoesNotContain(StatRptMobile.State.Die, StatesUntil(StatRptMobile.State.Connect).ConvertAll(e => e.State));
        GatewayConfig down = Settings.Instance.GatewayConfigs[0];
        Assert.Equal(("Sales gateway", "gw.test"), (down.Name, down.Address));   // resolving it kept its saved name and address
        var retried = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ServerMgr.ReverseConnectionErrorHandler onError = (h, e) => retried.TrySetResult();
        ServerMgr.Instance.ReverseConnectionError += onError;
        try
        {
            Assert.Equal((int)ReturnValue.Success, (await Call(c, "ResendHostStatusToGateways")).Result);
            await retried.Task.WaitAsync(Limit);
        }
        finally
        {
            ServerMgr.Instance.ReverseConnectionError -= onError;
        }
        Assert.Empty(states);
    }

    [Fact]
    public async Task GatewaySetsStationName_NextStatusReportCarriesIt()
    {
        var reported = new BlockingCollection<string>();
        gateway.StatusReported += g => reported.Add(g.Host);
        Gateway.GatewayConnection c = await Connected();
        Assert.Equal("phone", c.Host);   // an unset station name is the device's own

        var record = new Proxy.Mono.Utility.PrxCom.Record();
        record.AddField(0, "Sales phone");   // hostsettings' field 0: stationname
        Assert.Equal(0, await Task.Run(() => c.SetRecord("hostsettings", record)).WaitAsync(Limit));
        Assert.Equal((int)ReturnValue.Success, (await Call(c, "ResendHostStatusToGateways")).Result);
        string host = null;
        while (host != "Sales phone")
            Assert.True(reported.TryTake(out host, Limit), "no status report with the new name");
    }

    [Theory]
    [InlineData(TransportProtocols.SSL)]
    [InlineData(TransportProtocols.WSS)]
    public void SelfSignedCertificate_RefusedByDefault_AcceptedWhileTheCertErrorActionAccepts(TransportProtocols protocol)
    {
        gateway.Stop(); // only this test needs a certificate: its gateway listens with one
        gateway = Gateway.Program.Start(new[] { "--settings", file, "--listen", protocol + ":0" }, TextWriter.Null);
        var controls = new BlockingCollection<Gateway.GatewayConnection>();
        gateway.ControlConnected += controls.Add;
        int port = gateway.PortOf(protocol);

        StartHost(null, Gateways(Config(port, Secret, protocol.ToString())));
        var refused = Assert.IsType<UntrustedCertificateException>(StatesUntil(StatRptMobile.State.Die)[^1].Error);
        Assert.Equal(refused.HResult, Settings.Instance.GatewayConfigs[0].LastStatus);
        Server.Instance.Stop();

        StartHost(null, Gateways(Config(port, Secret, protocol.ToString(), @",""certerror"":{""action"":2}")));
        Assert.True(controls.TryTake(out _, Limit));
        Server.Instance.Stop();

        // The next start, with the settings as they were saved, is still accepted.
        StartHost(null, Settings.Instance.SaveSettings());
        Assert.True(controls.TryTake(out _, Limit));
    }

    [Fact]
    public async Task Stop_EndsTheControlConnection_AndRaisesExitInstance()
    {
        Gateway.GatewayConnection c = await Connected();
        var ended = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        gateway.Disconnected += (g, hr) => { if (g == c) ended.TrySetResult(hr); };
        Server.Instance.ExitInstance += (s, e) => exited.TrySetResult();
        stopped = true;
        Task stopping = Task.Run(Server.Instance.Stop);
        await exited.Task.WaitAsync(Limit);
        await stopping;
        Assert.Equal(0, await ended.Task.WaitAsync(Limit));
        Assert.Equal(StatRptMobile.State.Unknown, StatesUntil(StatRptMobile.State.Unknown)[^1].State);
    }
}
}
