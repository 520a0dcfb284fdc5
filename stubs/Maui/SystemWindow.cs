// Stand-in for what MAUI's Android and iOS platform layers do alike (compiled into stubs/Android
// and stubs/iOS): the main thread's dispatcher over the system's main loop, and the window's
// handler. The handler makes no platform view (there is no screen); its context shows a page's
// alert as the system's dialog would: the alert is written to the console and the user's answer
// is the system's (accept when acceptAlerts says so, else the cancel button).
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace Microsoft.Maui
{
    abstract class MainLoopDispatcher : IDispatcher, IDispatcherProvider
    {
        protected abstract bool IsMainThread { get; }

        protected abstract void Post(Action action, TimeSpan delay);

        public bool IsDispatchRequired => !IsMainThread;

        public IDispatcher GetForCurrentThread() => IsDispatchRequired ? null : this;

        public bool Dispatch(Action action)
        {
            Post(action, TimeSpan.Zero);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Post(action, delay);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new Timer(this);

        sealed class Timer : IDispatcherTimer
        {
            readonly MainLoopDispatcher dispatcher;
            int generation;

            public Timer(MainLoopDispatcher dispatcher) { this.dispatcher = dispatcher; }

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

            void Schedule(int gen) => dispatcher.Post(() =>
            {
                if (gen != generation) return;
                Tick?.Invoke(this, EventArgs.Empty);
                if (gen != generation) return;
                if (IsRepeating) Schedule(gen);
                else IsRunning = false;
            }, Interval);
        }
    }

    static class SystemWindow
    {
        const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

        // Creates the app's window; it, its navigation page and each page shown get a handler
        // whose context shows the alerts.
        public static IWindow Create(IApplication application, IServiceProvider services, Func<bool> acceptAlerts)
        {
            var context = new MauiContext(new Services(services, (page, alert) =>
            {
                Console.WriteLine($"[alert] {alert.Title}: {alert.Message} [{alert.Accept}|{alert.Cancel}]");
                return Task.FromResult(alert.Accept != null && acceptAlerts());
            }));
            IWindow window = application.CreateWindow(new ActivationState(context));
            window.Handler = With(new WindowView(), context);
            if (window.Content is IStackNavigationView navigation)
                navigation.Handler = With(new NavigationView(context), context);
            else if (window.Content is IView page)
                page.Handler = With(new PageView(), context);
            return window;
        }

        static T With<T>(T handler, IMauiContext context) where T : ElementHandler
        {
            handler.SetMauiContext(context);
            return handler;
        }

        sealed class WindowView : WindowHandler { protected override object CreatePlatformElement() => new object(); }

        sealed class PageView : PageHandler { protected override object CreatePlatformView() => new object(); }

        // Navigation ends at once; each page on the stack gets its handler.
        sealed class NavigationView : NavigationViewHandler
        {
            public NavigationView(IMauiContext context) : base(Mapper, new CommandMapper<IStackNavigationView, IViewHandler>(CommandMapper)
            {
                [nameof(IStackNavigation.RequestNavigation)] = (h, v, a) =>
                {
                    foreach (IView page in ((NavigationRequest)a).NavigationStack)
                        page.Handler ??= With(new PageView(), context);
                    v.NavigationFinished(((NavigationRequest)a).NavigationStack);
                }
            })
            { }

            protected override object CreatePlatformView() => new object();
        }

        sealed class Services : IServiceProvider, IKeyedServiceProvider
        {
            readonly IServiceProvider services;
            readonly Func<Page, AlertArguments, Task<bool>> alert;

            public Services(IServiceProvider services, Func<Page, AlertArguments, Task<bool>> alert) { this.services = services; this.alert = alert; }

            public object GetService(Type serviceType) => services.GetService(serviceType);

            public object GetKeyedService(Type serviceType, object serviceKey) =>
                AlertKey.Equals(serviceKey) && serviceType == alert.GetType() ? alert : ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);

            public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
                GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service for " + serviceType);
        }
    }
}
