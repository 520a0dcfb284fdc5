using System;
using System.Linq;
using System.Net;
using System.Text;
using BrideNor;
using BrideNor.Host;
using BrideNor.Interfaces;
using Microsoft.Maui.Controls;
using Xunit;
using PhSettings = Proxy.Mono.Host.PhSettings.Settings;

namespace Tests
{
// The front end and MobileHostTests share the settings singletons and the platform's config with
// each other and PhServerTests (which resets them): they run alone.
[CollectionDefinition("MobileSettings", DisableParallelization = true)]
public class MobileSettingsCollection { }

// The front end's jobs through the pages as App creates them (harness: MauiHarness.cs).
[Collection("MobileSettings")]
public class FrontEndTests : IDisposable
{
    // Leaves no gateways behind for the other tests.
    public void Dispose()
    {
        PhSettings.Instance.GatewayConfigs.Clear();
        MobileHostTests.Settings.Values.Clear();
    }

    private static string Gateways(int port) => @"{""gatewayconfigs"":[{""stationspecifier"":""127.0.0.1"",""protocol"":""TCP"",""port"":" + port + @",""sharedsecret"":""s""}]}";
    private static string Share(string url) => "proxyremotehost://share?hod=" + Uri.EscapeDataString(url);
    private static string Saved => WebUtility.UrlDecode(MobileHostTests.Settings.Values["settings"]);
    private static string Text(Page page, string name) => Front.Find<Label>(page, name).Text;

    [Fact]
    public void MainPage_ShowsHostNameAndActiveGateway_OrNoGatewayWithStartDisabled()
    {
        Front front = Front.Start(null);
        Assert.StartsWith("No Gateway", Text(front.Main, "active_gateway"));
        Assert.False(Front.Find<Button>(front.Main, "start_sharing").IsEnabled);

        front = Front.Start(Gateways(2303));
        Assert.Equal(MobileHost.MobileSettingsInstance.NetworkName, Text(front.Main, "host_name"));
        Assert.Equal("127.0.0.1", Text(front.Main, "active_gateway"));
        Assert.Equal("TCP 2303", Text(front.Main, "active_gateway_protocol_port"));
        Assert.True(Front.Find<Button>(front.Main, "start_sharing").IsEnabled);
        Assert.Equal("DISCONNECTED", Text(front.Main, "status"));
    }

    // hod= downloads, hodsettings= carries the JSON: either is merged on top, saved, shown, and sharing starts.
    [Fact]
    public void InvocationUrl_HodOrHodsettings_MergesSavesShowsAndStartsSharing()
    {
        using var server = new JsonServer(Gateways(2304));
        Front front = Front.Start(Gateways(2303), p => p.InvocationUrl = Share(server.Url));
        Front.Until(() => Text(front.Main, "active_gateway_protocol_port") == "TCP 2304");
        Assert.Contains("2303", Saved);
        Assert.Contains("2304", Saved);
        Assert.Equal("Start ScreenSharing", front.SharingCalls.Take(new System.Threading.CancellationTokenSource(30000).Token));

        string blob = Convert.ToBase64String(Encoding.UTF8.GetBytes(Gateways(2305)));
        front = Front.Start(Gateways(2303), p => p.InvocationUrl = "proxyremotehost://share?hodsettings=" + Uri.EscapeDataString(blob));
        Front.Until(() => Text(front.Main, "active_gateway_protocol_port") == "TCP 2305");
        Assert.Equal(2, PhSettings.Instance.GatewayConfigs.Count);
        Assert.Empty(front.Alerts);
    }

    [Fact]
    public void InvocationUrl_DownloadFails_ShowsFailureAlert_KeepsGateway()
    {
        var closed = new JsonServer("");
        closed.Dispose();
        Front front = Front.Start(Gateways(2303), p => p.InvocationUrl = Share(closed.Url));
        Assert.Equal("Failed to load settings from the Web Console", front.NextAlert());
        Front.Until(() => Text(front.Main, "active_gateway_protocol_port") == "TCP 2303");
        Assert.Empty(front.SharingCalls);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UntrustedCertificate_AsksOnce_FollowsTheAnswer(bool accept)
    {
        using var server = new JsonServer(Gateways(2304), https: true);
        Front front = Front.Start(null, p => p.InvocationUrl = Share(server.Url));
        front.Answer = accept;
        Assert.Equal("Certificate error", front.NextAlert());
        if (accept)
            Front.Until(() => Text(front.Main, "active_gateway_protocol_port") == "TCP 2304");
        else
            Assert.Equal("Failed to load settings from the Web Console", front.NextAlert());
        Assert.Equal(accept ? 1 : 0, server.Requests);
        Assert.Empty(front.Alerts);
    }

    // Settings -> Gateways lists the saved gateway and the link's, the active one marked; Settings ->
    // Extension Tags lists the saved tags with the link's merged in.
    [Fact]
    public void GatewaysAndExtensionTagsPages_ListWhatTheSettingsHold()
    {
        string saved = Gateways(2303).Replace("}]}", @"}],""extensiontags"":[{""Key"":""dept"",""Value"":""sales""}]}");
        string link = Gateways(2304).Replace("}]}", @"}],""extensiontags"":[{""Key"":""site"",""Value"":""north""}]}");
        string blob = Convert.ToBase64String(Encoding.UTF8.GetBytes(link));
        Front front = Front.Start(saved, p => p.InvocationUrl = "proxyremotehost://share?hodsettings=" + Uri.EscapeDataString(blob));
        Front.Until(() => Text(front.Main, "active_gateway_protocol_port") == "TCP 2304");
        var settings = (BrideNor.Settings)front.Click(front.Main, "Settings_Clicked");

        var gateways = (ConfigureGateways)front.Click(settings, "ManageGateway_Clicked");
        Assert.Equal(new[] { ("✔ 127.0.0.1", "TCP|2304, active gateway"), ("127.0.0.1", "TCP|2303") }, gateways.Items.Select(i => (i.Text, i.Detail)));
        var tags = (ConfigureExtensionTags)front.Click(settings, "ExtensionTags_Clicked");
        Assert.Equal(new[] { ("dept", "sales"), ("site", "north") }, tags.Items.Select(i => (i.Name, i.Value)).OrderBy(t => t.Name));
    }

    [Fact]
    public void MdmConfiguration_UrlsLoad_ResetsApply_ViewMDMConfigListsIt()
    {
        using var server = new JsonServer(Gateways(2304));
        var mdm = new MDMConfiguration { ExternalSettingsUrl = Share(server.Url), ResetGateways = true };
        Front front = Front.Start(Gateways(2303), p => p.Mdm = mdm);
        Front.Until(() => Text(front.Main, "active_gateway_protocol_port") == "TCP 2304");
        Assert.DoesNotContain("2303", Saved);
        Assert.Equal(mdm, MobileHost.MobileSettingsInstance.LastMDMConfiguration);
        var view = (ViewMDMConfig)front.Click(front.Click(front.Main, "Settings_Clicked"), "MDMConfig_Clicked");
        Assert.Contains(view.Items, f => f.Value == mdm.ExternalSettingsUrl);
        Assert.Contains(view.Items, f => f.Name == "Delete Gateway Configurations" && f.Value == "true");
        Assert.Empty(front.SharingCalls);

        front = Front.Start(Gateways(2303), p => p.Mdm = new MDMConfiguration { ResetSettings = true });
        Assert.StartsWith("No Gateway", Text(front.Main, "active_gateway"));
        Assert.DoesNotContain("2303", Saved);
        Assert.True(MobileHost.MobileSettingsInstance.LastMDMConfiguration.ResetSettings);
    }

    [Fact]
    public void StartStop_CallSharingServices_StatusFollowsSummary()
    {
        Front front = Front.Start(Gateways(2303));
        var button = Front.Find<Button>(front.Main, "start_sharing");
        var token = new System.Threading.CancellationTokenSource(30000).Token;
        front.Click(front.Main, "StartSharing_Clicked");
        Assert.Equal("Start ScreenSharing", front.SharingCalls.Take(token));
        front.Report(SharingState.ServiceStarted);
        Assert.Equal(("CONNECTING", "Stop sharing", true), (Text(front.Main, "status"), button.Text, button.IsEnabled));
        front.Report(SharingState.SharingStarted);
        Assert.Equal("SHARING", Text(front.Main, "status"));
        front.Click(front.Main, "StartSharing_Clicked");
        Assert.Equal("Stop", front.SharingCalls.Take(token));
        front.Report(SharingState.ServiceStopped);
        Assert.Equal(("DISCONNECTED", "Start sharing", true), (Text(front.Main, "status"), button.Text, button.IsEnabled));
    }

    [Fact]
    public void Settings_SavesBitratePreventSleepAndTimeouts()
    {
        Front front = Front.Start(Gateways(2303));
        var settings = (BrideNor.Settings)front.Click(front.Main, "Settings_Clicked");
        var bitrate = Front.Find<Picker>(settings, "bitrate");
        string other = bitrate.Items.Last(i => i != (string)bitrate.SelectedItem);
        bitrate.SelectedItem = other;
        var sleep = Front.Find<Switch>(settings, "preventSleep");
        sleep.IsToggled = !sleep.IsToggled;
        Front.Find<Picker>(settings, "disconnectIfNobodyConnectsAfter").SelectedItem = "Never";
        Front.Find<Picker>(settings, "disconnectWhenAllViewersLeftAfter").SelectedItem = "10 min";

        var values = MobileHostTests.Settings.Values;
        Assert.Equal(other, values["videoSettings_Bitrate"]);
        Assert.Equal(sleep.IsToggled ? "true" : "false", values["preventSleep"]);
        Assert.Equal("-1", values["disconnectIfNobodyConnectsAfter"]);
        Assert.Equal("10", values["disconnectWhenAllViewersLeftAfter"]);
    }

    [Fact]
    public void Logging_SetsLevelAndFlags_ClearsLogs_AsksForArchive()
    {
        Front front = Front.Start(null);
        MobileSettings host = MobileHost.MobileSettingsInstance;
        var (level, flags) = (host.LogLevel, host.DebugFlags);
        try
        {
            var page = (Settings_Logging)front.Click(front.Click(front.Main, "Settings_Clicked"), "Logging_Clicked");
            var levels = Front.Find<Picker>(page, "level");
            string other = levels.Items.First(i => i != (string)levels.SelectedItem);
            levels.SelectedItem = other;
            Assert.Equal(other, MobileHostTests.Settings.Values["logLevel"]);
            var type = Front.Find<Picker>(page, "logging_type");
            type.SelectedItem = "Networking";
            Assert.Equal("69252864", MobileHostTests.Settings.Values["logFlags"]);

            front.Answer = true;
            front.Click(page, "ClearLogs_Clicked");
            Assert.Equal("Clear Logs", front.NextAlert());
            Assert.Equal(1, front.Platform.LogsDeleted);
            front.Platform.LogArchive = "";
            front.Click(page, "ShareLogs_Clicked");
            Assert.Equal("Empty log directory", front.NextAlert());
        }
        finally
        {
            host.LogLevel = level;
            host.DebugFlags = flags;
        }
    }
}
}
