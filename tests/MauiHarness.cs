using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrideNor;
using BrideNor.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace Tests
{
// The front end (012) without a screen: App as an Android head starts it, with the tests' dispatcher
// (runs at once), the Android stand-in's MAUI layer (device info, share sheet, named font sizes),
// handlers that stand for the platform views, and alerts answered by the test.
internal sealed class Front : IDependencyService, IScreenSharingServices
{
    public readonly MobileHostTests.Platform Platform = new MobileHostTests.Platform();
    public readonly BlockingCollection<string> Alerts = new BlockingCollection<string>();
    public readonly BlockingCollection<string> SharingCalls = new BlockingCollection<string>();
    public bool Answer = true;
    public App App;
    public NavigationPage Nav;
    public MainPage Main;
    private IMauiContext context;

    private sealed class Dispatcher : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(t => action()); return true; }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
        public IDispatcher GetForCurrentThread() => this;
    }
    private sealed class WindowView : WindowHandler { protected override object CreatePlatformElement() => new object(); }
    private sealed class PageView : PageHandler { protected override object CreatePlatformView() => new object(); }
    private sealed class NavView : NavigationViewHandler
    {
        static readonly CommandMapper<IStackNavigationView, IViewHandler> Commands = new(CommandMapper)
        { [nameof(IStackNavigation.RequestNavigation)] = (h, v, a) => v.NavigationFinished(((NavigationRequest)a).NavigationStack) };
        public NavView() : base(Mapper, Commands) { }
        protected override object CreatePlatformView() => new object();
    }

    // Keeps what starting an app or the extension changes process-wide (the dispatcher, the config,
    // platform-info and log handlers, the iOS device folder); the action puts it back.
    public static Action KeepProcessState()
    {
        var (dispatcher, config, info, log, level, home) = (DispatcherProvider.Current, Proxy.Mono.Utility.PrxConfig.Global.Handler, Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler, Proxy.Mono.Utility.PrxLog.LogManager.PrxLog, Proxy.Mono.Utility.PrxLog.LogManager.LogLevel, IOSStandIn.IOSSystem.Home);
        return () =>
        {
            DispatcherProvider.SetCurrent(dispatcher);
            (Proxy.Mono.Utility.PrxConfig.Global.Handler, Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler, Proxy.Mono.Utility.PrxLog.LogManager.PrxLog, Proxy.Mono.Utility.PrxLog.LogManager.LogLevel, IOSStandIn.IOSSystem.Home) = (config, info, log, level, home);
        };
    }

    // Starts App on the saved settings JSON (null: none) and shows MainPage; prepare sets the platform's answers first.
    public static Front Start(string savedSettings, Action<MobileHostTests.Platform> prepare = null)
    {
        DispatcherProvider.SetCurrent(new Dispatcher()); // the app tests put back whatever they found
        AndroidStandIn.AndroidSystem.SetUpMaui();
        var front = new Front();
        prepare?.Invoke(front.Platform);
        MobileHostTests.Settings.Values.Clear();
        if (savedSettings != null)
            MobileHostTests.Settings.Values["settings"] = WebUtility.UrlEncode(savedSettings);
        Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Clear();
        // Set up once per process (App's own call then finds it), as MobileHostTests does.
        BrideNor.Host.MobileHost.SetupSettings(MobileHostTests.Settings, Proxy.Mono.Common.Host.HostServerPlatform.Android, Proxy.Mono.Common.Host.HostServerMode.MobileHost, Proxy.Mono.Common.Host.HostDeviceFormFactor.Phone, false);
        BrideNor.Host.MobileHost.MobileSettingsInstance.Reset();
        App.MDMConfigurationWasLoadedOnThisLaunch = false;

        MauiAppBuilder builder = MauiApp.CreateBuilder();
        builder.Services.AddSingleton<IDependencyService>(front);
        builder.UseSharedMauiApp();
        builder.Services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert",
            (sp, key) => (page, alert) => { front.Alerts.Add(alert.Title); return Task.FromResult(front.Answer); });
        MauiApp maui = builder.Build();
        front.App = (App)maui.Services.GetRequiredService<IApplication>();
        var window = (Window)((IApplication)front.App).CreateWindow(null);
        var windowView = new WindowView();
        windowView.SetMauiContext(front.context = new MauiContext(maui.Services));
        window.Handler = windowView;
        front.Nav = (NavigationPage)window.Page;
        front.Nav.Handler = (IViewHandler)front.View(new NavView());
        front.Main = front.Show((MainPage)front.Nav.CurrentPage);
        return front;
    }

    private IElementHandler View(IElementHandler handler)
    {
        ((ElementHandler)handler).SetMauiContext(context);
        return handler;
    }

    // Gives a page its handler: shown on top, it appears.
    public T Show<T>(T page) where T : Page
    {
        page.Handler ??= (IViewHandler)View(new PageView());
        return page;
    }

    // Runs a page's event handler (Clicked, Tapped) and shows the page it pushed, if any.
    public Page Click(Page page, string handler)
    {
        int depth = Nav.Navigation.NavigationStack.Count;
        page.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null, EventArgs.Empty });
        return Nav.Navigation.NavigationStack.Count > depth ? Show(Nav.CurrentPage) : null;
    }

    public static T Find<T>(Page page, string name) => (T)page.FindByName(name);

    // Taps as the platform delivers a user's tap: the page's toolbar item of that name, or the
    // table cell that shows that text.
    public static void Tap(Page page, string nameOrText)
    {
        if (page.FindByName(nameOrText) is ToolbarItem item)
        {
            ((IMenuItemController)item).Activate();
            return;
        }
        foreach (TableView table in page.GetVisualTreeDescendants().OfType<TableView>())
            foreach (Cell cell in table.Root.SelectMany(section => section))
                if (cell is ViewCell { View: View view } && view.GetVisualTreeDescendants().OfType<Label>().Any(l => l.Text == nameOrText))
                {
                    table.Model.RowSelected(cell);
                    return;
                }
        throw new ArgumentException("Nothing to tap: " + nameOrText);
    }

    public static void Until(Func<bool> done)
    {
        for (DateTime end = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(20))
            if (DateTime.Now > end)
                throw new TimeoutException();
    }

    public string NextAlert() => Alerts.TryTake(out string title, TimeSpan.FromSeconds(30)) ? title : throw new TimeoutException();

    // Tells MainPage a sharing state, as the platform's sharing service does.
    public void Report(SharingState state)
    {
        var summary = new SharingStateSummary();
        summary.SetState(state, SharingType.ScreenSharing);
        CurrentSharingStateSummary?.Invoke(this, new SharingStateSummaryEventArgs(summary));
    }

    public IScreenSharingServices GetScreenSharingServices() => this;
    public IPlatformServices GetPlatformServices() => Platform;
    public event EventHandler<SharingStateSummaryEventArgs> CurrentSharingStateSummary;
    public void StartSharing(SharingType type) => SharingCalls.Add("Start " + type);
    public void StopSharing() => SharingCalls.Add("Stop");
    public void StartStateRefresh() => Report(SharingState.ServiceStopped);
    public void StopStateRefresh() { }
}

// A loopback HTTP(S) server answering every request with one body; counts the requests.
internal sealed class JsonServer : IDisposable
{
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public int Requests;
    public string Url { get; }

    public JsonServer(string body, bool https = false)
    {
        listener.Start();
        Url = (https ? "https" : "http") + "://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/settings.json";
        X509Certificate2 cert = https ? Gateway.RunningGateway.SelfSignedCertificate() : null;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                try
                {
                    System.IO.Stream stream = client.GetStream();
                    if (cert != null)
                    {
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsServerAsync(cert);
                        stream = ssl;
                    }
                    if (await stream.ReadAsync(new byte[4096]) == 0)
                        continue;
                    Interlocked.Increment(ref Requests);
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {data.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(data);
                    stream.Close();
                }
                catch (Exception) { }
            }
        });
    }

    public void Dispose() => listener.Stop();
}
}
