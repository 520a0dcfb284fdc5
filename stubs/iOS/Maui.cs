// Stand-in for MAUI's iOS application delegate (Microsoft.Maui.MauiUIApplicationDelegate) and its
// dispatcher over the main queue, which the Microsoft.Maui.Controls package has only in its
// net10.0-ios build. The delegate builds the MauiApp and its IApplication when launching, creates
// the app's Window and forwards the iOS lifecycle to it as MAUI does (OnActivated Activated,
// OnResignActivation Deactivated, DidEnterBackground Stopped, WillTerminate Destroying). No
// platform view is made: there is no screen. Before it builds the MauiApp, the delegate sets up what
// MAUI's iOS layer gives the process (IOSPlatform).
using System;
using CoreFoundation;
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using UIKit;

namespace Microsoft.Maui
{
    public abstract class MauiUIApplicationDelegate : UIApplicationDelegate, IPlatformApplication
    {
        IWindow window;

        protected MauiUIApplicationDelegate() { Current = this; IPlatformApplication.Current = this; }

        public static MauiUIApplicationDelegate Current { get; private set; }

        public IServiceProvider Services { get; protected set; }

        public IApplication Application { get; protected set; }

        protected abstract MauiApp CreateMauiApp();

        public override bool WillFinishLaunching(UIApplication application, NSDictionary launchOptions)
        {
            DispatcherProvider.SetCurrent(new MainQueueDispatcher());
            IOSPlatform.SetUp();
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            return true;
        }

        public override bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
        {
            window = SystemWindow.Create(Application, Services, () => IOSStandIn.IOSSystem.AcceptAlerts);
            window.Created();
            return true;
        }

        public override void OnActivated(UIApplication application) => window?.Activated();
        public override void OnResignActivation(UIApplication application) => window?.Deactivated();
        public override void DidEnterBackground(UIApplication application) => window?.Stopped();
        public override void WillTerminate(UIApplication application) => window?.Destroying();
    }

    // MAUI's iOS layer for the process (stubs/Maui PlatformLayer): the device is an iPhone running
    // UIDevice's system version; the named font sizes are those of MAUI's iOS FontNamedSizeService
    // at the default text size (body 17 pt).
    static class IOSPlatform
    {
        internal static void SetUp() => PlatformLayer.SetUp(new PlatformLayer.Device
        {
            Model = "iPhone",
            Manufacturer = "Apple",
            Name = UIDevice.CurrentDevice.Name,
            VersionString = UIDevice.CurrentDevice.SystemVersion,
            Platform = DevicePlatform.iOS,
            Idiom = DeviceIdiom.Phone,
        }, NamedSize);

        static double NamedSize(NamedSize size, Type element) => size switch
        {
            Controls.NamedSize.Default => typeof(Button).IsAssignableFrom(element) ? 15 : 17,
            Controls.NamedSize.Micro => 12,
            Controls.NamedSize.Small => 14,
            Controls.NamedSize.Medium => 17,
            Controls.NamedSize.Large => 22,
            Controls.NamedSize.Body => 17,
            Controls.NamedSize.Caption => 12,
            Controls.NamedSize.Header => 17,
            Controls.NamedSize.Subtitle => 22,
            Controls.NamedSize.Title => 28,
            _ => throw new ArgumentOutOfRangeException(nameof(size)),
        };
    }

    // The main thread's dispatcher: work goes to the main queue; other threads have none.
    sealed class MainQueueDispatcher : MainLoopDispatcher
    {
        protected override bool IsMainThread => DispatchQueue.MainQueue.IsCurrent;

        protected override void Post(Action action, TimeSpan delay)
        {
            if (delay <= TimeSpan.Zero) DispatchQueue.MainQueue.DispatchAsync(action);
            else System.Threading.Tasks.Task.Delay(delay).ContinueWith(_ => DispatchQueue.MainQueue.DispatchAsync(action));
        }
    }
}
