using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BrideNor.Host;
using BrideNor.Interfaces;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.TransportTCP;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Xunit;

namespace Tests
{
// MobileHost (011) against the stand-in gateway on loopback. The settings singleton is set up once
// with this class's config, so each test puts its settings there and has them loaded again.
[Collection("MobileSettings")]
public class MobileHostTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

    internal sealed class MemoryConfig : EmptyConfigHandler, IPrxConfigHandler
    {
        public Dictionary<string, string> Values = new Dictionary<string, string>();
        void IPrxConfigHandler.GetValue(string name, out string value) => Values.TryGetValue(name, out value);
        void IPrxConfigHandler.SetValue(string name, string value) => Values[name] = value;
        void IPrxConfigHandler.RemoveValue(string name) => Values.Remove(name);
    }

    internal sealed class Info : IPrxPlatformInfoHandler
    {
        public string CurrentUsername => "user";
        public string MachineName => "phone";
        public string PlatformName => "Android";
        public Version PlatformVersion => new Version(14, 0);
        public string PlatformVersionAsString { get; set; } = "14.0";
        public ushort PlatformID => 3;
        public string PlatformVersionName => "Android 14";
        public string FullyQualifiedDomainName => "phone";
        public string MACAddresses => "";
        public int SessionId => 0;
        public bool IsDCReachable => false;
        public IWebProxyConfiguration WebProxyConfiguration => null;
        public string IPv4Address => "127.0.0.1";
        public void GetConnectionNegotiatorEncryptionKeyLengths(out uint min, out uint max, out uint desired) => (min, max, desired) = (128, 256, 256);
        public string ClientUniqueCode => "test";
        public string SystemUserName => "user";
    }

    // Also the front end's platform (FrontEndTests): it sets the invocation URL, MDM configuration and log archive.
    internal sealed class Platform : IPlatformServices
    {
        public Platform()
        {
            TransportTCP.Initialize();
            Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler = PlatformInfo;
        }
        public IPrxLog Logger { get; } = new SystemDiagnosticsLogger();
        public IPrxConfigHandler Config => Settings;
        public IPrxPlatformInfoHandler PlatformInfo { get; } = new Info();
        public ICryptoV6Factory CreateCryptoV6Factory() => new CryptoV6Factory(null, null);
        public ClipboardServices CreateClipboardServices() => new ClipboardServices();
        public string InvocationUrl, LogArchive;
        public MDMConfiguration Mdm;
        public int LogsDeleted;
        public string GetUrlInvocationString(bool resetUrl) { string url = InvocationUrl; if (resetUrl) InvocationUrl = null; return url; }
        public event EventHandler<EventArgs> UrlInvocationStringReady;
        public MDMConfiguration GetMDMConfiguarion() => Mdm;
        public event EventHandler<EventArgs> MDMConfigurationChanged;
        public void SubscribeForMDMConfigurationChange() { }
        public void UnsubscribeFromMDMConfigurationChange() { }
        public string PrepareLogFilesForSharingAsArchive() => LogArchive;
        public void DeleteLogFiles() => LogsDeleted++;
        public long CalculateLogFilesSize() => 0;
        public void Pause() { }
        public void Resume() { }
        public void Stop() { }
    }

    internal static readonly MemoryConfig Settings = new MemoryConfig();

    // Settings JSON with one TCP gateway on 127.0.0.1 at port.
    internal static string Gateways(int port) =>
        @"{""gatewayconfigs"":[{""stationspecifier"":""127.0.0.1"",""protocol"":""TCP"",""port"":" + port + @",""sharedsecret"":""s3cret""}]}";

    // Starts the stand-in gateway on a free loopback TCP port; the settings file it serves then names that port.
    // What the gateway prints goes to output (none: nowhere).
    internal static Gateway.RunningGateway StartGateway(string file, TextWriter output = null)
    {
        File.WriteAllText(file, Gateways(0));
        Gateway.RunningGateway gateway = Gateway.Program.Start(new[] { "--settings", file, "--listen", "TCP:0" }, output ?? TextWriter.Null);
        File.WriteAllText(file, Gateways(gateway.PortOf(TransportProtocols.TCP)));
        return gateway;
    }

    // Sets the host's settings up on the tests' store holding the given settings JSON (null: none
    // saved); returns the platform whose info they read.
    internal static Platform SetUpSettings(string settingsJson)
    {
        var platform = new Platform();
        MobileHost.SetupSettings(Settings, HostServerPlatform.Android, HostServerMode.MobileHost, HostDeviceFormFactor.Phone, false);
        Settings.Values.Clear();
        Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Clear(); // PhServerTests leaves its gateways
        if (settingsJson != null)
            Settings.Values["settings"] = WebUtility.UrlEncode(settingsJson);
        MobileHost.MobileSettingsInstance.Reset();
        return platform;
    }

    // Starts a cMP4 session as 017 HostRpcServer.RequestReverseConnect does once its licence check
    // has passed (it never passes here: License holds no licence): the same wait for the session and
    // StartReverseConnection call with its cMP4 parameters, on the host's control connection to the
    // saved gateway (found by its key, once the gateway has marked it); true once the host's
    // application for the session started.
    internal static bool StartSessionBehindLicenceCheck(long id)
    {
        HostMessageServer control = null;
        Front.Until(() => (control = HostMessageServerManager.Instance.FindControlConnectionByReference(Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs[0].Key)) != null);
        ConnectionInfo ci = control.CurrentConnection;
        string key = ci.Reference + "|rev-cMP4";
        using var started = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);
        Server.Instance.RegisterReverseConnectionWaiting(key, started);
        ServerMgr.Instance.StartReverseConnection(ci.Protocol, ci.Port, "rev-cMP4", ci.Station, key, id.ToString(), MediumType.MEDIUM_MOBILEHOSTMEDIA_CLIENT,
            MediumType.MEDIUM_MOBILEHOSTMEDIA_SERVER, 3, new HostGatewayAuthenticationProxy(Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.ByKey(ci.Reference)),
            ci.CertErrorWithAction, true, false, null, "");
        bool signalled = started.WaitOne(30000);
        Server.Instance.UnregisterReverseConnectionWaiting(key, started);
        return signalled;
    }

    // A host set up with the given settings JSON (null: none saved).
    private static MobileHost NewHost(string settingsJson) => new MobileHost(SetUpSettings(settingsJson));

    [Fact]
    public async Task Host_ConnectsToGateway_StopsOnGatewaysRequest()
    {
        string file = Path.Combine(Path.GetTempPath(), "mobilehost-gw-" + Guid.NewGuid().ToString("N") + ".json");
        Gateway.RunningGateway gateway = StartGateway(file);
        try
        {
            var connected = new TaskCompletionSource<Gateway.GatewayConnection>(TaskCreationOptions.RunContinuationsAsynchronously);
            var reported = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var stopAsked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            gateway.ControlConnected += c => connected.TrySetResult(c);

            // A host that found no gateway keeps no handlers: the next host's events reach only that host.
            MobileHost failed = NewHost(null);
            bool failedRaised = false;
            failed.ConnectionStateChanged += (s, e) => failedRaised = true;
            failed.StopHostInstance += (s, e) => failedRaised = true;
            failed.HostStopped += (s, e) => failedRaised = true;
            Assert.Throws<MissingGatewayConfiguration>(() => failed.Initialize(HostServerPlatform.Android, false));

            MobileHost host = NewHost(Gateways(gateway.PortOf(TransportProtocols.TCP)));
            host.ConnectionStateChanged += (s, e) => { if (e.State == ConnectionState.Connected) reported.TrySetResult(true); };
            host.StopHostInstance += (s, e) => stopAsked.TrySetResult(true);
            host.HostStopped += (s, e) => stopped.TrySetResult(true);
            host.Initialize(HostServerPlatform.Android, false);

            Gateway.GatewayConnection connection = await connected.Task.WaitAsync(Limit);
            await reported.Task.WaitAsync(Limit);

            Assert.Equal((int)ReturnValue.Success, (await Task.Run(() => connection.Call("StopHostInstance")).WaitAsync(Limit)).Result);
            await stopAsked.Task.WaitAsync(Limit);

            // The host's stop reports the shutdown to the gateway and waits (up to 30 s) for the
            // control connection to end: the gateway ends it.
            Assert.True(host.Deinitialize());
            gateway.Stop();
            await stopped.Task.WaitAsync(Limit);
            Assert.False(failedRaised);
        }
        finally
        {
            gateway.Stop();
            File.Delete(file);
        }
    }

    // RCApplication on a loopback session (the session tests cover its sending and its end): a
    // restart of the outgoing stream from this end is told apart from the viewer's.
    [Fact]
    public async Task RCApplication_RestartOutgoingStream_RaisesItsOwnRestart()
    {
        var (hostEnd, viewer) = await ServerMgrTests.Connect("rev-cMP4", "rc", MediumType.MEDIUM_MOBILEHOSTMEDIA_CLIENT, MediumType.MEDIUM_MOBILEHOSTMEDIA_SERVER, 3);
        var rc = new RCApplication(hostEnd, new MobileHost(new Platform()));
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var restarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        rc.OnStartOutgoing += (s, e) => started.TrySetResult();
        rc.OnRestartOutgoing += (s, e) => restarted.TrySetException(new Exception("not the viewer's restart"));
        rc.OnInternalRestartOutgoing += (s, e) => restarted.TrySetResult();
        var reading = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.BeginReading += (s, e) => reading.TrySetResult();
        rc.Start();
        viewer.LocalSinkAttached();
        await reading.Task.WaitAsync(Limit);
        viewer.CurrentConnection.ProtocolVersion = 3;
        viewer.RequestStartIncoming();
        viewer.SendMediumStartSequence();
        await started.Task.WaitAsync(Limit);

        rc.RestartOutgoingStream();
        await restarted.Task.WaitAsync(Limit);
        viewer.Close();
    }
}
}
