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
            window = app.Application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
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
    sealed class LooperDispatcher : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => !Looper.MainLooper.IsCurrentThread;

        public IDispatcher GetForCurrentThread() => IsDispatchRequired ? null : this;

        public bool Dispatch(Action action)
        {
            Looper.MainLooper.Post(action, 0);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Looper.MainLooper.Post(action, (long)delay.TotalMilliseconds);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new Timer();

        sealed class Timer : IDispatcherTimer
        {
            int generation;

            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning { get; private set; }
            public event EventHandler Tick;

            public void Start()
            {
                if (IsRunning) return;
                IsRunning = true;
                Schedule(++generation);
            }

            public void Stop()
            {
                IsRunning = false;
                generation++;
            }

            void Schedule(int gen)
            {
                Looper.MainLooper.Post(() =>
                {
                    if (gen != generation) return;
                    Tick?.Invoke(this, EventArgs.Empty);
                    if (gen != generation) return;
                    if (IsRepeating) Schedule(gen);
                    else IsRunning = false;
                }, (long)Interval.TotalMilliseconds);
            }
        }
    }
}
