using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BrideNor.Host;
using BrideNor.Interfaces;
using BrideNor.iOS.Remote;
using Foundation;
using IOSStandIn;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Common.MediaDataStream;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using ReplayKit;
using Xunit;
using AppPlatform = BrideNor.iOS.Common.PlatformServices_iOS;

namespace Tests;

// The broadcast extension (001) as its launcher drives it (IOSStandIn.BroadcastExtension.Run), with
// the stand-in gateway on loopback, and the app reading what it saves; the setup screen (010).
// Process-wide state the extension sets (config, platform info and log handlers) is put back.
[Collection("MobileSettings")]
public class ExtensionTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

    private static readonly AppPlatform App = new AppPlatform();

    // Keeps what the extension changes process-wide, on a device directory of its own; the action puts it back.
    private static Action Keep()
    {
        Action restore = Front.KeepProcessState();
        IOSSystem.Home = Path.Combine(Path.GetTempPath(), "ios-ext-" + Guid.NewGuid().ToString("N"));
        return restore;
    }

    // Runs the test with a stand-in gateway on loopback, given with its first control connection,
    // and the process state kept (Keep); the gateway stops and the state is put back after it.
    private static async Task WithGateway(Func<Gateway.RunningGateway, Task<Gateway.GatewayConnection>, Task> test)
    {
        string file = Path.Combine(Path.GetTempPath(), "ext-gw-" + Guid.NewGuid().ToString("N") + ".json");
        Gateway.RunningGateway gateway = MobileHostTests.StartGateway(file);
        var connected = new TaskCompletionSource<Gateway.GatewayConnection>(TaskCreationOptions.RunContinuationsAsynchronously);
        gateway.ControlConnected += c => connected.TrySetResult(c);
        Action restore = Keep();
        try
        {
            await test(gateway, connected.Task);
        }
        finally
        {
            restore();
            gateway.Stop();
            File.Delete(file);
        }
    }

    // Runs a broadcast with the given gateway settings (null: none) until check returns, then stops
    // it as the user does (userStops) or leaves it to finish itself; returns what it finished with.
    private static async Task<(NSError Result, int Finishes)> Broadcast(string settingsJson, Func<SampleHandler, Task> check, bool userStops)
    {
        MobileHostTests.SetUpSettings(settingsJson);
        var handler = new SampleHandler();
        int finishes = 0;
        handler.FinishRequested += e => Interlocked.Increment(ref finishes);
        using var stop = new ManualResetEvent(false);
        try
        {
            Task<NSError> run = Task.Run(() => BroadcastExtension.Run(handler, stop));
            await check(handler);
            if (userStops)
                stop.Set();
            NSError result = await run.WaitAsync(Limit);
            return (result, finishes);
        }
        finally
        {
            stop.Set();
        }
    }

    private static void AppShows(SharingState state) =>
        Assert.True(SpinWait.SpinUntil(() => App.SharingState == state, Limit), App.SharingState.ToString());

    // The user stops a broadcast that has connected: BroadcastFinished stops the host; the system's
    // end needs no finish request.
    [Fact]
    public Task Broadcast_Connects_UserStopStopsTheHostWithoutFinishRequest() => WithGateway(async (gateway, connected) =>
    {
        var (result, finishes) = await Broadcast(MobileHostTests.Gateways(gateway.PortOf(TransportProtocols.TCP)), async handler =>
        {
            await connected.WaitAsync(Limit);
            AppShows(SharingState.ReverseConnectionEstablished);
        }, userStops: true);
        Assert.Equal((null, 0), (result, finishes));
        AppShows(SharingState.ServiceStopped);
    });

    // Nobody connects: the stop-after timer stops the host and finishes the broadcast once.
    [Fact]
    public Task Broadcast_NobodyConnects_StopAfterTimerStopsTheHostAndFinishesOnce() => WithGateway(async (gateway, connected) =>
    {
        var (result, finishes) = await Broadcast(MobileHostTests.Gateways(gateway.PortOf(TransportProtocols.TCP)), handler =>
        {
            AppShows(SharingState.ReverseConnectionEstablished);
            System.Timers.Timer timer = null;
            Assert.True(SpinWait.SpinUntil(() => (timer = (System.Timers.Timer)typeof(SampleHandler).GetProperty("StopSharingAfterTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(handler)) != null, Limit));
            timer.Interval = 50; // minutes in the settings: made short here
            return Task.CompletedTask;
        }, userStops: false);
        Assert.Equal(("", 1), (result.LocalizedDescription, finishes));
        AppShows(SharingState.ServiceStopped);
    });

    // Behind the licence check: a session started as RequestReverseConnect does once its check has
    // passed carries the broadcast's screen, encoded from SampleHandler's sample buffers through
    // VideoCompressionSession, to the gateway's viewer; the viewer leaving stops the encoding and
    // the app's status leaves SHARING.
    [Fact]
    public Task SessionBehindLicenceCheck_SendsBroadcastScreen_ViewerLeavingStopsEncoding() => WithGateway(async (gateway, connected) =>
    {
        var media = new BlockingCollection<(Gateway.GatewayConnection Session, MediaPacket Packet)>();
        gateway.SessionMedia += (c, m) => media.Add((c, m));
        await Broadcast(MobileHostTests.Gateways(gateway.PortOf(TransportProtocols.TCP)), async handler =>
        {
            await connected.WaitAsync(Limit);
            Assert.True(await Task.Run(() => MobileHostTests.StartSessionBehindLicenceCheck(1)).WaitAsync(TimeSpan.FromSeconds(40)));
            (Gateway.GatewayConnection session, MediaPacket first) = media.Take(new CancellationTokenSource(Limit).Token);
            Assert.Equal(("rev-cMP4", 180, 320), (session.Application, ((PacketVideoDescriptor)first).Width, ((PacketVideoDescriptor)first).Height));
            var key = (PacketVideoData)media.Take(new CancellationTokenSource(Limit).Token).Packet;
            // The stand-in screen's 180x320 32BGRA bytes, after a start code and the NAL header.
            Assert.Equal((PacketVideoData.MediaFlags.KeyFrame, 4 + 1 + 180 * 320 * 4), (key.Flags, key.Data.Count));
            AppShows(SharingState.SharingStarted);
            Assert.True(IOSSystem.Compressing);

            session.Close();
            AppShows(SharingState.SharingStopped);
            Assert.True(SpinWait.SpinUntil(() => !IOSSystem.Compressing, Limit));
        }, userStops: true);
    });

    // Once the user has stopped the broadcast, the extension's process has saved ServiceStopped, and
    // its log file ends with the host's stop and that saved state, however little of the log's
    // buffer they fill.
    [Fact]
    public Task Launcher_UserStops_ServiceStoppedSavedAndLogEndsWithIt() => WithGateway(async (gateway, connected) =>
    {
        Process extension = null;
        try
        {
            var suite = new NSUserDefaults(AppPlatform.SharedSuiteName, NSUserDefaultsType.SuiteName);
            suite.SetString(WebUtility.UrlEncode(MobileHostTests.Gateways(gateway.PortOf(TransportProtocols.TCP))), "settings");
            suite.SetString(ulong.MaxValue.ToString(), "logFlags");
            var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "BrideNor.iOS.Remote.dll") }, RedirectStandardInput = true };
            start.Environment["IOS_DEVICE_HOME"] = IOSSystem.Home;
            extension = Process.Start(start);
            await connected.WaitAsync(Limit);
            extension.StandardInput.WriteLine("stop");
            await extension.WaitForExitAsync().WaitAsync(Limit);
            Assert.Equal(nameof(SharingState.ServiceStopped), suite.StringForKey(AppPlatform.SharingStateKey));
            string log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(IOSSystem.Home, "Documents", "ProxyDiagnosticLogs"), "mhodextension_log-*")));
            Assert.Matches(@"(?s)::Host_HostStopped\n.*SaveLastSharingStateSummary JSON: \{""LastState"":" + (int)SharingState.ServiceStopped + @",.*\n$", log);
        }
        finally
        {
            if (extension is { HasExited: false })
                extension.Kill();
        }
    });

    [Fact]
    public async Task Broadcast_WithoutGateway_FinishesWithMissingGatewayError()
    {
        Action restore = Keep();
        try
        {
            var (result, finishes) = await Broadcast(null, handler => Task.CompletedTask, userStops: false);
            Assert.Equal((new MissingGatewayConfiguration().Message, 1), (result.LocalizedDescription, finishes));
            AppShows(SharingState.Error);
            Assert.Equal(new MissingGatewayConfiguration().Message, App.SharingError);
        }
        finally
        {
            restore();
            // The host was set up before the check: the next host gets new ones.
            Server.ResetInstance();
            StatRptMobile.ResetInstance();
        }
    }

    // The setup screen as ReplayKit shows it (its launcher, another process): finishing completes the
    // request with a broadcast configuration; cancelling answers the cancel error.
    [Fact]
    public async Task SetupLauncher_FinishCompletesTheRequest_CancelAnswersCancelError()
    {
        async Task<string> Setup(string answer)
        {
            var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "BrideNor.iOS.RemoteUI.dll") }, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["IOS_DEVICE_HOME"] = Path.Combine(Path.GetTempPath(), "ios-setup-" + Guid.NewGuid().ToString("N"));
            using Process setup = Process.Start(start);
            setup.StandardInput.WriteLine(answer);
            return await setup.StandardOutput.ReadToEndAsync().WaitAsync(Limit);
        }
        Assert.Contains("Broadcast setup finished: RPBroadcastConfiguration, setup info: none", await Setup("finish"));
        Assert.Contains("Broadcast setup cancelled: BroadcastSetupCancelDomain -1", await Setup("cancel"));
    }
}
