using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using AndroidStandIn;
using BrideNor;
using BrideNor.Droid;
using BrideNor.Interfaces;
using Microsoft.Maui.Controls;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Common.MediaDataStream;
using Proxy.Mono.Transport.PrxNetClient;
using Xunit;
using PhSettings = Proxy.Mono.Host.PhSettings.Settings;

namespace Tests;

// The Android head (014) on the Android stand-in, started as its launcher does: MainApplication,
// then MainActivity with the proxyremotehost:// link. Process-wide state the app sets is put back.
[Collection("MobileSettings")]
public class AndroidAppTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task LinkLoadsGateway_RefusedConsentIsNotShared_ConsentSharesWithGateway_NotificationStopStops_NewLinkLoadsGateway_StopButtonStops_MdmLoadsGateway_AutoStopStops()
    {
        Action restore = Front.KeepProcessState();
        // As the front-end harness does, so that the settings stay the tests' whichever runs first.
        MobileHostTests.SetUpSettings(null);
        App.MDMConfigurationWasLoadedOnThisLaunch = false;
        string file = Path.Combine(Path.GetTempPath(), "android-gw-" + Guid.NewGuid().ToString("N") + ".json");
        string file2 = file + ".2.json";
        Gateway.RunningGateway gateway2 = null;
        Gateway.RunningGateway gateway = MobileHostTests.StartGateway(file);
        var connected = new TaskCompletionSource<Gateway.GatewayConnection>(TaskCreationOptions.RunContinuationsAsynchronously);
        gateway.ControlConnected += c => connected.TrySetResult(c);
        try
        {
            int port = gateway.PortOf(TransportProtocols.TCP);
            AndroidSystem.StartApplication(typeof(MainApplication).Assembly);
            AndroidSystem.Launch(new Intent(Intent.ActionView, Android.Net.Uri.Parse("proxyremotehost://share?hod=" + Uri.EscapeDataString(gateway.SettingsUrl))));
            string Text(string name) => AndroidSystem.Run(() => Front.Find<Label>(Main(), name).Text);
            Front.Until(() => Main() != null && Text("active_gateway_protocol_port") == "TCP " + port);
            Assert.Equal("127.0.0.1", Text("active_gateway"));

            var states = new BlockingCollection<SharingState>();
            Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IDependencyService>(Microsoft.Maui.MauiApplication.Current.Services).GetScreenSharingServices().CurrentSharingStateSummary += (s, e) => states.Add(e.Summary.LastState);
            bool Saw(SharingState state, int seconds = 20) { for (SharingState s; states.TryTake(out s, TimeSpan.FromSeconds(seconds));) if (s == state) return true; return false; }

            // A refused consent: not shared, no service.
            AndroidSystem.CaptureConsent = Result.Canceled;
            AndroidSystem.Run(() => Front.Find<Button>(Main(), "start_sharing").SendClicked());
            Assert.True(Saw(SharingState.UserDidntAllowScreenSharing));
            Front.Until(() => Text("status") == "DISCONNECTED");
            Assert.Empty(AndroidSystem.Notifications);

            // Consent: the foreground service with its notification, the control connection, cMP4 refused unlicensed.
            AndroidSystem.CaptureConsent = Result.Ok;
            Front.Until(() => AndroidSystem.Run(() => Front.Find<Button>(Main(), "start_sharing").IsEnabled));
            AndroidSystem.Run(() => Front.Find<Button>(Main(), "start_sharing").SendClicked());
            Front.Until(() => AndroidSystem.Notifications.Count == 1);
            Gateway.GatewayConnection connection = await connected.Task.WaitAsync(Limit);
            Assert.True(Saw(SharingState.ReverseConnectionEstablished));
            Front.Until(() => Text("status") == "CONNECTED");
            Assert.Equal((int)Proxy.Mono.Transport.MsgServer.ReturnValue.CAP_E_USE_NOT_LICENSED, await Task.Run(() => connection.RequestSession("cMP4")).WaitAsync(Limit));

            // The notification's stop action stops the service.
            Notification shown = AndroidSystem.Notifications.Values.Single();
            shown.Actions.Single().ActionIntent.Send();
            Assert.True(Saw(SharingState.ServiceStopped));
            Front.Until(() => AndroidSystem.Notifications.Count == 0);

            // A link arriving while the app runs (OnNewIntent) loads a second gateway's settings.
            gateway2 = MobileHostTests.StartGateway(file2);
            int port2 = gateway2.PortOf(TransportProtocols.TCP);
            AndroidSystem.Launch(new Intent(Intent.ActionView, Android.Net.Uri.Parse("proxyremotehost://share?hod=" + Uri.EscapeDataString(gateway2.SettingsUrl))));
            Front.Until(() => Text("active_gateway_protocol_port") == "TCP " + port2);

            // The link starts sharing with it (consent given); the start button, now Stop sharing, stops the service.
            Assert.True(Saw(SharingState.ReverseConnectionEstablished));
            Front.Until(() => AndroidSystem.Run(() => Front.Find<Button>(Main(), "start_sharing").Text) == "Stop sharing");
            AndroidSystem.Run(() => Front.Find<Button>(Main(), "start_sharing").SendClicked());
            Assert.True(Saw(SharingState.ServiceStopped));
            Front.Until(() => AndroidSystem.Notifications.Count == 0);

            // MDM restrictions pushed while the app runs load the first gateway's settings.
            var mdm = new Android.OS.Bundle();
            mdm.PutString(MDMConfiguration.EXTERNAL_SETTINGS_URL, "proxyremotehost://share?hod=" + Uri.EscapeDataString(gateway.SettingsUrl));
            AndroidSystem.Restrictions = mdm;
            Front.Until(() => Text("active_gateway_protocol_port") == "TCP " + port);

            // With nobody connecting, the auto-stop timer (in minutes) stops the service.
            BrideNor.Host.MobileHost.MobileSettingsInstance.DisconnectIfNobodyConnectsAfter = 1;
            Front.Until(() => AndroidSystem.Run(() => Front.Find<Button>(Main(), "start_sharing").IsEnabled));
            AndroidSystem.Run(() => Front.Find<Button>(Main(), "start_sharing").SendClicked());
            Assert.True(Saw(SharingState.ReverseConnectionEstablished));
            var started = System.Diagnostics.Stopwatch.StartNew();
            Assert.True(Saw(SharingState.ServiceStopped, 90));
            Assert.InRange(started.Elapsed.TotalSeconds, 50, 90);
        }
        finally
        {
            gateway2?.Stop();
            File.Delete(file2);
            gateway.Stop();
            File.Delete(file);
            restore();
            PhSettings.Instance.GatewayConfigs.Clear();
            MobileHostTests.Settings.Values.Clear();
        }
    }

    // Behind the licence check: a session started as RequestReverseConnect does once its check has
    // passed carries the stand-in screen, encoded by the service's MediaCodec at the Settings
    // bitrate, to the gateway's viewer; the viewer leaving stops the capture and the status leaves SHARING.
    [Fact]
    public async Task SessionBehindLicenceCheck_SendsScreenAtSettingsBitrate_ViewerLeavingStopsCapture()
    {
        Action restore = Front.KeepProcessState();
        MobileHostTests.SetUpSettings(null);
        BrideNor.Host.MobileHost.MobileSettingsInstance.VideoSettings = new BrideNor.Host.VideoSettings(BrideNor.Host.VideoBitrate.Bitrate1_2Mbps);
        App.MDMConfigurationWasLoadedOnThisLaunch = false;
        string file = Path.Combine(Path.GetTempPath(), "android-session-" + Guid.NewGuid().ToString("N") + ".json");
        Gateway.RunningGateway gateway = MobileHostTests.StartGateway(file);
        var connected = new TaskCompletionSource<Gateway.GatewayConnection>(TaskCreationOptions.RunContinuationsAsynchronously);
        gateway.ControlConnected += c => connected.TrySetResult(c);
        var media = new BlockingCollection<(Gateway.GatewayConnection Session, MediaPacket Packet)>();
        gateway.SessionMedia += (c, m) => media.Add((c, m));
        try
        {
            // The link starts sharing with the gateway it loads (consent given).
            AndroidSystem.CaptureConsent = Result.Ok;
            AndroidSystem.StartApplication(typeof(MainApplication).Assembly);
            AndroidSystem.Launch(new Intent(Intent.ActionView, Android.Net.Uri.Parse("proxyremotehost://share?hod=" + Uri.EscapeDataString(gateway.SettingsUrl))));
            string Text(string name) => AndroidSystem.Run(() => Front.Find<Label>(Main(), name).Text);
            await connected.Task.WaitAsync(Limit);
            Front.Until(() => Text("status") == "CONNECTED");

            Assert.True(await Task.Run(() => MobileHostTests.StartSessionBehindLicenceCheck(1)).WaitAsync(TimeSpan.FromSeconds(40)));
            (Gateway.GatewayConnection session, MediaPacket first) = media.Take(new CancellationTokenSource(Limit).Token);
            Assert.Equal(("rev-cMP4", 1080, 2340), (session.Application, ((PacketVideoDescriptor)first).Width, ((PacketVideoDescriptor)first).Height));
            PacketVideoData Frame() => (media.Take(new CancellationTokenSource(Limit).Token).Packet switch { PacketVideoDataBatch b => b.Packets, var p => new[] { (PacketVideoData)p } })
                .FirstOrDefault(f => (f.Flags & PacketVideoData.MediaFlags.CodecConfig) == 0) ?? Frame();
            PacketVideoData key = Frame(), next = Frame();
            Assert.Equal((PacketVideoData.MediaFlags.KeyFrame, 0), (key.Flags, (int)next.Flags));
            Assert.Equal((1200000 / 8 / 30, 1200000 / 8 / 30), (key.Data.Count, next.Data.Count));
            Front.Until(() => Text("status") == "SHARING");
            Assert.True(AndroidSystem.Capturing);

            session.Close();
            Front.Until(() => Text("status") == "CONNECTED");
            Front.Until(() => !AndroidSystem.Capturing);
            AndroidSystem.Run(() => Front.Find<Button>(Main(), "start_sharing").SendClicked());
            Front.Until(() => AndroidSystem.Notifications.Count == 0);
        }
        finally
        {
            AndroidSystem.CaptureConsent = Result.Canceled;
            gateway.Stop();
            File.Delete(file);
            restore();
            PhSettings.Instance.GatewayConfigs.Clear();
            MobileHostTests.Settings.Values.Clear();
        }
    }

    private static MainPage Main() => (Microsoft.Maui.MauiApplication.Current?.Application as Microsoft.Maui.Controls.Application)?.Windows.FirstOrDefault()?.Page is NavigationPage { CurrentPage: MainPage page } ? page : null;
}
