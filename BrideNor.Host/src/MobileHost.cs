using System;
using System.Threading;
using System.Net.Sockets;
using System.Threading.Tasks;

using BrideNor.Interfaces;

using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using PrxPlatformInfo = Proxy.Mono.Utility.PrxPlatformInfo;

namespace BrideNor.Host
{
    /// <summary>
    /// Event Argumetns for RCApplication Starts
    /// </summary>
    public class RCApplicationStartedEventArgs : EventArgs
    {
        public RCApplicationStartedEventArgs(RCApplication app)
        {
            RCApp = app;
        }
        public RCApplication RCApp { get; private set; }
    }

    /// <summary>
    /// Event Argumetns for RCApplication Stops
    /// </summary>
    public class RCApplicationStoppedEventArgs : EventArgs
    {
        public RCApplicationStoppedEventArgs() { }
    }

    /// <summary>
    /// Runs the host server on a mobile platform and reports its state
    /// </summary>
    public class MobileHost: IConnectionStateNotification {

        /// <summary>
        /// Keeps track of all the OS services used by the Mobile Host
        /// </summary>
        private IPlatformServices PlatformServices;

        /// <summary>
        /// Keeps track of wat platform is Mobile Host running on
        /// </summary>
        private HostServerPlatform Platform;

        /// <summary>
        /// Keeps track of whether we should reinitialize the host after
        /// MobileHost.Deinitialize is called or not
        /// </summary>
        private bool ReinitializeHostAfterStop;

        /// <summary>
        /// Keeps track of PhServer instance
        /// </summary>
        private Server PhServerInstance;

        /// <summary>
        /// Keeps track of the current RC application that is running
        /// </summary>
        private RCApplication CurrentRCApp;

        /// <summary>
        /// Singleton instance of MobileSettings
        /// </summary>
        private static MobileSettings SettingsInstance;

        // Lock object used for synchronization multi-threaded operations
        static private object SettingsLock = new object();

        /// <summary>
        /// Keeps a copy of instance logger
        /// </summary>
        private InstanceLogger instanceLogger;

        /// <summary>
        /// Event called when connection status has changed
        /// </summary>
        public event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Event called when RC application is started
        /// </summary>
        public event EventHandler<RCApplicationStartedEventArgs> RCApplicationStarted;

        /// <summary>
        /// Event called when a RC application is stopped
        /// </summary>
        public event EventHandler<RCApplicationStoppedEventArgs> RCApplicationStopped;

        /// <summary>
        /// Event called when Host is stopped for good.
        /// </summary>
        public event EventHandler<EventArgs> HostStopped;

        /// <summary>
        /// Event called when a gateway asks this host to stop (its StopHostInstance call).
        /// </summary>
        public event EventHandler<EventArgs> StopHostInstance;

        /// <summary>
        /// Public constructor for the Mobile Host.
        /// </summary>
        /// <param name="hostSite">Host site interface related to each platform</param>
        public MobileHost(IPlatformServices hostSite) {
            // This runs before the null check, so creating the host is logged even when the
            // constructor then throws.
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "MobileHost Created");
            // Every later setup step calls into these services, so a null value is rejected here
            // instead of failing somewhere deep in Initialize.
            if (hostSite == null) { throw new ArgumentNullException("IMobileHostSite cannot be null."); }
            PlatformServices = hostSite;
        }

        #region Setup Methods
        /// <summary>
        /// Setups this class and underneath components including Setting and HostSite
        /// </summary>
        /// <param name="platform">The platform the host is running on.</param>
        /// <param name="reinitializeHostAfterStop">Causes the Mobile Host's DeInitialize method to re-initialize the host itself after the host stops running.</param>
        public void Initialize(HostServerPlatform platform, bool reinitializeHostAfterStop)
        {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "Initialize Started: {0}", platform);

            // Settings are static and shared by all hosts, so SetupSettings must have run before
            // any host initializes.
            if (SettingsInstance == null)
            {
                Log.WriteError((UInt64)DebugConstants.DetailedFunctionTrace, "Settings should be initialized with SetupSettings() first.");
                throw new InvalidOperationException("Settings should be initialized with SetupSettings() first.");
            }

            Platform = platform;
            ReinitializeHostAfterStop = reinitializeHostAfterStop;

            // The platform and mode are set before the server and its applications are registered
            // and started, so those parts see mobile-host mode.
            HostModuleState.Instance.ServerPlatform = Platform;
            HostModuleState.Instance.ServerMode = HostServerMode.MobileHost;

            // Setup ClientApplication registry to start a ClientApp on every client connection
            ServerMgr.Instance.SetCryptographyV6(PlatformServices.CreateCryptoV6Factory());
            // The server manager, the client applications and the crypto provider registry each
            // get their own factory instance from the platform.
            ClientApplication.CryptoV6Factory = PlatformServices.CreateCryptoV6Factory();
            // The client applications are given a single interoperability id.
            ClientApplication.InteroperabilityIds = new ushort[] { 2 };

            // An application is registered under both of these names, and each builds an
            // RCApplication through CreateHostAppFromClientApp.
            Server.RegisterApplication("sMP4", new Server.HostApplicationFactory(CreateHostAppFromClientApp));
            Server.RegisterApplication("rev-cMP4", new Server.HostApplicationFactory(CreateHostAppFromClientApp));

            Server.RegisterCryptoProvider(PlatformServices.CreateCryptoV6Factory());

            // Call PhServer Init
            PhServerInstance = Server.Instance;
            // Handlers are attached before Start so no exit or state report is missed. This method
            // adds them on every call, so calling it twice without a full stop would raise each
            // event twice.
            PhServerInstance.Init(PlatformServices.CreateClipboardServices(), true);
            PhServerInstance.ExitInstance += OnPhServerExitInstance;
            PhServerInstance.StopHostInstance += OnPhServerStopHostInstance;

            // Setup report manager
            StatRptMobile.Instance.ReportStateChanged += OnReportStateChanged;

            // Settings are loaded before the gateway check and the network name, because both read
            // the loaded values. If no gateway is found the method throws after the server is set
            // up but before Start, and the handlers attached above are removed first.
            LoadSettings();
            ActiveGatewayCfg = MobileSettingsInstance.GetActiveGatewayCfg();
            if (ActiveGatewayCfg == null) {
                PhServerInstance.ExitInstance -= OnPhServerExitInstance;
                PhServerInstance.StopHostInstance -= OnPhServerStopHostInstance;
                StatRptMobile.Instance.ReportStateChanged -= OnReportStateChanged;
                throw new MissingGatewayConfiguration();
            }

            // Set the network name template in ServerMgr with the full Station Name
            // which is already sanitised. This is the place where the network name template
            // starts getting its final form with the platform name at the end
            ServerMgr.Instance.SetNetworkNameTemplate(Settings.Instance.StationName);
            // This unqualified name resolves to the same PhSettings Status used when the handler
            // is removed during shutdown.
            Proxy.Mono.Host.PhSettings.Status.Instance.StatusChanged += HandleStatusChanged;
            // Start is the last step, after the handlers, settings and station name are all in
            // place.
            PhServerInstance.Start();

            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "Initialize Finished");
            // These log lines run only after a successful start.
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "Platform Version Name: " + PrxPlatformInfo.Global.Handler.PlatformVersionName);
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, string.Format("Platform Version: {0}", PrxPlatformInfo.Global.Handler.PlatformVersion));
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, string.Format("Host Version: {0}", MobileSettingsInstance.HostVersion));
        }

        /// <summary>
        /// Gracefully stops Host until it can be started again
        /// </summary>
        /// <returns>A bool where True means: Proceed, False means: Need more tries</returns>
        public bool Deinitialize()
        {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "Deinitialize Started");

            // A running session is stopped first and false is returned; the caller must call again
            // once RCApplicationStopped has fired. The second call is the one that stops the
            // server.
            if (CurrentRCApp != null)
            {
                Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "Deinitialize Has an active Application running. Stopping it first.");
                CurrentRCApp.Stop();
                return false;
            }
            else
            {
                // PhServer.Stop runs on a worker thread so the caller is not blocked. The real
                // teardown happens later in OnPhServerExitInstance, and HostStopped reports when
                // it is done.
                Task.Run(() => 
                {
                    Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "Deinitialize Stopping PhServer.");
                    PhServerInstance.Stop();
                });
                Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "Deinitialize is exiting and will finish after PhServer stops.");
                return true;
            }
        }

        /// <summary>
        /// PhServer wants us to exit. This probably means it has finished its stop process
        /// and it has called an event to notify us of this fact. So now Mobile Host needs
        /// to finish its stop process by calling DeinitializeAfterPhServerStops.
        /// </summary>
        private void OnPhServerExitInstance(object sender, EventArgs e)
        {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "OnPhServerExitInstance Called");
            // Runs on whatever thread raised ExitInstance, which may be the worker thread started
            // by Deinitialize.
            DeinitializeAfterPhServerStops();
        }

        /// <summary>
        /// A gateway asked PhServer to stop this host; the platform decides how to stop.
        /// </summary>
        private void OnPhServerStopHostInstance(object sender, EventArgs e)
        {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "OnPhServerStopHostInstance Called");
            StopHostInstance?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This code runs once PhServer is stopped. This code needs to run to
        /// finish the Deinitialize method's work here since it has printed its
        /// logs in the Deinitialize method which are redundant.
        /// </summary>
        private void DeinitializeAfterPhServerStops()
        {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "DeinitializeAfterPhServerStops Called");

            // Remove PhServer events
            PhServerInstance.ExitInstance -= OnPhServerExitInstance;
            PhServerInstance.StopHostInstance -= OnPhServerStopHostInstance;

            // Remove all handlers
            StatRptMobile.Instance.ReportStateChanged -= OnReportStateChanged;
            Status.Instance.StatusChanged -= HandleStatusChanged;

            // Settings must be saved before MobileSettingsInstance.Reset below clears them.
            SaveSettings();

            // Reset Instances of singletons
            Status.ResetInstance();
            // After these resets, Instance calls hand out new objects. PhServerInstance still
            // points to the old server until Initialize assigns it again.
            Server.ResetInstance();
            StatRptMobile.ResetInstance();
            Settings.ResetInstance();
            ServerMgr.ResetInstance();
            HostModuleState.ResetInstance();
            MobileSettingsInstance.Reset();

            // Restarting only sets up the mode, the server settings and the loaded settings. A
            // full Initialize is still needed to register handlers and start the server.
            if (ReinitializeHostAfterStop)
            {
                HostModuleState.Instance.ServerPlatform = Platform;
                HostModuleState.Instance.ServerMode = HostServerMode.MobileHost;
                Server.Instance.InitSettingsForMobileHost();
                LoadSettings();
            }

            // Raised last, so listeners see the state after the reset and any reinitialization.
            HostStopped?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Callback handlers
        /// <summary>
        /// Translates report state changes into connection state events
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Details of the event args</param>
        private void OnReportStateChanged(object sender, StatRptMobile.StateEventArgs e) {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "OnReportStateChanged Got state: {0} with error: {1}", e.State, e.Error);
            // Maps each report state to one ConnectionState. Die carries the report's error in
            // place of a state.
            switch (e.State) {
                case StatRptMobile.State.Unknown:
                    ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(ConnectionState.Disconnected));
                    break;
                case StatRptMobile.State.Listen:
                    ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(ConnectionState.Connecting));
                    break;
                case StatRptMobile.State.Wait:
                    ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(ConnectionState.Connecting));
                    break;
                case StatRptMobile.State.Connect:
                    ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(ConnectionState.Connected));
                    break;
                case StatRptMobile.State.Die:
                    ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(e.Error));
                    break;
                // An unmapped state is only logged, and no event is raised for it.
                default:
                    Log.WriteError((UInt64)DebugConstants.DetailedFunctionTrace, "OnReportStateChanged Unknown state: {0}", e.State);
                    break;
            }
        }

        /// <summary>
        /// Used to notify MobileHost that PhServer has a new client
        /// </summary>
        /// <param name="app">Reverse Control application</param>
        public void ApplicationStarted(RCApplication app) {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "ApplicationStarted Called");

            // Only one session is tracked; a second start replaces the first without removing the
            // handler already attached to it.
            CurrentRCApp = app;
            CurrentRCApp.ApplicationDisconnected += CurrentRCApp_ApplicationDisconnected;
            RCApplicationStarted?.Invoke(this, new RCApplicationStartedEventArgs(app));
        }

        /// <summary>
        /// Cleans up RCApp from the memory so the GC eats it
        /// </summary>
        private void CurrentRCApp_ApplicationDisconnected(object sender, AppIdEventArgs e)
        {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "CurrentRCApp_ApplicationDisconnected Called");

            // The handler is removed before the reference is cleared so the app no longer calls
            // back into this host. The sender is the app that disconnected; CurrentRCApp is
            // cleared only when it is that app.
            RCApplication disconnectedApp = sender as RCApplication ?? CurrentRCApp;
            disconnectedApp.ApplicationDisconnected -= CurrentRCApp_ApplicationDisconnected;
            if (disconnectedApp == CurrentRCApp) CurrentRCApp = null;

            // Deinitialize waits for this event before it can return true.
            RCApplicationStopped?.Invoke(this, new RCApplicationStoppedEventArgs());
        }

        /// <summary>
        /// Used to create Reverse Control app
        /// </summary>
        /// <param name="newClientApp">Client app that the Reverse Control app is built from</param>
        private IHostApplication CreateHostAppFromClientApp(ClientApplication newClientApp) {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "CreateHostAppFromClientApp App: {0}", newClientApp.CurrentConnection.Application);

            // Passing this host lets the new RCApplication report its start back through
            // ApplicationStarted.
            return new RCApplication(newClientApp, this);
        }

        /// <summary>
        /// Logs status changes reported by PhSettings
        /// </summary>
        private void HandleStatusChanged(int ID)
        {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "PhSettings Event: Status Changed - {0}", ID);
        }
        #endregion

        #region Settings handle

        /// <summary>
        /// Sets up the settings singleton
        /// </summary>
        /// <param name="saveActiveGatewayConfigsStatusOnly">Tells settings class to remgber `disabled` status between restarts, but not other gateway configurations</param>
        public static void SetupSettings(IPrxConfigHandler config, HostServerPlatform platform, HostServerMode mode, HostDeviceFormFactor formFactor, bool saveActiveGatewayConfigsStatusOnly) {
            // The lock makes creation happen once even when threads race. Later calls with other
            // arguments are ignored while an instance exists.
            lock (SettingsLock)
            {
                if (SettingsInstance == null)
                {
                    SettingsInstance = new MobileSettings(config);
                    SettingsInstance.Initialize(platform, mode, formFactor, saveActiveGatewayConfigsStatusOnly);
                }
            }
        }

        /// <summary>
        /// Throws until SetupSettings has run; it takes the same lock as setup.
        /// </summary>
        public static MobileSettings MobileSettingsInstance
        {
            get
            {
                lock (SettingsLock)
                {
                    if (SettingsInstance == null) throw new Exception("Settings should be first initialized with the call to MobileHost.SetupSettings()");
                    else return SettingsInstance;
                }
            }
        }

        /// <summary>
        /// Set only by Initialize; it stays null until a gateway is found there.
        /// </summary>
        public GatewayConfig ActiveGatewayCfg { get; private set; }

        /// <summary>
        /// Loads all the settings
        /// </summary>
        private void LoadSettings() {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "LoadSettings: Called");
            // Logging settings are loaded before the rest of the configuration.
            MobileSettingsInstance.LoadLoggingSettings();
            MobileSettingsInstance.LoadFromConfig();
        }

        /// <summary>
        /// Saves all the settings
        /// </summary>
        private void SaveSettings() {
            Log.WriteInfo((UInt64)DebugConstants.DetailedFunctionTrace, "SaveSettings: Called");
            MobileSettingsInstance.SaveToConfig();
        }
        #endregion

        /// <summary>
        /// The logger is created on first use. It is not locked, so two threads reaching it first
        /// at the same time could each create one.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(DebugLogger.Log, this);
                }
                return instanceLogger;
            }
        }
    }
}
