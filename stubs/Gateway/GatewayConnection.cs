// Part of the gateway stand-in (see Program.cs): the gateway's end of one control connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator;
using Proxy.Mono.Transport.Security;

namespace Gateway
{
    /// <summary>
    /// The gateway's end of a control connection: the ASF wire protocol as the accepting end, the
    /// connection negotiator as the server that checks the shared secret, and a message server on
    /// the control mediums that answers the gateway's functions (the status call) and calls the
    /// host's (HostFunctions).
    /// </summary>
    public sealed class GatewayConnection : MessageServer, IAsfMediumHandlerIncoming, IAsfMediumHandlerOutgoing, IMsgSrvRequestTarget
    {
        // The control connection's mediums: 017 StatRpt opens "rev-cHD" reading
        // MediumType.HostControl and writing MediumType.GatewayControl. The gateway, the accepting
        // (client) end, writes the first and reads the second.
        internal const MediumType HostControl = MediumType.MEDIUM_HOSTDATA_CLIENT;
        internal const MediumType GatewayControl = MediumType.MEDIUM_GWDATA_SERVER;
        private const ushort ControlVersion = 7;
        private const uint StatusReport = (uint)ProxyFunction.GatewayFunctions + 1;

        // The parameter types of the host's functions (HostRpcServer): i int, l long, s string.
        private static readonly Dictionary<HostFunctions, string> Signatures = new Dictionary<HostFunctions, string> {
            { HostFunctions.GetWorkstationID, "" }, { HostFunctions.SetAppName, "s" }, { HostFunctions.ReEvaluateSecurityModel, "" },
            { HostFunctions.MarkHostStatusProcessComplete, "iii" }, { HostFunctions.MarkAsGWSControlConnection, "" },
            { HostFunctions.EnableNotifications, "ii" }, { HostFunctions.EnableChangeNotifications, "iisi" },
            { HostFunctions.RequestReverseConnect, "ls" }, { HostFunctions.RequestReverseConnectEx, "ls" },
            { HostFunctions.StopHostInstance, "" }, { HostFunctions.TerminateConnection, "" }, { HostFunctions.ResendHostStatusToGateways, "" },
            { HostFunctions.TestGatewayConnection, "ss" }, { HostFunctions.PauseScreenCapture, "isii" }, { HostFunctions.ResumeScreenCapture, "" },
        };

        private static long lastSessionId;

        private readonly RunningGateway gateway;
        private readonly RunningGateway.Listener listener;
        private readonly WireProtocolAsf wire = new WireProtocolAsf(false);
        private readonly RingBufferStream incoming = new RingBufferStream();
        private readonly object mediumLock = new object();
        private readonly SessionViewer viewer;
        private IAsfDataWriter writer;
        private Stream outgoing;
        private bool incomingStarted;
        private int disconnected;

        internal GatewayConnection(RunningGateway gateway, RunningGateway.Listener listener)
        {
            this.gateway = gateway;
            this.listener = listener;
            wire.WorkstationId = listener.WorkstationId;
            wire.ProgramName = "Gateway";
            wire.Username = "Gateway";
            wire.SetCryptography(new CryptoV6Factory(null, null).Create());
            new ConnectionNegotiatorMediumHandler(wire, new SharedSecret(listener.Secret), true);
            wire.RegisterIncomingMediumHandler(this);
            wire.RegisterOutgoingMediumHandler(this);
            viewer = new SessionViewer(gateway, this);
            wire.RegisterIncomingMediumHandler(viewer);
            wire.RegisterOutgoingMediumHandler(viewer);
            wire.ReqApplication += (s, e) => Application = e.Application;
            wire.PeerInfoAvailable += (s, e) => { Host = e.DisplayName; HostWorkstationId = e.WorkstationId; };
            wire.HandshakeComplete += (s, e) => OnHandshakeComplete();
            wire.Error += (s, e) => {
                gateway.Print("connection failed: 0x{0:X8} {1}", e.Exception.HResult, e.Exception.HResult == ConnectionNegotiatorMediumHandler.E_ACCESSDENIED ? "access denied (the shared secrets differ)" : e.Exception.Message);
                gateway.OnFailed(this, e.Exception.HResult);
            };
            wire.Disconnected += (s, e) => {
                if (Interlocked.Exchange(ref disconnected, 1) != 0)
                    return;
                Close();
                viewer.Stop();
                gateway.Print("disconnected: 0x{0:X8}", e.HResult);
                gateway.OnDisconnected(this, e.HResult);
            };
            RpcDirectory = new RpcDirectory();
            RpcDirectory.RegisterServer((uint)ProxyFunction.GatewayFunctions, this);
        }

        /// <summary>The host's network name (its user id on the connection).</summary>
        public string Host { get; private set; }

        /// <summary>The host's workstation id.</summary>
        public Guid HostWorkstationId { get; private set; }

        /// <summary>The application the host connected for: "rev-cHD" (control) or a session's (e.g. "rev-cMP4").</summary>
        public string Application { get; private set; }

        /// <summary>The status calls the host made on this connection.</summary>
        public int StatusReports { get; private set; }

        internal void Accept(ITransport transport) => wire.Accept(transport);

        /// <summary>
        /// Calls a host function (a HostFunctions name) with arguments in the command line's form;
        /// prints and returns its return value and reply parameters.
        /// </summary>
        public (int Result, object[] Reply) Call(string function, params string[] args) =>
            Invoke(ParseCall(args.Length == 0 ? function : function + ":" + string.Join(",", args)));

        private (int Result, object[] Reply) Invoke((HostFunctions, object[]) call)
        {
            var (id, values) = call;
            var client = new RpcClient(this, (uint)id);
            int rc = client.Invoke(values);
            object[] reply = client.ReplyParams ?? new object[0];
            gateway.Print("call {0}({1}): {2}{3}", id, string.Join(", ", values), Describe(rc), reply.Length == 0 ? "" : " " + string.Join(", ", reply));
            return (rc, reply);
        }

        /// <summary>Asks the host for a session of an application (e.g. cMP4); prints and returns its answer.</summary>
        public int RequestSession(string application)
        {
            int rc = new RpcClient(this, (uint)HostFunctions.RequestReverseConnect).Invoke(Interlocked.Increment(ref lastSessionId), application);
            gateway.Print("session {0}: {1}", application, Describe(rc));
            return rc;
        }

        /// <summary>Sets a record of a host dataset (e.g. "hostsettings"); prints and returns the dataset's answer.</summary>
        public int SetRecord(string dataset, Proxy.Mono.Utility.PrxCom.Record record)
        {
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write((byte)DbOperation.Set); w.Write(0u); w.Write(0u); w.Write((ushort)dataset.Length); w.Write(Encoding.UTF8.GetBytes(dataset)); w.Write(record.Data);
            int rc = Invoke((uint)MsgFlags.Dataset, data.ToArray(), out Message reply);
            rc = rc == (int)ReturnValue.Success ? BitConverter.ToInt32(reply.Data, 0) : rc;
            gateway.Print("set {0}: {1}", dataset, Describe(rc));
            return rc;
        }

        internal static (HostFunctions, object[]) ParseCall(string call)
        {
            string[] parts = call.Split(':', 2);
            if (!Enum.TryParse(parts[0], out HostFunctions function) || !Enum.IsDefined(function))
                throw new ArgumentException("--call: no host function " + parts[0]);
            string signature = Signatures[function];
            string[] args = parts.Length > 1 ? parts[1].Split(',') : new string[0];
            if (args.Length > signature.Length)
                throw new ArgumentException("--call " + function + " takes " + signature.Length + " arguments");
            var values = new object[signature.Length];
            for (int i = 0; i < values.Length; i++) {
                string arg = i < args.Length ? args[i] : null;
                try {
                    values[i] = signature[i] == 's' ? arg ?? "" : signature[i] == 'l' ? (object)long.Parse(arg ?? "0") : int.Parse(arg ?? "0");
                }
                catch (FormatException) {
                    throw new ArgumentException("--call " + function + ": argument " + (i + 1) + " is a number, not " + arg);
                }
            }
            return (function, values);
        }

        private static string Describe(int rc) =>
            string.Format("0x{0:X8}", rc) + (Enum.IsDefined(typeof(ReturnValue), rc) ? " " + (ReturnValue)rc : "");

        private void OnHandshakeComplete()
        {
            // A session the gateway asked for: this end is the viewer's.
            if (Application != null && Application != "rev-cHD") {
                gateway.Print("session {0}: host \"{1}\"", Application, Host);
                viewer.Start();
                return;
            }
            gateway.Print("negotiated: host \"{0}\" workstation {1}", Host, HostWorkstationId);
            lock (mediumLock) {
                // Ask the host for its control medium unless it already started it, and start ours.
                if (!incomingStarted)
                    writer.SendMediumControlReqStart(GatewayControl, ControlVersion);
            }
            StartOutgoing();
            Start(new ConnectionInfo { Protocol = listener.Protocol.ToString(), Port = listener.Port, Application = "rev-cHD" }, wire, incoming, outgoing);
            Task.Run(() => {
                Invoke((HostFunctions.MarkAsGWSControlConnection, new object[0]));
                gateway.OnControlConnected(this);
                foreach (string call in gateway.Calls)
                    Invoke(ParseCall(call));
                if (gateway.Session != null)
                    RequestSession(gateway.Session);
            });
        }

        private void StartOutgoing()
        {
            lock (mediumLock) {
                if (outgoing != null)
                    return;
                writer.SendMediumStart(HostControl);
                outgoing = new AsfDataStream(writer, HostControl, ControlVersion);
            }
        }

        protected override void OnDisconnect() => wire.Close();

        // The gateway's functions: the status call is answered; the others are not served.
        public int Request(Message request, IMsgSrvReplyTarget replyTarget)
        {
            if (new RpcCommand(request).Function != StatusReport) {
                RpcServer.Reply((int)ReturnValue.Unimplemented, request.ID, replyTarget);
                return (int)ReturnValue.Unimplemented;
            }
            StatusReports++;
            gateway.Print("status report from \"{0}\"", Host);
            RpcServer.Reply((int)ReturnValue.Success, request.ID, replyTarget);
            gateway.OnStatusReported(this);
            // The gateway reads the host's status after its status call; a host that reports it no
            // longer runs (it is shutting down) has its control connection ended.
            Task.Run(() => {
                if (HostState() == 0) {
                    gateway.Print("host \"{0}\" stopped: closing its control connection", Host);
                    Close();
                }
            });
            return 0;
        }

        // The host's "hoststate" (its status dataset, 018 StatusDataset; 0: not running), -1 if unread.
        private int HostState()
        {
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write((byte)DbOperation.Get); w.Write(0u); w.Write(0u); w.Write((ushort)10); w.Write(Encoding.UTF8.GetBytes("hoststatus"));
            if (Invoke((uint)MsgFlags.Dataset, data.ToArray(), out Message reply) != (int)ReturnValue.Success || reply.Data.Length < 8 || BitConverter.ToInt32(reply.Data, 0) < 0)
                return -1;
            return new Proxy.Mono.Utility.PrxCom.Record(reply.Data[8..]).GetField(0, out int state) ? state : -1;
        }

        #region The control mediums

        public MediumType IncomingMediumId => GatewayControl;

        public MediumType OutgoingMediumId => HostControl;

        public void InitIncoming(IAsfDataWriter asfOutgoingProcessor) => writer = asfOutgoingProcessor;

        public void OnStartIncoming()
        {
            lock (mediumLock)
                incomingStarted = true;
        }

        public void OnStopIncoming() => incoming.CancelCurrentOperations();

        public Task ProcessData(byte[] buf, int offset, int count)
        {
            incoming.Write(buf, offset, count);
            return Task.CompletedTask;
        }

        public void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION msg) { }

        public void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL msg) { }

        public void OnStartOutgoing(IAsfDataWriter asfOutgoingProcessor, int version) => StartOutgoing();

        public void OnRequestStopOutgoing() { }

        public Stream GetOutgoingStream() => outgoing;

        #endregion

        /// <summary>The shared secret of the gateway config the listener stands for.</summary>
        public sealed class SharedSecret : IAuthenticationProxy
        {
            private readonly string secret;
            public SharedSecret(string secret) { this.secret = secret; }
            public bool IsFirstConnectionToKnownGateway() => false;
            public bool IsTLSCertificateSecurityMode() => false;
            public bool IsSimpleSecurityMode() => false;
            public void SetTLSCertificateSecurityMode() { }
            public string GetSimplePassword() => null;
            public string GetSharedSecret() => secret;
        }
    }
}
