/*
 * Sets up the app's services once when the app is constructed, builds the main window and maps
 * that window's lifecycle events onto the platform services. InitializeServices takes the platform
 * services, configuration, platform info, screen-sharing services and crypto factory from the
 * dependency service. It then configures the mobile host for the current OS and device idiom and
 * loads the host settings. The window handlers act through null-conditional calls, so a property
 * that was never set is skipped rather than dereferenced. Deactivation saves the settings and puts
 * the page to sleep before pausing services.
 */
using BrideNor.Host;
using BrideNor.Interfaces;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;

namespace BrideNor
{
    public partial class App : Application
    {

        /// <summary>
        /// Backing field for Log; it stays null until Log is first read.
        /// </summary>
        private InstanceLogger instanceLogger;

        public App(IDependencyService dependencyService)
        {
            InitializeComponent();
            
            // Initialize our services first, before any pages are created
            InitializeServices(dependencyService);
        }

        /// <summary>
        /// Keeps the created page in MainPageInstance so WindowOnDeactivated can call its OnSleep.
        /// </summary>
        protected override Window CreateWindow(IActivationState activationState)
        {
            MainPageInstance = new MainPage();
            var window = new Window(new NavigationPage(MainPageInstance));
            window.Created += WindowOnCreated;
            window.Activated += WindowOnActivated;
            window.Deactivated += WindowOnDeactivated;
            window.Stopped += WindowOnStopped;
            window.Resumed += WindowOnResumed;
            window.Destroying += WindowOnDestroying;
            return window;
        }

        private void WindowOnCreated(object? sender, EventArgs e)
        {
            Log.WriteInfo(PrxLogDomains.Platform, "WindowOnCreated Called");
            // The flag is static, so clearing it here resets it for every App instance, not just
            // this window.
            MDMConfigurationWasLoadedOnThisLaunch = false;
        }

        private void WindowOnActivated(object? sender, EventArgs e)
        {
            Log.WriteInfo(PrxLogDomains.Platform, "WindowOnActivated Called");
            PlatformServices?.Resume();
        }

        private void WindowOnDestroying(object? sender, EventArgs e)
        {
            Log.WriteInfo(PrxLogDomains.Platform, "WindowOnDestroying Called");
            PlatformServices?.Stop();
        }

        private void WindowOnDeactivated(object? sender, EventArgs e)
        {
            Log.WriteInfo(PrxLogDomains.Platform, "WindowOnDeactivated Called");
            // Settings are saved and the page is put to sleep before the services are paused.
            HostSettings?.SaveToConfig();
            MainPageInstance?.OnSleep();
            PlatformServices?.Pause();
        }

        private void WindowOnResumed(object? sender, EventArgs e)
        {
            Log.WriteInfo(PrxLogDomains.Platform, "WindowOnResumed Called");
            // Like WindowOnCreated, a resume clears the flag before the services resume.
            MDMConfigurationWasLoadedOnThisLaunch = false;
            PlatformServices?.Resume();
        }

        private void WindowOnStopped(object? sender, EventArgs e)
        {
            Log.WriteInfo(PrxLogDomains.Platform, "WindowOnStopped Called");
            PlatformServices?.Pause();
        }

        private void InitializeServices(IDependencyService dependencyService)
        {
            Log.WriteInfo(PrxLogDomains.Platform, "InitializeServices Called");
            // Makes initialization run once; a repeated call only writes the first log line.
            if (ServicesInitialized)
                return;

            Log.WriteInfo(PrxLogDomains.Platform,
                "InitializeServices Performs initializations");
            PlatformServices = dependencyService.GetPlatformServices();

            Config = dependencyService.GetPlatformServices().Config;
            PlatformInfo = dependencyService.GetPlatformServices().PlatformInfo;
            ScreenSharingServices = dependencyService.GetScreenSharingServices();
            CryptoV6Factory = dependencyService.GetPlatformServices().CreateCryptoV6Factory();

            // iOS maps to IOS and any other platform to Android; Phone maps to Phone and any other
            // idiom, such as tablet or desktop, to Tablet.
            MobileHost.SetupSettings(Config,
                DeviceInfo.Platform == DevicePlatform.iOS ? HostServerPlatform.IOS : HostServerPlatform.Android,
                HostServerMode.Normal,
                DeviceInfo.Idiom == DeviceIdiom.Phone ? HostDeviceFormFactor.Phone : HostDeviceFormFactor.Tablet,
                false);

            HostSettings = MobileHost.MobileSettingsInstance;
            HostSettings.LoadFromConfig();
            // The flag is set only after every step above succeeds, so an exception earlier leaves
            // it false and a later call tries again.
            ServicesInitialized = true;
        }
        
        private bool ServicesInitialized { get; set; }
        
        public IPlatformServices? PlatformServices { get; private set; }

        public IPrxConfigHandler? Config { get; private set; }
        public IPrxPlatformInfoHandler? PlatformInfo { get; private set; }
        
        public IScreenSharingServices? ScreenSharingServices { get; private set; }

        public MobileSettings? HostSettings { get; private set; }

        public ICryptoV6Factory? CryptoV6Factory { get; private set; }

        public static bool MDMConfigurationWasLoadedOnThisLaunch { get; set; }

        private MainPage? MainPageInstance { get; set; }
        
        /// <summary>
        /// Creates the logger on first use and reuses it afterwards.
        /// </summary>
        private InstanceLogger Log => instanceLogger ??= new InstanceLogger(DebugLogger.Log, this);
    }
}
