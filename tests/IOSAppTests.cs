using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BrideNor;
using BrideNor.Interfaces;
using CoreFoundation;
using Foundation;
using IOSStandIn;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Xunit;

namespace Tests;

// The iOS head as its launcher starts it: Program's RootStartUp.Run -> UIApplication.Main -> AppDelegate.
// Process-wide state the app sets (dispatcher, config and log handlers) is put back afterwards.
[Collection("MobileSettings")]
public class IOSAppTests
{
    // A link carrying settings for one gateway (port 4711), and a managed configuration (a file for
    // the launcher's --mdm) that names it and asks to delete the earlier gateways.
    private static readonly string Link = "proxyremotehost://share?hodsettings=" + Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(MobileHostTests.Gateways(4711))));

    private static string Mdm()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "{\"external_settings_url\":\"" + Link + "\",\"reset_gateways\":true}");
        return file;
    }

    [Fact]
    public void ManagedConfiguration_LoadsItsGatewayAtLaunch() => WithIOSApp(() =>
        Front.Until(() => Text("active_gateway_protocol_port") == "TCP 4711"), "--mdm", Mdm());

    // The managed configuration's settings are downloaded once when it is set and once more when it
    // changes; another defaults change, such as the lock time MobileSettings writes when it saves
    // the downloaded settings on a device, downloads nothing.
    [Fact]
    public void ManagedConfiguration_SettingsDownloadedOncePerChange() => WithIOSApp(() =>
    {
        var output = new StringWriter();
        TextWriter gatewayOutput = TextWriter.Synchronized(output);
        Gateway.RunningGateway gateway = MobileHostTests.StartGateway(Path.Combine(Directory.CreateDirectory(IOSSystem.Home).FullName, "gw.json"), gatewayOutput);
        try
        {
            int Downloads() { lock (gatewayOutput) return Regex.Matches(output.ToString(), "http: GET").Count; }
            void Change(Action change, int downloads)
            {
                OnMain(() => { change(); return 0; });
                Front.Until(() => Downloads() >= downloads && !Text("active_gateway").StartsWith("Loading"));
                Thread.Sleep(1000);
                Assert.Equal(downloads, Downloads());
            }
            string mdm = "{\"external_settings_url\":\"proxyremotehost://share?hod=" + Uri.EscapeDataString(gateway.SettingsUrl) + "\"";
            Change(() => IOSSystem.SetManagedConfiguration(mdm + "}"), 1);
            Change(() => Suite().SetString(DateTime.Now.Ticks.ToString(), "writingToConfigLockTime"), 1);
            Change(() => IOSSystem.SetManagedConfiguration(mdm + ",\"reset_gateways\":true}"), 2);
        }
        finally
        {
            gateway.Stop();
        }
    });

    [Fact]
    public void ViewMdmConfiguration_ListsTheManagedConfiguration() => WithIOSApp(() =>
    {
        OpenOnIOS<BrideNor.Settings>("Settings");
        var listed = OpenOnIOS<ViewMDMConfig>("MDM Configuration").Items;
        Assert.Contains(listed, i => i.Name == "Configuration URL (external network)" && i.Value == Link);
        Assert.Contains(listed, i => i.Name == "Delete Gateway Configurations" && i.Value == "true");
    }, "--mdm", Mdm());

    // The logging page shows the logs' size; Clear Logs, answered Yes, deletes the earlier logs, the extension's too.
    [Fact]
    public void ClearLogs_DeletesTheEarlierLogs() => WithIOSApp(() =>
    {
        string logs = Directory.CreateDirectory(Path.Combine(IOSSystem.Home, "Documents", "ProxyDiagnosticLogs")).FullName;
        string old = Path.Combine(logs, "mhodlog-05.activity-0000.log"), extension = Path.Combine(logs, "mhodextension_log-00.activity-0000.log");
        File.WriteAllText(old, new string('x', 5000));
        File.WriteAllText(extension, "extension");
        OpenOnIOS<BrideNor.Settings>("Settings");
        var logging = OpenOnIOS<Settings_Logging>("Logging");
        Assert.Matches(@"^Current Logs size: [4-9] KB$", OnMain(() => Front.Find<Label>(logging, "logs_size").Text));
        IOSSystem.AcceptAlerts = true;
        OnMain(() => { Front.Find<Button>(logging, "clear_logs").SendClicked(); return 0; });
        Front.Until(() => !File.Exists(old) && !File.Exists(extension));
    });

    // A link arriving while the app runs loads the gateway it carries and starts sharing: the broadcast picker starts the extension.
    [Fact]
    public void Link_LoadsItsGatewayAndThePickerStartsTheExtension() => WithIOSApp(() =>
    {
        var picked = new ManualResetEventSlim();
        IOSSystem.BroadcastExtensionLauncher = _ => picked.Set();
        UIKit.UIApplication ui = UIKit.UIApplication.SharedApplication;
        OnMain(() => ui.Delegate.OpenUrl(ui, new NSUrl(Link), new NSDictionary()));
        Front.Until(() => Text("active_gateway_protocol_port") == "TCP 4711");
        Assert.True(picked.Wait(10000));
    });

    // The status follows what the extension saves in the app group's suite.
    [Fact]
    public void Status_FollowsTheStateTheExtensionSaves() => WithIOSApp(() =>
    {
        Suite().SetString(nameof(SharingState.SharingStarted), BrideNor.iOS.Common.PlatformServices_iOS.SharingStateKey);
        Front.Until(() => Text("status") == "SHARING");
    });

    // While a broadcast runs (one the extension saved as connected), a tap of the start button stops it through the picker.
    [Fact]
    public void StartButtonWhileSharing_StopsTheBroadcastThroughThePicker() => WithIOSApp(() =>
    {
        var picked = new ManualResetEventSlim();
        IOSSystem.BroadcastExtensionLauncher = _ => picked.Set();
        Front.Until(() => Text("active_gateway_protocol_port") == "TCP 4711");
        Suite().SetString(nameof(SharingState.ReverseConnectionEstablished), BrideNor.iOS.Common.PlatformServices_iOS.SharingStateKey);
        Front.Until(() => OnMain(() => Front.Find<Button>(IOSTop(), "start_sharing").Text) == "Stop sharing");
        OnMain(() => { Front.Find<Button>(IOSTop(), "start_sharing").SendClicked(); return 0; });
        Assert.True(picked.Wait(10000));
    }, "--mdm", Mdm());

    // A logging level saved in the settings' config (the app group's defaults on a device; the
    // tests' config here) reaches the running app when the defaults change.
    [Fact]
    public void LogLevelSavedInTheDefaults_ReachesTheApp() => WithIOSApp(() =>
    {
        MobileHostTests.Settings.Values["logLevel"] = "Debug";
        Suite().SetString("Debug", "logLevel");
        Assert.Equal(Proxy.Mono.Utility.PrxLog.LogLevel.Debug, Proxy.Mono.Utility.PrxLog.LogManager.LogLevel);
    });

    [Fact]
    public void MainPageAndSettingsTakeTheirIOSPath() => WithIOSApp(() =>
    {
        Assert.Equal(DevicePlatform.iOS, DeviceInfo.Platform);
        Assert.Equal(DeviceIdiom.Phone, DeviceInfo.Idiom);
        // iOS 12.4.1 and later: one start/stop button, whose state the broadcast picker keeps.
        Page main = OnMain(IOSTop);
        Assert.Equal("Start/Stop sharing", OnMain(() => Front.Find<Button>(main, "start_sharing").Text));
        Assert.False(OnMain(() => Front.Find<Label>(main, "sharing_label").IsVisible));
        // iOS has no "prevent device sleep" setting.
        var settings = OpenOnIOS<BrideNor.Settings>("Settings");
        Assert.DoesNotContain(Front.Find<ViewCell>(settings, "preventSleepCell"), OnMain(() => Front.Find<TableSection>(settings, "connectionSection").ToList()));
    });

    // Starts the app as its launcher does (Program's RootStartUp.Run with these arguments, on a
    // device of its own), waits for MainPage, runs the test and closes the app.
    private static void WithIOSApp(Action test, params string[] args)
    {
        Action restore = Front.KeepProcessState();
        Action<string> picker = IOSSystem.BroadcastExtensionLauncher;
        IOSSystem.Home = Path.Combine(Path.GetTempPath(), "ios-" + Guid.NewGuid().ToString("N"));
        MobileHostTests.SetUpSettings(null);
        App.MDMConfigurationWasLoadedOnThisLaunch = false;
        var app = new Thread(() => BrideNor.Host.RootStartUp.Run(args)) { IsBackground = true };
        app.Start();
        try
        {
            Front.Until(() => OnMain(IOSTop) is MainPage);
            test();
        }
        finally
        {
            IOSSystem.CloseApp();
            app.Join(5000);
            (IOSSystem.BroadcastExtensionLauncher, IOSSystem.AcceptAlerts) = (picker, false);
            Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Clear();
            restore();
        }
    }

    private static T OnMain<T>(Func<T> f) { T r = default; DispatchQueue.MainQueue.DispatchSync(() => r = f()); return r; }

    private static string Text(string label) => OnMain(() => Front.Find<Label>(IOSTop(), label).Text);

    private static NSUserDefaults Suite() => new NSUserDefaults(BrideNor.iOS.Common.PlatformServices_iOS.SharedSuiteName, NSUserDefaultsType.SuiteName);

    private static Page IOSTop() => MauiUIApplicationDelegate.Current?.Application is Application a && a.Windows.Count == 1 && a.Windows[0].Page is NavigationPage nav ? nav.CurrentPage : null;

    // Taps a toolbar item or table cell on the top page and returns the page it opened.
    private static T OpenOnIOS<T>(string tap) where T : Page
    {
        OnMain(() => { Front.Tap(IOSTop(), tap); return 0; });
        Front.Until(() => OnMain(IOSTop) is T);
        return (T)OnMain(IOSTop);
    }
}
