// Stand-in for MAUI's Android platform classes (Microsoft.Maui.MauiApplication,
// MauiAppCompatActivity and the Android dispatcher over the main Looper), which the
// Microsoft.Maui.Controls package has only in its net10.0-android build. The application builds
// the MauiApp and its IApplication; the activity creates the app's Window and forwards the
// Android lifecycle to it as MAUI does (OnResume Activated, OnPause Deactivated, OnStop Stopped,
// OnDestroy Destroying). No platform view is made: there is no screen.
using System;
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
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

    // The main thread's dispatcher: work goes to the main Looper; other threads have none.
    sealed class LooperDispatcher : MainLoopDispatcher
    {
        protected override bool IsMainThread => Looper.MainLooper.IsCurrentThread;

        protected override void Post(Action action, TimeSpan delay) => Looper.MainLooper.Post(action, (long)delay.TotalMilliseconds);
    }
}
