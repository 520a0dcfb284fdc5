// Stand-in for MAUI's Android platform classes (Microsoft.Maui.MauiApplication,
// MauiAppCompatActivity and the Android dispatcher over the main Looper), which the
// Microsoft.Maui.Controls package has only in its net10.0-android build. The application builds
// the MauiApp and its IApplication; the activity creates the app's Window and forwards the
// Android lifecycle to it as MAUI does (OnResume Activated, OnPause Deactivated, OnStop Stopped,
// OnDestroy Destroying). No platform view is made: there is no screen. Before it builds the
// MauiApp, the application sets up what MAUI's Android layer gives the process (AndroidPlatform).
using System;
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : global::Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { Current = this; IPlatformApplication.Current = this; }

        public static MauiApplication Current { get; private set; }

        public IServiceProvider Services { get; protected set; }

        public IApplication Application { get; protected set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            DispatcherProvider.SetCurrent(new LooperDispatcher());
            AndroidPlatform.SetUp();
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : global::Android.App.Activity
    {
        IWindow window;

        protected internal override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            IPlatformApplication app = IPlatformApplication.Current;
            window = SystemWindow.Create(app.Application, app.Services, () => AndroidStandIn.AndroidSystem.AcceptAlerts);
            window.Created();
        }

        protected internal override void OnResume()
        {
            base.OnResume();
            window?.Activated();
        }

        protected internal override void OnPause()
        {
            window?.Deactivated();
            base.OnPause();
        }

        protected internal override void OnStop()
        {
            window?.Stopped();
            base.OnStop();
        }

        protected internal override void OnDestroy()
        {
            window?.Destroying();
            base.OnDestroy();
        }
    }

    // MAUI's Android layer for the process (stubs/Maui PlatformLayer): the device is an Android
    // phone running Build.VERSION.Release; the named font sizes are those of MAUI's Android
    // FontNamedSizeService with the Material theme's text appearances (small 14, medium 18, large
    // 22, button 14, edit text 18 sp).
    static class AndroidPlatform
    {
        internal static void SetUp() => PlatformLayer.SetUp(new PlatformLayer.Device
        {
            Model = Build.Model,
            Manufacturer = Build.Manufacturer,
            Name = Build.Model,
            VersionString = Build.VERSION.Release,
            Platform = DevicePlatform.Android,
            Idiom = DeviceIdiom.Phone,
        }, NamedSize);

        static double NamedSize(NamedSize size, Type element) => size switch
        {
            Controls.NamedSize.Default => typeof(Button).IsAssignableFrom(element) || typeof(Label).IsAssignableFrom(element) ? 14 : 18,
            Controls.NamedSize.Micro => 10,
            Controls.NamedSize.Small => 14,
            Controls.NamedSize.Medium => 18,
            Controls.NamedSize.Large => 22,
            Controls.NamedSize.Body => 16,
            Controls.NamedSize.Caption => 12,
            Controls.NamedSize.Header => 14,
            Controls.NamedSize.Subtitle => 16,
            Controls.NamedSize.Title => 24,
            _ => throw new ArgumentOutOfRangeException(nameof(size)),
        };
    }

    // The main thread's dispatcher: work goes to the main Looper; other threads have none.
    sealed class LooperDispatcher : MainLoopDispatcher
    {
        protected override bool IsMainThread => Looper.MainLooper.IsCurrentThread;

        protected override void Post(Action action, TimeSpan delay) => Looper.MainLooper.Post(action, (long)delay.TotalMilliseconds);
    }
}
