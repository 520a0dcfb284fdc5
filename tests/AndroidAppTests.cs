using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using AndroidStandIn;
using BrideNor;
using BrideNor.Droid;
using BrideNor.Interfaces;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Common.MediaDataStream;
using Proxy.Mono.Transport.PrxNetClient;
using Xunit;
using PhSettings = Proxy.Mono.Host.PhSettings.Settings;

namespace Tests;

// The Android head (014) on the Android stand-in, started once for AndroidAppTests as its launcher
// starts it: MainApplication, then MainActivity with a proxyremotehost:// link to a stand-in
// gateway. The gateways run until the tests end; process-wide state the app sets is put back then.
public sealed class AndroidApp : IDisposable
{
    private readonly Action restore = Front.KeepProcessState();
    private readonly List<(Gateway.RunningGateway Gateway, string File)> gateways = new List<(Gateway.RunningGateway, string)>();
    private BlockingCollection<SharingState> states = new BlockingCollection<SharingState>();

    // The gateway the app shares with (the one last loaded); the launch link's gateway and what MainPage showed after the launch.
    public Gateway.RunningGateway Active;
    public readonly Gateway.RunningGateway Launched;
    public readonly (string Station, string ProtocolPort) Shown;

    public AndroidApp()
    {
        // As the front-end harness does, so that the settings stay the tests' whichever runs first.
        MobileHostTests.SetUpSettings(null);
        App.MDMConfigurationWasLoadedOnThisLaunch = false;
        Active = Launched = NewGateway();
        AndroidSystem.StartApplication(typeof(MainApplication).Assembly);
        Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IDependencyService>(Microsoft.Maui.MauiApplication.Current.Services)
            .GetScreenSharingServices().CurrentSharingStateSummary += (s, e) => states.Add(e.Summary.LastState);
        AndroidSystem.Launch(new Intent(Intent.ActionView, Link(Active)));
        Front.Until(() => Home() != null && Text("active_gateway_protocol_port").StartsWith("TCP "));
        Shown = (Text("active_gateway"), Text("active_gateway_protocol_port"));
        // The link also asks to share; the consent dialog refuses by default.
        Saw(SharingState.UserDidntAllowScreenSharing);
    }

    public static Android.Net.Uri Link(Gateway.RunningGateway gateway) => Android.Net.Uri.Parse("proxyremotehost://share?hod=" + Uri.EscapeDataString(gateway.SettingsUrl));

    // Starts a stand-in gateway on a free loopback port, stopped when the tests end.
    public Gateway.RunningGateway NewGateway()
    {
        string file = Path.Combine(Path.GetTempPath(), "android-gw-" + Guid.NewGuid().ToString("N") + ".json");
        Gateway.RunningGateway gateway = MobileHostTests.StartGateway(file);
        gateways.Add((gateway, file));
        return gateway;
    }

    public static MainPage Home() => (Microsoft.Maui.MauiApplication.Current?.Application as Microsoft.Maui.Controls.Application)?.Windows.FirstOrDefault()?.Page is NavigationPage { CurrentPage: MainPage page } ? page : null;

    public static string Text(string name) => AndroidSystem.Run(() => Front.Find<Label>(Home(), name).Text);

    public static T StartButton<T>(Func<Button, T> read) => AndroidSystem.Run(() => read(Front.Find<Button>(Home(), "start_sharing")));

    // The sharing states reported from now on.
    public void Watch() => states = new BlockingCollection<SharingState>();

    // Whether the state comes among the states reported, waiting for each at most the given time.
    public bool Saw(SharingState state, int seconds = 20)
    {
        for (SharingState s; states.TryTake(out s, TimeSpan.FromSeconds(seconds));)
            if (s == state)
                return true;
        return false;
    }

    public void Dispose()
    {
        foreach (var (gateway, file) in gateways)
        {
            gateway.Stop();
            File.Delete(file);
        }
        restore();
        PhSettings.Instance.GatewayConfigs.Clear();
        MobileHostTests.Settings.Values.Clear();
    }
}

// Each test does one job on the running app (AndroidApp) and leaves the service stopped.
[Collection("MobileSettings")]
public class AndroidAppTests : IClassFixture<AndroidApp>
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);
    private readonly AndroidApp app;

    public AndroidAppTests(AndroidApp app)
    {
        this.app = app;
        app.Watch();
    }

    private static void Click() => AndroidApp.StartButton(b => { b.SendClicked(); return 0; });

    // The user starts sharing and consents; the service reaches the active gateway.
    private void StartSharing()
    {
        AndroidSystem.CaptureConsent = Result.Ok;
        Front.Until(() => AndroidApp.StartButton(b => b.IsEnabled));
        Click();
        Assert.True(app.Saw(SharingState.ReverseConnectionEstablished));
    }

    // The user stops sharing with the start button, now Stop sharing.
    private void StopSharing()
    {
        Front.Until(() => AndroidApp.StartButton(b => b.Text) == "Stop sharing");
        Click();
        Assert.True(app.Saw(SharingState.ServiceStopped));
        Front.Until(() => AndroidSystem.Notifications.Count == 0);
    }

    [Fact]
    public void LaunchLink_LoadsItsGateway()
    {
        Assert.Equal(("127.0.0.1", "TCP " + app.Launched.PortOf(TransportProtocols.TCP)), app.Shown);
    }

    [Fact]
    public void RefusedConsent_SharesNothing()
    {
        AndroidSystem.CaptureConsent = Result.Canceled;
        Front.Until(() => AndroidApp.StartButton(b => b.IsEnabled));
        Click();
        Assert.True(app.Saw(SharingState.UserDidntAllowScreenSharing));
        Front.Until(() => AndroidApp.Text("status") == "DISCONNECTED");
        Assert.Empty(AndroidSystem.Notifications);
    }

    // The user consents: the foreground service starts with its notification and connects.
    [Fact]
    public void Consent_StartsTheServiceAndConnects()
    {
        try
        {
            StartSharing();
            Front.Until(() => AndroidSystem.Notifications.Count == 1);
            Front.Until(() => AndroidApp.Text("status") == "CONNECTED");
        }
        finally
        {
            StopSharing();
        }
    }

    [Fact]
    public void NotificationStop_StopsTheService()
    {
        StartSharing();
        Notification shown = AndroidSystem.Notifications.Values.Single();
        shown.Actions.Single().ActionIntent.Send();
        Assert.True(app.Saw(SharingState.ServiceStopped));
        Front.Until(() => AndroidSystem.Notifications.Count == 0);
    }

    [Fact]
    public void StopButton_StopsTheService()
    {
        StartSharing();
        StopSharing();
        Assert.Equal("Start sharing", AndroidApp.StartButton(b => b.Text));
    }

    // A link arriving while the app runs (OnNewIntent) loads its gateway and starts sharing with it.
    [Fact]
    public async Task NewLink_LoadsItsGatewayAndSharesWithIt()
    {
        Gateway.RunningGateway gateway = app.NewGateway();
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        gateway.ControlConnected += c => connected.TrySetResult();
        AndroidSystem.CaptureConsent = Result.Ok;
        AndroidSystem.Launch(new Intent(Intent.ActionView, AndroidApp.Link(gateway)));
        Front.Until(() => AndroidApp.Text("active_gateway_protocol_port") == "TCP " + gateway.PortOf(TransportProtocols.TCP));
        app.Active = gateway;
        try
        {
            Assert.True(app.Saw(SharingState.ReverseConnectionEstablished));
            await connected.Task.WaitAsync(Limit);
        }
        finally
        {
            StopSharing();
        }
    }

    // MDM restrictions pushed while the app runs load the gateway they name.
    [Fact]
    public void MdmRestrictions_LoadTheirGateway()
    {
        Gateway.RunningGateway gateway = app.NewGateway();
        var mdm = new Android.OS.Bundle();
        mdm.PutString(MDMConfiguration.EXTERNAL_SETTINGS_URL, AndroidApp.Link(gateway).ToString());
        AndroidSystem.Restrictions = mdm;
        try
        {
            Front.Until(() => AndroidApp.Text("active_gateway_protocol_port") == "TCP " + gateway.PortOf(TransportProtocols.TCP));
            app.Active = gateway;
        }
        finally
        {
            AndroidSystem.Restrictions = new Android.OS.Bundle();
        }
    }

    // With nobody connecting, the auto-stop timer (in minutes) stops the service.
    [Fact]
    public void NobodyConnects_AutoStopStopsTheService()
    {
        BrideNor.Host.MobileSettings settings = BrideNor.Host.MobileHost.MobileSettingsInstance;
        int after = settings.DisconnectIfNobodyConnectsAfter;
        settings.DisconnectIfNobodyConnectsAfter = 1;
        try
        {
            StartSharing();
            Assert.True(app.Saw(SharingState.ServiceStopped, 120));
        }
        finally
        {
            settings.DisconnectIfNobodyConnectsAfter = after;
        }
    }

    // The user opens Settings from MainPage, from it the Logging page, and shares the logs.
    [Fact]
    public void SettingsAndLoggingOpenFromMainPage_ShareLogsSharesTheArchive()
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        try
        {
            Assert.Equal(DevicePlatform.Android, DeviceInfo.Platform);
            Open<BrideNor.Settings>("Settings");
            Open<Settings_Logging>("Logging");

            // "Share logs": the share sheet shows the archive of the logs, and the request completes.
            Console.SetOut(TextWriter.Synchronized(output));
            AndroidSystem.Run(() => Front.Tap(Top(), "ShareLogs"));
            string shared = Regex.Match(output.ToString(), @"\[share\] Sharing Log Files Archive: (.+\.zip)").Groups[1].Value;
            using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(shared))
                Assert.NotEmpty(zip.Entries);
            Assert.IsType<Settings_Logging>(AndroidSystem.Run(Top));
        }
        finally
        {
            Console.SetOut(console);
            AndroidSystem.Run(() => Top().Navigation.PopToRootAsync());
            Front.Until(() => AndroidApp.Home() != null);
        }
    }

    private static Page Top() => ((NavigationPage)((Microsoft.Maui.Controls.Application)Microsoft.Maui.MauiApplication.Current.Application).Windows[0].Page).CurrentPage;

    // Taps a toolbar item or table cell on the top page and returns the page it opened.
    private static T Open<T>(string tap) where T : Page
    {
        AndroidSystem.Run(() => Front.Tap(Top(), tap));
        Front.Until(() => AndroidSystem.Run(Top) is T);
        return (T)AndroidSystem.Run(Top);
    }

    // Behind the licence check: a session started as RequestReverseConnect does once its check has
    // passed carries the stand-in screen, encoded by the service's MediaCodec at the Settings
    // bitrate, to the gateway's viewer; the viewer leaving stops the capture and the status leaves SHARING.
    [Fact]
    public async Task SessionBehindLicenceCheck_SendsScreenAtSettingsBitrate_ViewerLeavingStopsCapture()
    {
        BrideNor.Host.MobileSettings settings = BrideNor.Host.MobileHost.MobileSettingsInstance;
        var video = settings.VideoSettings;
        settings.VideoSettings = new BrideNor.Host.VideoSettings(BrideNor.Host.VideoBitrate.Bitrate1_2Mbps);
        var media = new BlockingCollection<(Gateway.GatewayConnection Session, MediaPacket Packet)>();
        Action<Gateway.GatewayConnection, MediaPacket> onMedia = (c, m) => media.Add((c, m));
        Gateway.RunningGateway gateway = app.Active;
        gateway.SessionMedia += onMedia;
        try
        {
            StartSharing();
            Assert.True(await Task.Run(() => MobileHostTests.StartSessionBehindLicenceCheck(1)).WaitAsync(TimeSpan.FromSeconds(40)));
            (Gateway.GatewayConnection session, MediaPacket first) = media.Take(new CancellationTokenSource(Limit).Token);
            Assert.Equal(("rev-cMP4", 1080, 2340), (session.Application, ((PacketVideoDescriptor)first).Width, ((PacketVideoDescriptor)first).Height));
            PacketVideoData Frame() => (media.Take(new CancellationTokenSource(Limit).Token).Packet switch { PacketVideoDataBatch b => b.Packets, var p => new[] { (PacketVideoData)p } })
                .FirstOrDefault(f => (f.Flags & PacketVideoData.MediaFlags.CodecConfig) == 0) ?? Frame();
            PacketVideoData key = Frame(), next = Frame();
            Assert.Equal((PacketVideoData.MediaFlags.KeyFrame, 0), (key.Flags, (int)next.Flags));
            Assert.Equal((1200000 / 8 / 30, 1200000 / 8 / 30), (key.Data.Count, next.Data.Count));
            Front.Until(() => AndroidApp.Text("status") == "SHARING");
            Assert.True(AndroidSystem.Capturing);

            session.Close();
            Front.Until(() => AndroidApp.Text("status") == "CONNECTED");
            Front.Until(() => !AndroidSystem.Capturing);
            StopSharing();
        }
        finally
        {
            gateway.SessionMedia -= onMedia;
            settings.VideoSettings = video;
            AndroidSystem.CaptureConsent = Result.Canceled;
        }
    }
}
