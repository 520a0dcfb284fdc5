using System;
using System.IO;
using System.Threading;
using BrideNor;
using BrideNor.Interfaces;
using Foundation;
using IOSStandIn;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Proxy.Mono.Utility.PrxLog;
using Xunit;

namespace Tests;

// The iOS head as its launcher starts it: Program's RootStartUp.Run -> UIApplication.Main -> AppDelegate.
// Process-wide state the app sets (dispatcher, config and log handlers) is put back afterwards.
[Collection("FrontEnd")]
public class IOSAppTests
{
    [Fact]
    public void LaunchShowsMainPageReadsMdmAndPickerStartsExtensionWhoseStateIsReported()
    {
        _ = new MobileHostTests.Platform(); // sets the platform info the settings read, as the harness does
        var (dispatcher, config, info, log, level) = (DispatcherProvider.Current, Proxy.Mono.Utility.PrxConfig.Global.Handler, Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler, LogManager.PrxLog, LogManager.LogLevel);
        IOSSystem.Home = Path.Combine(Path.GetTempPath(), "ios-" + Guid.NewGuid().ToString("N"));
        string mdm = Path.Combine(Directory.CreateDirectory(IOSSystem.Home).FullName, "mdm.json");
        File.WriteAllText(mdm, "{\"internal_settings_url\":\"http://127.0.0.1:9/s.json\",\"reset_gateways\":true}");
        var extension = new ManualResetEventSlim();
        IOSSystem.BroadcastExtensionLauncher = _ => extension.Set();
        // As the front-end harness does, so that the settings stay the tests' whichever runs first.
        BrideNor.Host.MobileHost.SetupSettings(MobileHostTests.Settings, Proxy.Mono.Common.Host.HostServerPlatform.Android, Proxy.Mono.Common.Host.HostServerMode.MobileHost, Proxy.Mono.Common.Host.HostDeviceFormFactor.Phone, false);
        var app = new Thread(() => BrideNor.Host.RootStartUp.Run(new[] { "--mdm", mdm })) { IsBackground = true };
        app.Start();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => MauiUIApplicationDelegate.Current?.Application is Application a && a.Windows.Count == 1
                && a.Windows[0].Page is NavigationPage { CurrentPage: MainPage }, 10000));
            var services = new BrideNor.iOS.DependencyService_iOS();
            MDMConfiguration read = services.GetPlatformServices().GetMDMConfiguarion();
            Assert.Equal(("http://127.0.0.1:9/s.json", true, false), (read.InternalSettingsUrl, read.ResetGateways, read.ResetSettings));

            var reported = new System.Collections.Concurrent.BlockingCollection<SharingState>();
            IScreenSharingServices sharing = services.GetScreenSharingServices();
            sharing.CurrentSharingStateSummary += (s, e) => reported.Add(e.Summary.LastState);
            sharing.StartStateRefresh();
            sharing.StartSharing(SharingType.ScreenSharing);
            Assert.True(extension.Wait(5000));
            // What the extension saves in the app group's suite is what the app reports.
            new NSUserDefaults(BrideNor.iOS.Common.PlatformServices_iOS.SharedSuiteName, NSUserDefaultsType.SuiteName)
                .SetString(nameof(SharingState.SharingStarted), BrideNor.iOS.Common.PlatformServices_iOS.SharingStateKey);
            SharingState last = SharingState.None;
            Assert.True(SpinWait.SpinUntil(() => reported.TryTake(out last, 500) && last == SharingState.SharingStarted, 10000), last.ToString());
            sharing.StopStateRefresh();
        }
        finally
        {
            IOSSystem.CloseApp();
            app.Join(5000);
            DispatcherProvider.SetCurrent(dispatcher);
            (Proxy.Mono.Utility.PrxConfig.Global.Handler, Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler, LogManager.PrxLog, LogManager.LogLevel) = (config, info, log, level);
        }
    }
}
