using System;
using System.Collections.Generic;
using System.Threading;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;

namespace Proxy.Mono.Host.PhServer
{
    /// <summary>
    /// The host server. Start registers the host applications with ServerMgr and starts status
    /// reporting (StatRpt), which keeps a control connection ("rev-cHD") to each configured gateway;
    /// a HostMessageServer serves the gateway's calls on it (HostRpcServer, the settings and status
    /// datasets). A connection to a registered application gets the host application its factory
    /// makes, started at once; a reverse connection a gateway asked for (RequestReverseConnect) is
    /// then signalled. Stop reports the shutdown to the gateways, ends the connections and raises
    /// ExitInstance.
    /// </summary>
    public class Server
    {
        /// <summary>Makes the host application of a connection to a registered application.</summary>
        public delegate IHostApplication HostApplicationFactory(ClientApplication clientApp);

        /// <summary>The application of the control connection to a gateway (StatRpt).</summary>
        private const string ControlApplication = "rev-cHD";

        private static readonly object instanceLock = new object();
        private static readonly Dictionary<string, HostApplicationFactory> applications = new Dictionary<string, HostApplicationFactory>();
        private static ICryptoV6Factory cryptoProvider;
        private static Server instance;

        private readonly object thisLock = new object();
        private readonly List<IHostApplication> hostApplications = new List<IHostApplication>();
        private readonly Dictionary<string, EventWaitHandle> reverseConnectionsWaiting = new Dictionary<string, EventWaitHandle>();
        private readonly RpcDirectory rpcDirectory = new RpcDirectory();
        private readonly DbDirectory dbDirectory = new DbDirectory();
        private ClipboardServices clipboardServices;
        private bool statusReporting;
        private InstanceLogger instanceLogger;

        /// <summary>The server has stopped (Stop).</summary>
        public event EventHandler ExitInstance;

        /// <summary>A gateway asked this host to stop (HostRpcServer StopHostInstance).</summary>
        public event EventHandler StopHostInstance;

        public static Server Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = new Server();
                    return instance;
                }
            }
        }

        /// <summary>
        /// The next Instance is a new server, with new status reporting.
        /// </summary>
        public static void ResetInstance()
        {
            lock (instanceLock)
                instance = null;
            StatRpt.ResetInstance();
        }

        public static IStatusReport StatusReport
        {
            get
            {
                return StatRpt.Instance;
            }
        }

        public HostServerMode ServerMode
        {
            get
            {
                return HostModuleState.Instance.ServerMode;
            }
        }

        public static void RegisterApplication(string application, HostApplicationFactory factory)
        {
            lock (applications)
                applications[application] = factory;
        }

        /// <summary>The cryptography of the server's connections (ServerMgr's, from Start on).</summary>
        public static void RegisterCryptoProvider(ICryptoV6Factory factory)
        {
            cryptoProvider = factory;
        }

        /// <summary>
        /// Serves the gateways' calls (host functions, settings and status datasets) on the control
        /// connections; with statusReporting, Start reports to the configured gateways.
        /// </summary>
        public void Init(ClipboardServices clipboard, bool statusReporting)
        {
            clipboardServices = clipboard;
            this.statusReporting = statusReporting;
            HostRpcServer.Init(rpcDirectory);
            Settings.Instance.Init(dbDirectory);
            Status.Instance.Init(dbDirectory);
        }

        /// <summary>
        /// The settings take the platform and mode this host runs in (HostModuleState).
        /// </summary>
        public void InitSettingsForMobileHost()
        {
            Settings.Instance.InitializePlatform(HostModuleState.Instance.ServerPlatform);
            Settings.Instance.InitializeMode(HostModuleState.Instance.ServerMode);
        }

        public void Start()
        {
            Log.WriteInfo("Start (status reporting {0})", statusReporting);
            ServerMgr mgr = ServerMgr.Instance;
            if (cryptoProvider != null)
                mgr.SetCryptographyV6(cryptoProvider);
            mgr.NewApplication += OnNewApplication;
            mgr.ReverseConnectionError += OnReverseConnectionError;
            mgr.AddApplication(ControlApplication);
            lock (applications)
                foreach (string application in applications.Keys)
                    mgr.AddApplication(application);

            SettingsContextManager.Instance.SettingsContextAdded += OnSettingsContextAdded;
            SettingsContextManager.Instance.SettingsContextDeleted += OnSettingsContextDeleted;
            SettingsContextManager.Instance.SettingsContextChanged += OnSettingsContextChanged;

            InitializeMacroSubstitutionMappings(mgr.NetworkName, Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler, Settings.Instance, Status.Instance);
            HostMessageServerManager.Instance.Stopping = false;
            Status.Instance.State = HostState.stateRunningNotConnected;
            StatRptMobile.Report(StatRptMobile.State.Listen);
            if (statusReporting)
                StatusReport.StatusReportStartup();
        }

        public void Stop()
        {
            Log.WriteInfo("Stop");
            HostMessageServerManager.Instance.Stopping = true;
            if (statusReporting)
                StatusReport.StatusReportShutdown();
            else
                Status.Instance.State = HostState.stateNotRunning;

            ServerMgr mgr = ServerMgr.Instance;
            mgr.NewApplication -= OnNewApplication;
            mgr.ReverseConnectionError -= OnReverseConnectionError;
            SettingsContextManager.Instance.SettingsContextAdded -= OnSettingsContextAdded;
            SettingsContextManager.Instance.SettingsContextDeleted -= OnSettingsContextDeleted;
            SettingsContextManager.Instance.SettingsContextChanged -= OnSettingsContextChanged;
            foreach (IHostApplication app in HostApplications(null))
                app.Stop();
            HostMessageServerManager.Instance.StopAll();
            mgr.RemoveApplication(ControlApplication);
            lock (applications)
                foreach (string application in applications.Keys)
                    mgr.RemoveApplication(application);

            StatRptMobile.Report(StatRptMobile.State.Unknown);
            ExitInstance?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A gateway asked the host instance of the context to stop.
        /// </summary>
        public void NotifyStopHostInstance(string context)
        {
            Log.WriteInfo("NotifyStopHostInstance({0})", context);
            StopHostInstance?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ends the host applications of the context, telling their peers the error; false if none ran.
        /// </summary>
        public bool TerminateConnection(int error, string context)
        {
            List<IHostApplication> apps = HostApplications(context);
            foreach (IHostApplication app in apps)
            {
                app.SendError(error);
                app.Stop();
            }
            return apps.Count > 0;
        }

        /// <summary>
        /// Hands the pause to the host applications of the context that can pause
        /// (IHostRCApplication, the values in its order); false if none took it.
        /// </summary>
        public bool PauseScreenCapture(string context, int sessionID, string agentID, byte type, byte durationInSec, long id)
        {
            Log.WriteInfo("PauseScreenCapture({0}, {1}, {2}, {3}, {4}, {5})", context, sessionID, agentID, type, durationInSec, id);
            List<IHostRCApplication> apps = RCApplications(context);
            foreach (IHostRCApplication app in apps)
                app.RequestPauseTime(sessionID, type, durationInSec, id, agentID);
            return apps.Count > 0;
        }

        /// <summary>
        /// Hands the end of that pause to the same applications; false if none took it.
        /// </summary>
        public bool ResumeScreenCapture(string context, long id)
        {
            Log.WriteInfo("ResumeScreenCapture({0}, {1})", context, id);
            List<IHostRCApplication> apps = RCApplications(context);
            foreach (IHostRCApplication app in apps)
                app.RequestResumeTime(id);
            return apps.Count > 0;
        }

        public void RegisterReverseConnectionWaiting(string key, EventWaitHandle handle)
        {
            lock (thisLock)
                reverseConnectionsWaiting[key] = handle;
        }

        public void UnregisterReverseConnectionWaiting(string key, EventWaitHandle handle)
        {
            lock (thisLock)
            {
                EventWaitHandle registered;
                if (reverseConnectionsWaiting.TryGetValue(key, out registered) && registered == handle)
                    reverseConnectionsWaiting.Remove(key);
            }
        }

        /// <summary>
        /// Fills the macros of a network name: %COMPUTERNAME%, %USERNAME% and %PLATFORM% from the
        /// platform, %WORKSTATIONID% from the settings, %USER% from the status.
        /// </summary>
        public static void InitializeMacroSubstitutionMappings(NetworkName name, IPrxPlatformInfoHandler platformInfo, Settings settings, Status status = null)
        {
            name.SetMacroSubstitution("COMPUTERNAME", platformInfo.MachineName);
            name.SetMacroSubstitution("USERNAME", platformInfo.CurrentUsername);
            name.SetMacroSubstitution("PLATFORM", platformInfo.PlatformName);
            name.SetMacroSubstitution("WORKSTATIONID", settings.WorkstationID);
            if (status != null)
                name.SetMacroSubstitution("USER", status.User);
        }

        private void OnNewApplication(string station, ClientApplication clientApp)
        {
            string application = clientApp.CurrentConnection.Application;
            Log.WriteInfo("connection from {0} for {1} (reference {2})", station, application, clientApp.CurrentConnection.Reference);
            if (application == ControlApplication)
            {
                HostMessageServer server = new HostMessageServer();
                server.RpcDirectory = rpcDirectory;
                server.DbDirectory = dbDirectory;
                server.Start(clientApp);
                return;
            }

            HostApplicationFactory factory;
            lock (applications)
                applications.TryGetValue(application, out factory);
            IHostApplication app = factory == null ? null : factory(clientApp);
            if (app == null)
            {
                clientApp.Close();
                return;
            }
            lock (thisLock)
                hostApplications.Add(app);
            app.ApplicationDisconnected += OnApplicationDisconnected;
            app.Start();

            EventWaitHandle waiting;
            lock (thisLock)
                if (reverseConnectionsWaiting.TryGetValue(clientApp.CurrentConnection.Reference ?? "", out waiting))
                    waiting.Set();
        }

        private void OnApplicationDisconnected(object sender, AppIdEventArgs e)
        {
            lock (thisLock)
                hostApplications.RemoveAll(app => app.Id == e.Id);
        }

        private void OnReverseConnectionError(string host, Exception ex)
        {
            StatusReport.ProcessMessageServerConnectionError(host, ex);
            if (!HostMessageServerManager.Instance.Connected)
                StatRptMobile.Report(Status.Instance.StatusReportingState == StatusReportingModuleState.error ? StatRptMobile.State.Die : StatRptMobile.State.Wait, ex);
        }

        private void OnSettingsContextAdded(object sender, SettingsContextChangedEventArgs e)
        {
            StatRpt.Instance.ProcessSettingsContextAdded(e.SettingsContext);
        }

        private void OnSettingsContextDeleted(object sender, SettingsContextChangedEventArgs e)
        {
            StatRpt.Instance.ProcessSettingsContextDeleted(e.SettingsContext);
        }

        private void OnSettingsContextChanged(object sender, SettingsContextChangedEventArgs e)
        {
            StatRpt.Instance.ProcessSettingsContextChanged(e.SettingsContext);
        }

        /// <summary>
        /// The running host applications of a context (null: all). An application's context is
        /// that of the gateway config whose key its connection's reference starts with; "Root"
        /// stands for none.
        /// </summary>
        private List<IHostApplication> HostApplications(string context)
        {
            List<IHostApplication> apps = new List<IHostApplication>();
            lock (thisLock)
            {
                foreach (IHostApplication app in hostApplications)
                {
                    string reference = app.ClientApplicationInstance.CurrentConnection.Reference ?? "";
                    GatewayConfig config = Settings.Instance.GatewayConfigs.ByKey(reference.Split('|')[0]);
                    string appContext = config == null || string.IsNullOrEmpty(config.SettingsContext) ? "Root" : config.SettingsContext;
                    if (context == null || string.Equals(appContext, context, StringComparison.OrdinalIgnoreCase))
                        apps.Add(app);
                }
            }
            return apps;
        }

        private List<IHostRCApplication> RCApplications(string context)
        {
            return HostApplications(context).FindAll(app => app is IHostRCApplication).ConvertAll(app => (IHostRCApplication)app);
        }

        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                return instanceLogger;
            }
        }
    }
}
