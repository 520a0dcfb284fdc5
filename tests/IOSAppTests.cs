using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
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
    [Fact]
    public void MdmLoadsGatewayAndIsListed_LoggingPageClearsLogs_UrlLoadsGatewayAndPickerStartsExtension_StatusFollowsItsState()
    {
        Action restore = Front.KeepProcessState();
        IOSSystem.Home = Path.Combine(Path.GetTempPath(), "ios-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(Directory.CreateDirectory(IOSSystem.Home).FullName, "gw.json"), mdm = file + ".mdm";
        string oldLog = Path.Combine(Directory.CreateDirectory(Path.Combine(IOSSystem.Home, "Documents", "ProxyDiagnosticLogs")).FullName, "mhodlog-05.activity-0000.log");
        File.WriteAllText(oldLog, new string('x', 5000));
        string extensionLog = Path.Combine(Path.GetDirectoryName(oldLog), "mhodextension_log-00.activity-0000.log");
        File.WriteAllText(extensionLog, "extension");
        Gateway.RunningGateway gateway = MobileHostTests.StartGateway(file);
        int port = gateway.PortOf(Proxy.Mono.Transport.PrxNetClient.TransportProtocols.TCP);
        string share = "proxyremotehost://share?hod=" + Uri.EscapeDataString(gateway.SettingsUrl);
        File.WriteAllText(mdm, "{\"external_settings_url\":\"" + share + "\",\"reset_gateways\":true}");
        var extension = new ManualResetEventSlim();
        IOSSystem.BroadcastExtensionLauncher = _ => extension.Set();
        // As the front-end harness does, so that the settings stay the tests' whichever runs first.
        MobileHostTests.SetUpSettings(null);
        App.MDMConfigurationWasLoadedOnThisLaunch = false;
        var app = new Thread(() => BrideNor.Host.RootStartUp.Run(new[] { "--mdm", mdm })) { IsBackground = true };
        app.Start();
        try
        {
            T OnMain<T>(Func<T> f) { T r = default; DispatchQueue.MainQueue.DispatchSync(() => r = f()); return r; }
            NavigationPage Nav() => MauiUIApplicationDelegate.Current?.Application is Application a && a.Windows.Count == 1 ? a.Windows[0].Page as NavigationPage : null;
            string Text(string name) => OnMain(() => Front.Find<Label>(Nav().RootPage, name).Text);
            T Open<T>(Page page, string handler) where T : Page
            {
                OnMain(() => page.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null, EventArgs.Empty }));
                Front.Until(() => OnMain(() => Nav().CurrentPage is T));
                return OnMain(() => (T)Nav().CurrentPage);
            }

            // The managed configuration loads the gateway at launch, and ViewMDMConfig lists it.
            Front.Until(() => Nav()?.RootPage is MainPage && Text("active_gateway_protocol_port") == "TCP " + port);
            var settings = Open<BrideNor.Settings>(Nav().RootPage, "Settings_Clicked");
            var listed = Open<ViewMDMConfig>(settings, "MDMConfig_Clicked").Items;
            Assert.Contains(listed, i => i.Name == "Configuration URL (external network)" && i.Value == share);
            Assert.Contains(listed, i => i.Name == "Delete Gateway Configurations" && i.Value == "true");

            // The logging page shows the logs' size and, when the user says Yes, deletes the earlier logs.
            OnMain(() => Nav().PopAsync());
            var logging = Open<Settings_Logging>(settings, "Logging_Clicked");
            Assert.Matches(@"^Current Logs size: [4-9] KB$", OnMain(() => Front.Find<Label>(logging, "logs_size").Text));
            IOSSystem.AcceptAlerts = true;
            OnMain(() => typeof(Settings_Logging).GetMethod("ClearLogs_Clicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(logging, new object[] { null, EventArgs.Empty }));
            Front.Until(() => !File.Exists(oldLog) && !File.Exists(extensionLog));
            OnMain(() => Nav().PopToRootAsync());
            // Appearing again, MainPage reloads the managed configuration; a link opened before that ends is dropped.
            Front.Until(() => !Text("active_gateway").StartsWith("Loading"));

            // A proxyremotehost:// URL loads the gateway it carries and starts sharing: the broadcast picker starts the extension.
            UIKit.UIApplication ui = UIKit.UIApplication.SharedApplication;
            string blob = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(MobileHostTests.Gateways(port + 1)));
            OnMain(() => ui.Delegate.OpenUrl(ui, new NSUrl("proxyremotehost://share?hodsettings=" + Uri.EscapeDataString(blob)), new NSDictionary()));
            Front.Until(() => Text("active_gateway_protocol_port") == "TCP " + (port + 1));
            Assert.True(extension.Wait(10000));

            // The status follows what the extension saves in the app group's suite.
            new NSUserDefaults(BrideNor.iOS.Common.PlatformServices_iOS.SharedSuiteName, NSUserDefaultsType.SuiteName)
                .SetString(nameof(SharingState.SharingStarted), BrideNor.iOS.Common.PlatformServices_iOS.SharingStateKey);
            Front.Until(() => Text("status") == "SHARING");

            // A logging level saved in the settings reaches the running app when the defaults change.
            MobileHostTests.Settings.Values["logLevel"] = "Debug";
            new NSUserDefaults(BrideNor.iOS.Common.PlatformServices_iOS.SharedSuiteName, NSUserDefaultsType.SuiteName).SetString("Debug", "logLevel");
            Assert.Equal(Proxy.Mono.Utility.PrxLog.LogLevel.Debug, Proxy.Mono.Utility.PrxLog.LogManager.LogLevel);
            MobileHostTests.Settings.Values.Remove("logLevel");
        }
        finally
        {
            IOSSystem.CloseApp();
            app.Join(5000);
            gateway.Stop();
            IOSSystem.AcceptAlerts = false;
            Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Clear();
            restore();
        }
    }

    // A broadcast started from the app's start button (the picker starts the extension, another
    // process) goes on after the app's process has ended; a later run of the app shows it CONNECTED
    // and its start button stops it.
    [Fact]
    public async Task BroadcastStartedFromApp_OutlivesAppsProcess_LaterRunShowsConnectedAndStopsIt()
    {
        Action restore = Front.KeepProcessState();
        Action<string> picker = IOSSystem.BroadcastExtensionLauncher;
        IOSSystem.Home = Path.Combine(Path.GetTempPath(), "ios-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(Directory.CreateDirectory(IOSSystem.Home).FullName, "gw.json");
        Gateway.RunningGateway gateway = MobileHostTests.StartGateway(file);
        string settings = MobileHostTests.Gateways(gateway.PortOf(Proxy.Mono.Transport.PrxNetClient.TransportProtocols.TCP));
        var connected = new ManualResetEventSlim();
        gateway.ControlConnected += c => connected.Set();
        string share = "proxyremotehost://share?hodsettings=" + Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(settings)));
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "BrideNor.iOS.dll"), share } };
        start.Environment["IOS_DEVICE_HOME"] = IOSSystem.Home;
        start.Environment["IOS_BROADCAST_EXTENSION"] = Path.Combine(AppContext.BaseDirectory, "BrideNor.iOS.Remote.dll");
        Process first = Process.Start(start), extension = null;
        Thread later = null;
        try
        {
            // The link starts sharing: the broadcast connects, then the app's process ends.
            Assert.True(connected.Wait(TimeSpan.FromSeconds(30)));
            first.Kill();
            await first.WaitForExitAsync();
            extension = Process.GetProcessById(int.Parse(File.ReadAllText(BroadcastExtension.Record)));

            MobileHostTests.SetUpSettings(settings);
            App.MDMConfigurationWasLoadedOnThisLaunch = false;
            IOSSystem.BroadcastExtensionLauncher = BroadcastExtension.StartProcess;
            later = new Thread(() => BrideNor.Host.RootStartUp.Run(Array.Empty<string>())) { IsBackground = true };
            later.Start();
            Page Main() { Page p = null; DispatchQueue.MainQueue.DispatchSync(() => p = ((MauiUIApplicationDelegate.Current?.Application as Application)?.Windows.FirstOrDefault()?.Page as NavigationPage)?.RootPage); return p; }
            string Status() { string t = null; DispatchQueue.MainQueue.DispatchSync(() => t = Front.Find<Label>(Main(), "status").Text); return t; }
            Front.Until(() => Main() is MainPage && Status() == "CONNECTED");
            DispatchQueue.MainQueue.DispatchSync(() => Front.Find<Button>(Main(), "start_sharing").SendClicked());
            await extension.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Front.Until(() => Status() == "DISCONNECTED");
        }
        finally
        {
            foreach (Process p in new[] { first, extension })
                if (p is { HasExited: false })
                    p.Kill();
            IOSSystem.CloseApp();
            later?.Join(5000);
            gateway.Stop();
            IOSSystem.BroadcastExtensionLauncher = picker;
            Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Clear();
            restore();
        }
    }

    [Fact]
    public void SettingsAndLoggingOpenFromMainPage_ShareLogsSharesTheArchive() => WithIOSApp(() =>
    {
        OpenOnIOS<BrideNor.Settings>("Settings");
        OpenOnIOS<Settings_Logging>("Logging");

        // "Share logs": the share sheet shows the archive of the logs, and the request completes.
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(output));
        try { OnMain(() => { Front.Tap(IOSTop(), "ShareLogs"); return 0; }); }
        finally { Console.SetOut(console); }
        string shared = Regex.Match(output.ToString(), @"\[share\] Sharing Log Files Archive: (.+\.zip)").Groups[1].Value;
        Assert.StartsWith(IOSSystem.Home, shared);
        using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(shared))
            Assert.NotEmpty(zip.Entries);
        Assert.IsType<Settings_Logging>(OnMain(IOSTop));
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

    // Starts the app as its launcher does (Program's RootStartUp.Run, on a device of its own),
    // waits for MainPage, runs the test and closes the app.
    private static void WithIOSApp(Action test)
    {
        Action restore = Front.KeepProcessState();
        IOSSystem.Home = Path.Combine(Path.GetTempPath(), "ios-" + Guid.NewGuid().ToString("N"));
        MobileHostTests.SetUpSettings(null);
        App.MDMConfigurationWasLoadedOnThisLaunch = false;
        var app = new Thread(() => BrideNor.Host.RootStartUp.Run(Array.Empty<string>())) { IsBackground = true };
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
            Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Clear();
            restore();
        }
    }

    private static T OnMain<T>(Func<T> f) { T r = default; DispatchQueue.MainQueue.DispatchSync(() => r = f()); return r; }

    private static Page IOSTop() => MauiUIApplicationDelegate.Current?.Application is Application a && a.Windows.Count == 1 && a.Windows[0].Page is NavigationPage nav ? nav.CurrentPage : null;

    // Taps a toolbar item or table cell on the top page and returns the page it opened.
    private static T OpenOnIOS<T>(string tap) where T : Page
    {
        OnMain(() => { Front.Tap(IOSTop(), tap); return 0; });
        Front.Until(() => OnMain(IOSTop) is T);
        return (T)OnMain(IOSTop);
    }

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
                Front.Until(() => Downloads() >= downloads && !OnMain(() => Front.Find<Label>(IOSTop(), "active_gateway").Text).StartsWith("Loading"));
                Thread.Sleep(1000);
                Assert.Equal(downloads, Downloads());
            }
            string mdm = "{\"external_settings_url\":\"proxyremotehost://share?hod=" + Uri.EscapeDataString(gateway.SettingsUrl) + "\"";
            Change(() => IOSSystem.SetManagedConfiguration(mdm + "}"), 1);
            Change(() => new NSUserDefaults(BrideNor.iOS.Common.PlatformServices_iOS.SharedSuiteName, NSUserDefaultsType.SuiteName).SetString(DateTime.Now.Ticks.ToString(), "writingToConfigLockTime"), 1);
            Change(() => IOSSystem.SetManagedConfiguration(mdm + ",\"reset_gateways\":true}"), 2);
        }
        finally
        {
            gateway.Stop();
        }
    });
}
