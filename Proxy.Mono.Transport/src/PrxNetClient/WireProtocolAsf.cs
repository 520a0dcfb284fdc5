/*
 * Drives one ASF peer session over an ITransport, either as the connecting side (Connect) or the
 * accepting side (Accept). Both entry points reset per-connection state, then start a task that is
 * not awaited; that task opens or adopts the transport and calls StartAsfSession, and later
 * failures surface through the Error event. Incoming messages reach the On* handlers, which ask a
 * matching _Log method for a verdict and act only on Log.INF_OP; a few of them also close on
 * Log.ERR. The handlers set handshake flags, which CheckForHandshakeComplete combines under
 * handshakeSync to raise HandshakeComplete once. Outgoing messages go through SendAsf and the
 * shared AsfDataWriter, and Close and ShutdownMediums tear down the mediums, the TLS layer and the
 * transport.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public sealed partial class WireProtocolAsf : IWireProtocol, IAsfMessagesAndDataHandler
    {
        /// <summary>
        /// Generated on the first construction and then shared by every instance built without an
        /// app-specific id, so all such instances report the same process id to their peers.
        /// </summary>
        private static Guid ProcessWideProcessId;

        private string appReference;
        private Guid workstationId;
        private string userName;
        private string programName;
        private string enduserClientAddr;
        private ITransport transport;
        private TransportProtocols transportProtocol;
        private string transportDestination;
        private int transportPort;
        private ProxyCertError transportCertError;
        private string applicationName;
        private bool isClosing;
        /// <summary>
        /// Guards Close and the IsClosing property. Close holds this lock and then reads and writes
        /// IsClosing, which takes the lock again; that works because Monitor locks are reentrant on
        /// the same thread.
        /// </summary>
        private object closingSync;
        /// <summary>
        /// PrepareForNewConnection creates a new source for each connection. Its token goes to the
        /// transport's OpenAsync, and Close cancels it so that an open still in progress stops.
        /// </summary>
        private CancellationTokenSource transportCancellationToken;
        /// <summary>
        /// When true, the init sequence sends an encryption request instead of the plain ACP. The
        /// handshake then also waits until both the incoming and the outgoing channels are
        /// encrypted.
        /// </summary>
        private bool peerRequestsEncryption;
        private AsfDataReader dataReader;
        private IncomingMediumInfo incomingMediumInfo;
        private OutgoingMediumInfo outgoingMediumInfo;
        private Dictionary<MediumType, IAsfMediumHandlerIncoming> IncomingMediumHandlers;
        private Dictionary<MediumType, IAsfMediumHandlerOutgoing> OutgoingMediumHandlers;
        private AsfDataWriter asfDataWriter;
        private Guid processId;
        private Guid peerWorkstationId;
        private Guid peerProcessId;
        private string peerProgramName;
        private string peerUserDisplayName;
        private uint peerANSICodePage;
        /// <summary>
        /// -1 and Guid.Empty are the reset values. SendAsfInitClientSequence announces these
        /// fields, and NotifyFyiMedControlId updates them. activeIdIsGuid tells which of the two
        /// holds the most recent control id.
        /// </summary>
        private long activeId;
        private Guid activeIdGuid;
        private bool activeIdIsGuid;
        private ushort asfProtocolVersionInUse;
        private PeerConnection peerConnectionInfo;
        private ProxyCertError acceptedCertError;
        private ushort[] interoperabilityIds;
        private bool errorState;
        private int fyiErrorCode;
        /// <summary>
        /// The got* flags record which peer messages have arrived. Of these, only gotSysFyiAcp and
        /// gotSysFyiVersion are terms in CheckForHandshakeComplete.
        /// </summary>
        private bool gotSysFyiAcp;
        private bool gotSysFyiVersion;
        private bool gotSysReqVersionCheck;
        private bool gotSysReqApplication;
        private bool gotSysFyiUserId;
        private bool gotSysFyiUserIdEx;
        private bool sentInitSequence;
        /// <summary>
        /// OnSysSetEncryption sets needUpgradeToTLS. UpgradeToTlsAsync clears it and sets
        /// upgradeToTLSCompleted. The handshake compares the two flags.
        /// </summary>
        private bool needUpgradeToTLS;
        private bool upgradeToTLSCompleted;
        /// <summary>
        /// Serialises CheckForHandshakeComplete. That method is called from several message
        /// handlers and from UpgradeToTlsAsync, which may run on different threads.
        /// </summary>
        private object handshakeSync;
        private bool handshakeCompleted;
        /// <summary>
        /// Ensures HandshakeComplete is raised at most once per instance. This flag and
        /// handshakeCompleted are set to false only in the constructor.
        /// </summary>
        private bool handshakeCompleteEventFired;
        /// <summary>
        /// Holds a MEDIUM_REQ_START from the peer until the peer's MEDIUM_START arrives.
        /// OnMediumStart then starts the outgoing stream and clears these three fields.
        /// </summary>
        private bool gotMediumControlReqStart;
        private MediumType mediumForControlReqStart;
        private int protocolVersionForControlReqStart;
        private Stream sslStream;
        private ITlsUpgradeProvider tlsUpgradeProvider;
        /// <summary>
        /// True only while sslStream has replaced the transport stream in the writer.
        /// ShutdownMediums tears down the TLS layer only when this is set.
        /// </summary>
        private bool exchangeOrginalTransportStreamForSslStream;
        private InstanceLogger instanceLogger;

        // {contanst public
        //
        public event EventHandler<WireProtocolHandshakeCompleteEventArgs> HandshakeComplete;
        public event EventHandler<WireProtocolReqApplicationEventArgs> ReqApplication;
        public event EventHandler<WireProtocolPeerAppSinkAttachedEventArgs> PeerAppSinkAttached;
        public event EventHandler<WireProtocolConnectProgressEventArgs> ConnectProgress;
        public event EventHandler<WireProtocolErrorEventArgs> Error;
        public event EventHandler<WireProtocolFyiErrorCodeEventArgs> SysFyiErrorCode;
        public event EventHandler<WireProtocolFyiNonFatalErrorEventArgs> SysFyiNonFatalError;
        public event EventHandler<WireProtocolDisconnectedEventArgs> Disconnected;
        public event AsfEventHandler<ASF_SYS_REQ_APPOPTIONS> SysReqAppOptions;
        public event AsfEventHandler<ASF_FYI_APPOPTIONS> SysFyiAppOptions;
        public event EventHandler<WireProtocolFyiSessionLengthEventArgs> FyiSessionLength;
        public event EventHandler<WireProtocolysFyiVersionDetailEventArgs> FyiVersionDetail;
        public event EventHandler<EventArgs> FyiEndOfSession;
        public event EventHandler<WireProtocolFyiTrialInformationEventArgs> FyiTrialInformation;
        public event EventHandler<WireProtocolTimeEventArgs> AsfTime;
        public event EventHandler<WireProtocolTickEventArgs> AsfTick;
        public event EventHandler<WireProtocolFyiControlIdEventArgs> FyiMedControlId;
        public event EventHandler<WireProtocolFyiShowMessageEventArgs> FyiShowMessage;
        public event EventHandler<WireProtocolEncryptionEventArgs> ReqEncryption;
        public event EventHandler<WireProtocolEncryptionEventArgs> SetEncryption;
        //
        // }

        //
        // {contanst public added for utility
        //
        public event EventHandler<WireProtocolPeerInfoEventArgs> PeerInfoAvailable;
        public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
        public event EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint;
        public event EventHandler<WireProtocolRequestAutocheckpoint> RequestAutocheckpoint;
        public event EventHandler<WireProtocolPauseTime> RequestPauseTime;
        public event EventHandler<WireProtocolResumeTime> RequestResumeTime;
        public event EventHandler<WireProtocolScreenParameters> RequestScreenParameters;
        public event EventHandler<WireProtocolRestrictRights> RestrictRights;
        public event EventHandler<WireProtocolRequestCommand> RequestCommand;
        //
        // }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolAsf(bool p_IsServer, Guid? p_appSpecificProcessId = null)
        {
            this.IsServer = p_IsServer;
            this.transportPort = 0;
            // The handshake cannot complete while this stays false, because it is the first term
            // checked in CheckForHandshakeComplete.
            this.ProtocolStateValidASF = false;
            this.workstationId = Guid.Empty;
            this.transportProtocol = TransportProtocols.NONE;
            this.peerRequestsEncryption = false;
            this.gotSysFyiAcp = false;
            this.gotSysFyiVersion = false;
            this.gotSysReqVersionCheck = false;
            this.gotSysReqApplication = false;
            this.gotSysFyiUserId = false;
            this.gotSysFyiUserIdEx = false;
            this.sentInitSequence = false;
            this.needUpgradeToTLS = false;
            this.upgradeToTLSCompleted = false;
            this.handshakeSync = new object();

            this.handshakeCompleted = false;
            this.handshakeCompleteEventFired = false;
            this.acceptedCertError = null;
            this.gotMediumControlReqStart = false;
            this.mediumForControlReqStart = MediumType.MEDIUM_NONE;
            this.protocolVersionForControlReqStart = 0;
            this.sslStream = null;
            this.exchangeOrginalTransportStreamForSslStream = false;

            // Outgoing Rev may be associated with App by specifying a guid
            this.AppSpecificProcessId = p_appSpecificProcessId;

            // Lazy one-time set-up of the static id. It is tested against default(Guid), so an
            // all-empty id is treated as not yet generated.
            if (WireProtocolAsf.ProcessWideProcessId == default(Guid))
                WireProtocolAsf.ProcessWideProcessId = Guid.NewGuid();

            // An app-specific id, if given, takes precedence over the process-wide one for this
            // instance.
            this.processId = this.AppSpecificProcessId ?? WireProtocolAsf.ProcessWideProcessId;

            this.IncomingMediumHandlers = new Dictionary<MediumType, IAsfMediumHandlerIncoming>();
            this.OutgoingMediumHandlers = new Dictionary<MediumType, IAsfMediumHandlerOutgoing>();
            // The writer receives a callback rather than a snapshot, so every use reads the
            // current IsClosing value under closingSync.
            this.asfDataWriter = new AsfDataWriter(() => this.IsClosing);
            this.closingSync = new Object();

            this.errorState = false;
        }

        public bool IsServer { get; private set; }
        public Guid? AppSpecificProcessId { get; private set; }
        public ICryptoV6 Cryptography { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCryptography(ICryptoV6 cryptography)
        {
            // The cryptography object can be set only once. A second call throws until
            // ShutdownMediums clears the property after tearing down the TLS layer.
            if (cryptography == null)
                throw new ArgumentNullException(nameof(cryptography));
            if (this.Cryptography != null)
                throw new InvalidOperationException("Cryptography object was already set");

            this.Cryptography = cryptography;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableOutgoingEncryption()
        {
            // Sets the same flag that SendAsfInitClientSequence and CheckForHandshakeComplete
            // read. It therefore has to be called before the init sequence goes out to affect
            // which messages are sent.
            this.peerRequestsEncryption = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect(ITransport p_transport, TransportProtocols p_protocol, string p_destination, int p_port, ProxyCertError p_certError = null)
        {
            // The reset runs before the new arguments are stored. If a null argument then throws,
            // the instance is left reset, with no transport.
            this.PrepareForNewConnection();

            this.transport = p_transport ?? throw new ArgumentNullException(nameof(p_transport));

            this.transportProtocol = p_protocol;
            this.transportDestination = p_destination ?? throw new ArgumentNullException(nameof(p_destination));
            this.transportPort = p_port;
            this.transportCertError = p_certError;

            // Both medium infos start with no handler. BeginIncomingStream and StartOutgoingStream
            // fill them in once a medium starts.
            this.incomingMediumInfo = new IncomingMediumInfo()
            {
                Handler = null,
            };

            this.outgoingMediumInfo = new OutgoingMediumInfo()
            {
                Handler = null,
                DataStream = null,
                Buffer = new byte[65536]
            };

            // The returned task is not awaited. Connect returns as soon as opening begins, and
            // open or session-start failures arrive through the Error event rather than as
            // exceptions thrown from Connect.
            InitTransport();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Accept(ITransport p_transport)
        {
            this.PrepareForNewConnection();

            this.transport = p_transport ?? throw new ArgumentNullException(nameof(p_transport));

            this.incomingMediumInfo = new IncomingMediumInfo()
            {
                Handler = null,
            };

            this.outgoingMediumInfo = new OutgoingMediumInfo()
            {
                Handler = null,
                DataStream = null,
                Buffer = new byte[65536]
            };

            // As with Connect, the task is not awaited. Failures are reported through Error, and
            // the mediums are then shut down.
            RunAcceptAsync(p_transport);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PrepareForNewConnection()
        {
            // Resets only connection-scoped values. The handshake flags, the got* flags and the
            // registered medium handlers are not touched here and keep their current values.
            this.transport = null;
            this.transportProtocol = TransportProtocols.NONE;
            this.transportDestination = null;
            this.transportPort = 0;
            this.transportCertError = null;
            this.IsClosing = false;
            this.peerWorkstationId = Guid.Empty;
            this.peerProcessId = Guid.Empty;
            this.peerProgramName = null;
            this.peerUserDisplayName = null;
            this.peerANSICodePage = 0;
            // -1 marks that no 64-bit control id has been received yet for this connection.
            this.activeId = -1L;
            this.activeIdGuid = Guid.Empty;
            this.activeIdIsGuid = false;

            this.asfProtocolVersionInUse = 0;
            this.peerConnectionInfo = null;
            // A new source is created each time, so the cancellation from a previous Close does
            // not carry over into the new connection's OpenAsync.
            this.transportCancellationToken = new CancellationTokenSource();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendRevConnectId(string connectId)
        {
            // Only the non-server side sends this. On a server the assertion flags the misuse and
            // the method returns without sending anything.
            if (this.IsServer)
            {
                Contract.Assert(false);
                return;
            }

            this.SendAsf(new ASF_REQ_CALLABLE { ConnectId = connectId });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlReqStop()
        {
            if (this.IsServer)
            {
                Contract.Assert(false);
                return;
            }

            this.SendAsf(new ASF_MEDIUM_REQ_STOP());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiErrorCode(int p_errorCode)
        {
            // The int is converted to uint in an unchecked context, so a negative code keeps its
            // bit pattern; for example, -1 goes out as 4294967295.
            this.SendAsf(new ASF_FYI_ERRORCODE { ErrorCode = (uint)p_errorCode });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close(bool processCloseOnDispose = false)
        {
            lock (this.closingSync)
            {
                // Only the first Close does any work. Later calls, including the one from
                // OnTransportDisconnected after an earlier close, return here.
                if (this.IsClosing)
                    return;

                // An orderly close tells the peer the session ends; an abort just drops it.
                if (this.transport != null && !processCloseOnDispose)
                    try { this.SendAsf(new ASF_SYSTEM_CONTROL { subcode = SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ENDOFSESSION }); } catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is PrxNetClientException) { }

                // Runs after the end-of-session message and before the transport closes, so the
                // message can still be written. IsClosing stays false until the end, so the
                // writer's callback does not report closing while that message is sent.
                this.transportCancellationToken?.Cancel();

                //
                // This thread may not be the thread that is currently writing to the
                // transport
                //
                if (this.transport != null)
                {
                    // Close errors from the transport are ignored. The field is then nulled, so
                    // later checks such as those in UpgradeToTlsAsync and ShutdownMediums see no
                    // transport.
                    try { this.transport.Close(); } catch (PrxNetClientException) { }
                    this.transport = null;
                }

                this.IsClosing = true;
                // ShutdownMediums returns a Task that is not awaited here. Every await inside it
                // is skipped for a null task, so it runs to the end before Close leaves the lock.
                this.ShutdownMediums();
            }
        }

        /// <summary>
        /// These write-only settings are read when the init sequences are built, so they must be
        /// set before the session starts to be sent.
        /// </summary>
        public string ApplicationName { [MethodImpl(MethodImplOptions.NoInlining)] set => this.applicationName = value; }
        public string AppReference { [MethodImpl(MethodImplOptions.NoInlining)] set => this.appReference = value; }
        public Guid WorkstationId { get => this.workstationId; [MethodImpl(MethodImplOptions.NoInlining)] set => this.workstationId = value; }
        public string Username { get => this.userName; [MethodImpl(MethodImplOptions.NoInlining)] set => this.userName = value; }
        public string ProgramName { get => this.programName; [MethodImpl(MethodImplOptions.NoInlining)] set => this.programName = value; }
        public Guid ProcessId => this.processId;

        /// <summary>
        /// External adjustment of protocol support
        /// Default is: 
        ///     1, // Version: 0.1
        ///     2, // Screen info, protocol shorening, ocr info
        ///     3, // PDC2 as main format, support for 16k sector sizes
        ///     4, // Tiled bitmap data
        ///     5, // User interaction
        ///     6, // UTC
        ///     7, // Text messages to/from controlling party (proctor)
        ///     8, // Time Slice (basically “netshow”)
        ///     9, // Restrict rights
        /// </summary>
        public ushort[] InteroperabilityIds { [MethodImpl(MethodImplOptions.NoInlining)] set => this.interoperabilityIds = value; }

        public string EnduserClientAddr { [MethodImpl(MethodImplOptions.NoInlining)] set => this.enduserClientAddr = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterIncomingMediumHandler(IAsfMediumHandlerIncoming handler)
        {
            // A second handler for the same medium id replaces the first. Incoming handlers
            // receive the shared writer at registration time.
            this.IncomingMediumHandlers[handler.IncomingMediumId] = handler;
            handler.InitIncoming(this.asfDataWriter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterOutgoingMediumHandler(IAsfMediumHandlerOutgoing handler)
        {
            // Outgoing handlers receive the writer only later, when StartOutgoingStream calls
            // OnStartOutgoing.
            this.OutgoingMediumHandlers[handler.OutgoingMediumId] = handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Init()
        {
            // Points the writer at the transport stream, passing true as the second argument
            // exactly for SSL and WSS transports. The data reader is set up after that.
            this.asfDataWriter.UpgradeStream(this.transport.GetStream(), this.transportProtocol == TransportProtocols.SSL || this.transportProtocol == TransportProtocols.WSS, false);
            this.InitDataReader();
        }

        #region IAsfMessagesHandler

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysReqAppOptions(ASF_SYS_REQ_APPOPTIONS info)
        {
            // Answers the peer directly with SendAppOptions(false). The SysReqAppOptions event is
            // not raised here.
            switch (this.OnSysReqAppOptions_Log(info))
            {
                case Log.INF_OP:
                    this.SendAppOptions(false);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiAppOptions(ASF_FYI_APPOPTIONS info)
        {
            switch (this.OnSysFyiAppOptions_Log(info))
            {
                case Log.INF_OP:
                    this.NotifySysFyiAppOptions(info);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL info)
        {
            // On Log.INF_OP the message is kept as the pending actual protocol; on Log.ERR the
            // session is closed.
            switch (this.OnMediumControlFyiActualProtocol_Log(info))
            {
                case Log.INF_OP:
                    this.pendingActualProtocol = info;
                    break;

                case Log.ERR:
                    this.Close();
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlRestrictRights(ASF_MED_RESTRICT_RIGHTS info)
        {
            switch (this.OnMediumControlRestrictRights_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyRestrictRights(info.rightsMask);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiConnectProgress(ASF_FYI_CONNECTPROGRESS info)
        {
            switch (this.OnSysFyiConnectProgress_Log(info))
            {
                case Log.INF_OP:
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlReqStop(ASF_MEDIUM_REQ_STOP info)
        {
            // Forwarded to the current outgoing handler, if there is one. When no outgoing medium
            // is running, the request is dropped.
            switch (this.OnMediumControlReqStop_Log(info))
            {
                case Log.INF_OP:
                    this.outgoingMediumInfo.Handler?.OnRequestStopOutgoing();
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumStop(ASF_MEDIUM_STOP info)
        {
            switch (this.OnMediumStop_Log(info))
            {
                case Log.INF_OP:
                    // The incoming side is closed for the medium type named in the message, not
                    // necessarily for the currently active handler.
                    this.EnsureIncomingMediumClosed(info.MediumType);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiUserIdEx(ASF_FYI_USER_ID_EX info)
        {
            switch (this.OnSysFyiUserIdEx_Log(info))
            {
                case Log.INF_OP:
                    // The connection details from the transport's open take precedence over those
                    // from APPSINKATTACHED. Likewise, the certificate result accepted during the
                    // open is preferred over the configured policy. No control id is passed.
                    this.gotSysFyiUserIdEx = true;
                    // The peer's identity (an accepting end sends no APPSINKATTACHED).
                    this.NotifyPeerInfoAvailable(info.WorkstationId, info.ProcessId, info.ProgramName, info.UserName, (ushort)info.ANSICodePage, this.transportConnection ?? this.peerConnectionInfo, this.acceptedCertError ?? this.transportCertError, null);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiUserId(ASF_FYI_USER_ID info)
        {
            switch (this.OnSysFyiUserId_Log(info))
            {
                case Log.INF_OP:
                    this.gotSysFyiUserId = true;
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiErrorCode(ASF_FYI_ERRORCODE info)
        {
            // The uint code from the wire is cast back to int for the event, reversing the
            // conversion done in SendSysFyiErrorCode.
            switch (this.OnSysFyiErrorCode_Log(info))
            {
                case Log.INF_OP:
                    this.NotifySysFyiErrorCode((int)info.ErrorCode);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysReqVersionCheck(ASF_REQ_VERSION_CHECK_WITH_STORAGE info)
        {
            switch (this.OnSysReqVersionCheck_Log(info))
            {
                case Log.INF_OP:
                    this.gotSysReqVersionCheck = true;
                    // The ACP reply is sent before subscribers are notified, so it is queued ahead
                    // of anything they send in response to ReqApplication.
                    this.SendAsf(new ASF_FYI_ACP { AcceptResult = 0, PeerConnectionInfo = 65536 });
                    // The application the peer asks this end for.
                    this.NotifyReqApplication(info.ApplicationName);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiAcp(ASF_FYI_ACP info)
        {
            // An accepted ACP counts toward the handshake; a Log.ERR verdict closes the session.
            switch (this.OnSysFyiAcp_Log(info))
            {
                case Log.INF_OP:
                    this.gotSysFyiAcp = true;
                    this.CheckForHandshakeComplete();
                    break;

                case Log.ERR:
                    this.Close();
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiVersion(ASF_FYI_VERSION info)
        {
            switch (this.OnSysFyiVersion_Log(info))
            {
                case Log.INF_OP:
                    this.gotSysFyiVersion = true;

                    // Only the server rechecks the handshake here. On the client the flag is still
                    // recorded and counts the next time another message triggers the check.
                    if (this.IsServer)
                    {
                        this.CheckForHandshakeComplete();
                    }
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiAppSinkAttached(ASF_FYI_APPSINKATTACHED info)
                /* further scenarios: 
                    * - New user attaches (While this implementation currently only allows a single user it already returns a bitmask to future proof it).
                    * 
                    * tracking changes:
                    * 1 = appsink attached
                    * 2 = new user attached (besides the first user)
                    * 4 = workspace assigned
                    * 8 = new connection (besides the first connection)
                    * 16 = new PID assigned
                    * 32 = new app loaded
                    * 64 = control ID changed
                    * 128 = PromptId changed
                    * 256 = wspool changed (not sprI_io_Dummy)
                    * 1024 = training mode changed
                    * 2048 = Platform and/or Engine Id changed
                    * 4096 = Redundant Device Mode changed
                    * 8192 = Trial Mode changed
                    */
        {
            switch (this.OnSysFyiAppSinkAttached_Log(info))
            {
                case Log.INF_OP:
                    this.peerANSICodePage = info.ANSICodepage;

                    // Starts from the address the peer reports in the message. For TCP transports
                    // with an open transport, the address seen by the transport replaces it
                    // whenever one is known.
                    this.peerConnectionInfo = new PeerConnection { Protocol = this.transportProtocol, Address = new PeerAddress { Name = info.RemoteIpAddress } };

                    if(this.transport != null)
                        if (IsTCPProtocol(this.transportProtocol))
                            this.peerConnectionInfo.Address = this.transportConnection?.Address ?? this.peerConnectionInfo.Address;

                    // Unlike OnSysFyiUserIdEx, this passes the configured certificate policy, not
                    // the result accepted during the open.
                    this.NotifyPeerInfoAvailable(this.peerWorkstationId, this.peerProcessId, this.peerProgramName, this.peerUserDisplayName, (ushort)this.peerANSICodePage, this.peerConnectionInfo, this.transportCertError, info.ControlId);
                    //
                    // Not to be confused with Incoming and Outgoing.
                    // We are saying here that the "app sink" is ready and waiting to talk to the other peer.
                    this.NotifyPeerAppSinkAttached();
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysReqEncryption(ASF_SET_OR_REQ_ENCRYPTION info)
        {
            switch( this.OnSysReqEncryption_Log(info))
            {
                case Log.INF_OP:
                    //
                    // FYI: enforcement of running protocol only with AES256+ must be outside the protocol itself.
                    //
                    if (this.peerRequestsEncryption == true)
                    {
                        // A server that receives the request turns outgoing encryption on for
                        // itself before answering. In both roles, the stream is started only when
                        // the flag is set.
                        if (this.IsServer)
                        {
                            this.EnableOutgoingEncryption();
                        }
                        // Starts the connection-negotiation medium with protocol version 0x32. If
                        // no outgoing handler is registered for that medium, StartOutgoingStream
                        // throws WarningSilentCloseException.
                        this.StartOutgoingStream(MediumType.MEDIUM_CONNECTION_NEGOTIATION, 0x32);
                    }
                    // The handshake is rechecked even when no stream was started, so a session
                    // without encryption can still complete here.
                    this.CheckForHandshakeComplete();
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysSetEncryption(ASF_SET_OR_REQ_ENCRYPTION info)
        {
            switch (this.OnSysSetEncryption_Log(info))
            {
                case Log.INF_OP:
                    try
                    {
                        // Once this flag is true, the TLS term of the handshake fails (true versus
                        // false) until UpgradeToTlsAsync runs. The finally block makes the recheck
                        // happen even if setting the flag throws.
                        this.needUpgradeToTLS = true;
                    }
                    finally
                    {
                        this.CheckForHandshakeComplete();
                    }

                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysReqApplication(ASF_REQ_APPLICATION info)
        {
            switch (this.OnSysReqApplication_Log(info))
            {
                case Log.INF_OP:
                    this.gotSysReqApplication = true;
                    this.NotifyReqApplication(info.ApplicationName);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiKeepAlive()
        {
            // Keep-alives are only logged and change no state.
            this.OnSysFyiKeepAlive_Log();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiActiveIdI64(ASF_FYI_ACTIVEID_I64 info)
        {
            // Incoming active ids are only logged. activeId and activeIdGuid change only through
            // the control-id handlers.
            switch (this.OnSysFyiActiveIdI64_Log(info))
            {
                case Log.INF_OP:
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiActiveIdGuid(ASF_FYI_ACTIVEID_GUID info)
        {
            switch (this.OnSysFyiActiveIdGuid_Log(info))
            {
                case Log.INF_OP:
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiTrialInformation( ASF_FYI_TRIALINFORMATION info )
        {
            switch (this.OnSysFyiTrialInformation_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyFyiTrialInformation(info.ExpirationDate, info.Days);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION info)
        {
            switch (this.OnMediumControlSetCompression_Log(info))
            {
                case Log.INF_OP:
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumStart(ASF_MEDIUM_START info)
        {
            switch (this.OnMediumStart_Log(info))
            {
                case Log.INF_OP:
                    // The incoming side starts first. Any outgoing start the peer requested
                    // earlier waits for this message.
                    this.BeginIncomingStream(info.MediumType, info.Type);

                    if (this.gotMediumControlReqStart)
                    {
                        // Uses the medium and the 8-bit version saved by OnMediumControlReqStart,
                        // then clears them so the same request is not started twice.
                        this.StartOutgoingStream(this.mediumForControlReqStart, this.protocolVersionForControlReqStart);

                        this.gotMediumControlReqStart = false;
                        this.mediumForControlReqStart = MediumType.MEDIUM_NONE;
                        this.protocolVersionForControlReqStart = 0;
                    }

                    break;

                // A warning verdict leaves the session open without starting anything. Every other
                // verdict besides Log.INF_OP closes the session.
                case Log.WARN_REPORT:
                    break;

                default:
                    this.Close();
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlReqStart(ASF_MEDIUM_REQ_START info)
        {
            switch (this.OnMediumControlReqStart_Log(info))
            {
                case Log.INF_OP:
                    this.gotMediumControlReqStart = true;
                    this.mediumForControlReqStart = info.MediumType;
                    // Only the low byte of the version is kept; for example, 0x0132 becomes 0x32.
                    this.protocolVersionForControlReqStart = (int) (info.ProtocolVersion & 0xFF);

                    // The request stays pending even for an unsupported medium. Only the client
                    // sends a stop, because SendMediumControlReqStop returns without sending on a
                    // server.
                    if (this.IsMediumSupported(info.MediumType) == false && !this.IsServer)
                        this.SendMediumControlReqStop();

                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlFyiControlIdI64(ASF_MED_FYI_CONTROLID_I64 info)
        {
            switch (this.OnMediumControlFyiControlIdI64_Log(info))
            {
                case Log.INF_OP:
                    // A server answers a 64-bit control id by sending its GUID control id, and
                    // does so before raising the event.
                    if (this.IsServer)
                        this.SendControlIdGuid();

                    this.NotifyFyiMedControlId(info.controlId);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlFyiControlIdGuid(ASF_MED_FYI_CONTROLID_GUID info)
        {
            switch (this.OnMediumControlFyiControlIdGuid_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyFyiMedControlId(info.Id);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAsfTick(ASF_TICK info)
        {
            switch (this.OnAsfTick_Log(info))
            {
                case Log.INF_OP:
                    // The tick delta and the time are passed to subscribers as raw uint values,
                    // without conversion.
                    this.NotifyAsfTick(info.deltaHundreths);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAsfTime(ASF_TIME info)
        {
            switch (this.OnAsfTime_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyAsfTime(info.dwMilliseconds);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiEndOfSession()
        {
            switch (this.OnSysFyiEndOfSession_Log())
            {
                case Log.INF_OP:
                    // NotifyFyiEndOfSession records that the peer ended the session before raising
                    // FyiEndOfSession.
                    this.NotifyFyiEndOfSession();
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiNonFatalError(ASF_FYI_NONFATALERROR info)
        {
            switch (this.OnSysFyiNonFatalError_Log(info))
            {
                case Log.INF_OP:
                    this.NotifySysFyiNonFatalError(info.requestType, info.errorCode);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysReqPauseTime(ASF_REQ_PAUSETIME info)
        {
            switch (this.OnSysReqPauseTime_Log(info))
            {
                case Log.INF_OP:
                    // The pause request passes the whole message to subscribers, whereas the
                    // resume request passes only the pause id.
                    this.NotifyRequestPauseTime(info);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysReqResumeTime(ASF_REQ_RESUMETIME info)
        {
            switch (this.OnSysReqResumeTime_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyRequestResumeTime(info.i64PauseID);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiSessionLength(ASF_FYI_SESSIONLENGTH info)
        {
            switch (this.OnSysFyiSessionLength_Log(info))
            {
                case Log.INF_OP:
                    this.NotifySysFyiSessionLength(info.sessionLength);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiVersionDetail(ASF_FYI_VERSIONDETAIL info)
        {                        
            switch (this.OnSysFyiVersionDetail_Log(info))
            {
                case Log.INF_OP:
                    // The interoperability ids are normalised through FunctionalityList in
                    // NotifySysFyiVersionDetail before subscribers see them.
                    this.NotifySysFyiVersionDetail(info.AsfMajor, info.AsfMinor, info.InteroperabilityIds);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlFyiShowMessage(ASF_MED_FYI_SHOWMESSAGE info)
        {
            switch (this.OnMediumControlFyiShowMessage_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyFyiShowMessage(info.Type, info.Character, info.Message);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumRequestAutocheckpoint(ASF_MED_REQ_AUTOCHECKPOINT info)
        {
            switch (this.OnMediumRequestAutocheckpoint_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyRequestAutocheckpoint(info.idAlgorithm, info.minCheckpointBytes, info.maxCheckpointBytes, info.checkpointSeconds);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumRequestScreenparameters(ASF_MED_REQ_SCREENPARAMETERS info)
        {
            switch (this.OnMediumRequestScreenparameters_Log(info))
            {
                case Log.INF_OP:
                    // Each nonzero flag becomes true. The numeric fields are passed in message
                    // order into the notifier's positional parameters.
                    this.NotifyRequestScreenparameters(
                        info.overrideHostSettings != 0,
                        info.preferUserMode != 0,
                        (int)info.imageType,
                        (int)info.imageQuality,
                        (int)info.captureFreq,
                        (int)info.fgFreq,
                        (int)info.bgFreq,
                        (int)info.bandwidthLimit
                    );

                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumRequestCommand(ASF_MED_REQ_COMMAND info)
        {
            switch (this.OnMediumRequestCommand_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyRequestCommand(info);
                    // After the subscribers have run, a flush of the writer is started so that
                    // anything they wrote is pushed out. The returned task is not awaited.
                    this.asfDataWriter.FlushAsync();
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiViewerEnteredJointI64(ASF_FYI_VIEWER_ENTERED_JOINT_I64 info)
        {
            switch (this.OnSysFyiViewerEnteredJointI64_Log(info))
            {
                case Log.INF_OP:
                    // Both the 64-bit and the GUID variants of these handlers raise
                    // ViewerEnteredJoint and ViewerLeftJoint. The GUID variants use constructors
                    // that take the id as a Guid and place countForId after the process id.
                    this.NotifyViewerEnteredJoint(info.id, info.countForId, info.WorkstationId, info.ProcessId, info.ProgramName, info.UserName, info.RemoteExternalAddr, info.RemoteInternalAddr);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiViewerLeftJointI64(ASF_FYI_VIEWER_ENTERED_JOINT_I64 info)
        {
            switch (this.OnSysFyiViewerLeftJointI64_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyViewerLeftJoint(info.id, info.countForId, info.WorkstationId, info.ProcessId, info.ProgramName, info.UserName, info.RemoteExternalAddr, info.RemoteInternalAddr);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiViewerEnteredJointGuid(ASF_FYI_VIEWER_ENTERED_JOINT_GUID info)
        {
            switch (this.OnSysFyiViewerEnteredJointGuid_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyViewerEnteredJointGuid(info.id, info.WorkstationId, info.ProcessId, info.countForId, info.ProgramName, info.UserName, info.RemoteExternalAddr, info.RemoteInternalAddr);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiViewerLeftJointGuid(ASF_FYI_VIEWER_ENTERED_JOINT_GUID info)
        {
            switch (this.OnSysFyiViewerLeftJointGuid_Log(info))
            {
                case Log.INF_OP:
                    this.NotifyViewerLeftJointGuid(info.id, info.WorkstationId, info.ProcessId, info.countForId, info.ProgramName, info.UserName, info.RemoteExternalAddr, info.RemoteInternalAddr);
                    break;
            }
        }
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTransportDisconnected(int errorCode)
        {
            // Close sends the end-of-session message only if the transport is still set, then
            // cancels, closes the transport and stops the mediums.
            this.Close();

            // Handlers that Close already stopped are null at this point, so this call only acts
            // on medium state that Close left in place.
            this.ShutdownMediums();

            // A negotiation under way first reads what the peer sent before the end (its refusal)
            // and reports its outcome; the disconnect follows.
            if (this.IncomingMediumHandlers.TryGetValue(MediumType.MEDIUM_CONNECTION_NEGOTIATION, out IAsfMediumHandlerIncoming negotiator) && !this.negotiated.Task.IsCompleted)
            {
                // The negotiation handler is looked up in the registrations, not in
                // incomingMediumInfo, so it can still be reached after the active handler was
                // cleared. ContinueWith with default options raises Disconnected whether the
                // negotiation succeeds, fails or is cancelled.
                negotiator.OnStopIncoming();
                this.negotiated.Task.ContinueWith(t => this.NotifyDisconnected(errorCode));
                return;
            }

            this.NotifyDisconnected(errorCode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckForHandshakeComplete()
        {
            lock (this.handshakeSync)
            {
                if (this.handshakeCompleted == false)
                {
                    // The handshake is complete when all of these hold: the ASF state is valid,
                    // the ACP and the version have arrived, encryption is either not required or
                    // both directions are encrypted, and the two TLS flags are equal. For example,
                    // both TLS flags are false when no upgrade was requested. Once the result is
                    // true it is never recomputed.
                    this.handshakeCompleted =
                        this.ProtocolStateValidASF
                        && this.gotSysFyiAcp
                        && this.gotSysFyiVersion
                        && (this.peerRequestsEncryption == false || (this.encryptedIncoming && this.encryptedOutgoing))
                        && this.needUpgradeToTLS == this.upgradeToTLSCompleted;

                    // Raised while handshakeSync is held, so subscribers run inside the lock.
                    if (this.handshakeCompleted == true)
                        this.NotifyHandshakeComplete();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartOutgoingStream(MediumType p_mediumType, int p_protocolVerion)
        {
            this.OutgoingMediumHandlers.TryGetValue(p_mediumType, out IAsfMediumHandlerOutgoing mediumHandler);

            // An unregistered medium ends the session through WarningSilentCloseException, which
            // propagates to the caller of StartOutgoingStream.
            if (mediumHandler == null)
                throw new WarningSilentCloseException("No medium handler registered for " + p_mediumType);

            // The new handler replaces whatever outgoingMediumInfo held. The previous handler is
            // not told to stop here.
            this.outgoingMediumInfo.Handler = mediumHandler;

            // First construct the data stream, and wire the handler to it
            this.outgoingMediumInfo.DataStream = new AsfDataStream(this.asfDataWriter, p_mediumType, p_protocolVerion);

            // The handler starts the medium and sends its data through the writer (the app layer writes here)
            mediumHandler.OnStartOutgoing(this.asfDataWriter, p_protocolVerion);

            // Rechecked because starting a stream, such as the negotiation medium, can be the last
            // step the encryption term waits on.
            this.CheckForHandshakeComplete();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyHandshakeComplete()
        {
            if (this.handshakeCompleteEventFired == false)
            {
                // The flag is set before invoking, so a subscriber that re-enters through
                // CheckForHandshakeComplete cannot raise the event a second time.
                this.handshakeCompleteEventFired = true;
                this.HandshakeComplete?.Invoke(this, new WireProtocolHandshakeCompleteEventArgs());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyConnectProgress(NetSessionMgrDef.ProgressState p_state)
        {
            this.ConnectProgress?.Invoke(this, new WireProtocolConnectProgressEventArgs(p_state));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyDisconnected(int p_errorCode)
        {
            this.Disconnected?.Invoke(this, new WireProtocolDisconnectedEventArgs(p_errorCode));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyError(Exception p_exception)
        {
            this.Error?.Invoke(this, new WireProtocolErrorEventArgs(p_exception));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifySysFyiErrorCode(int p_errorCode)
        {
            this.SysFyiErrorCode?.Invoke(this, new WireProtocolFyiErrorCodeEventArgs(p_errorCode));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifySysFyiNonFatalError(uint p_errorCode, uint p_details)
        {
            this.SysFyiNonFatalError?.Invoke(this, new WireProtocolFyiNonFatalErrorEventArgs(p_errorCode, p_details));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifySysReqAppOptions(ASF_SYS_REQ_APPOPTIONS p_info)
        {
            this.SysReqAppOptions?.Invoke(this, p_info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifySysFyiAppOptions(ASF_FYI_APPOPTIONS p_info)
        {
            this.SysFyiAppOptions?.Invoke(this, p_info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifySysFyiSessionLength(uint p_sessionLength)
        {
            this.FyiSessionLength?.Invoke(this, new WireProtocolFyiSessionLengthEventArgs( p_sessionLength ));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyAsfTick(uint p_tick)
        {
            this.AsfTick?.Invoke(this, new WireProtocolTickEventArgs(p_tick));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyAsfTime(uint p_time)
        {
            this.AsfTime?.Invoke(this, new WireProtocolTimeEventArgs(p_time));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyFyiEndOfSession()
        {
            // The flag is set before FyiEndOfSession is raised, so subscribers already see it.
            this.peerEndedSession = true;
            this.FyiEndOfSession?.Invoke(this, EventArgs.Empty);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyFyiTrialInformation( DateTime p_expirationDate, int p_daysRemaining )
        {
            this.FyiTrialInformation?.Invoke( this, new WireProtocolFyiTrialInformationEventArgs( p_expirationDate, p_daysRemaining ) );
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyFyiMedControlId( long p_controlId )
        {
            // The id is recorded so that a client init sequence run later on this connection
            // announces it. activeIdIsGuid marks which kind was seen last.
            this.activeId = p_controlId;
            this.activeIdIsGuid = false;

            this.FyiMedControlId?.Invoke(this, new WireProtocolFyiControlIdEventArgs(p_controlId));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyFyiMedControlId( Guid p_controlId )
        {
            this.activeIdGuid = p_controlId;
            this.activeIdIsGuid = true;

            this.FyiMedControlId?.Invoke(this, new WireProtocolFyiControlIdEventArgs(p_controlId));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyFyiShowMessage(uint type, ushort p_character, string message)
        {
            this.FyiShowMessage?.Invoke(this, new WireProtocolFyiShowMessageEventArgs( type, p_character, message ));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifySysFyiVersionDetail( ushort p_asfMajor, ushort p_asfMinor, ushort[] p_interoperabilityIds )
        {
            FunctionalityList fList = new FunctionalityList();
            // The FunctionalityList result is written back over the message's own array, starting
            // at index 0, and the array is then resized to the list's count. Subscribers therefore
            // get the ids in the list's order and number, not as received.
            fList.AddRange(p_interoperabilityIds);

            IReadOnlyCollection<ushort> ids = fList.GetReadOnly();
            int len = ids.Count;
            int i = 0;

            // Each id passes through a short and back. The 16 bits are unchanged; for example,
            // 65535 becomes -1 and then 65535 again.
            foreach (short iId in ids)
            {
                p_interoperabilityIds[i++] = (ushort)iId;
            }

            Array.Resize(ref p_interoperabilityIds, len);

            this.FyiVersionDetail?.Invoke(this, new WireProtocolysFyiVersionDetailEventArgs(p_asfMajor, p_asfMinor, p_interoperabilityIds));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyPeerInfoAvailable(Guid p_workstationId, Guid p_processId, string p_programName, string p_userName, ushort p_ANSICodepage, PeerConnection p_peerConnectionInfo, ProxyCertError p_certError, string p_controlId)
        {
            // Besides the caller's values, the event args carry the protocol version in use and
            // the transport's security level string, which is null when there is no transport.
            this.PeerInfoAvailable?.Invoke(this, new WireProtocolPeerInfoEventArgs(p_workstationId, p_processId, p_userName, p_programName, this.asfProtocolVersionInUse, p_peerConnectionInfo, p_certError, this.transport?.SecurityLevelString));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyViewerEnteredJoint(long id, int countForId, Guid p_workstationId, Guid p_processId, string p_programName, string p_userName, string remote_ext, string remote_loc)
        {
            this.ViewerEnteredJoint?.Invoke(this, new WireProtocolViewerEnteredJointArgs(id, countForId, p_workstationId, p_processId, p_programName, p_userName, remote_ext, remote_loc));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyViewerLeftJoint(long id, int countForId, Guid p_workstationId, Guid p_processId, string p_programName, string p_userName, string remote_ext, string remote_loc)
        {
            this.ViewerLeftJoint?.Invoke(this, new WireProtocolViewerLeftJointArgs(id, countForId, p_workstationId, p_processId, p_programName, p_userName, remote_ext, remote_loc));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyViewerEnteredJointGuid(Guid id, Guid p_workstationId, Guid p_processId, int countForId, string p_programName, string p_userName, string remote_ext, string remote_loc)
        {
            this.ViewerEnteredJoint?.Invoke(this, new WireProtocolViewerEnteredJointArgs(id, p_workstationId, p_processId, countForId, p_programName, p_userName, remote_ext, remote_loc));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyViewerLeftJointGuid(Guid id, Guid p_workstationId, Guid p_processId, int countForId, string p_programName, string p_userName, string remote_ext, string remote_loc)
        {
            this.ViewerLeftJoint?.Invoke(this, new WireProtocolViewerLeftJointArgs(id, p_workstationId, p_processId, countForId, p_programName, p_userName, remote_ext, remote_loc));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyRequestAutocheckpoint(ushort p_autocheckpointType, uint p_minTime, uint ActiveIdLow, uint ActiveIdHigh)
        {
            this.RequestAutocheckpoint?.Invoke(this, new WireProtocolRequestAutocheckpoint(p_autocheckpointType, p_minTime, ActiveIdLow, ActiveIdHigh));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyRequestScreenparameters(bool p_captureMouse, bool dynamicStretching = false, int width = 0, int height = 0, int offset_top = 0, int offset_left = 0, int offset_bottom = 0, int offset_right = 0)
        {
            this.RequestScreenParameters?.Invoke(this, new WireProtocolScreenParameters(p_captureMouse, dynamicStretching, width, height, offset_top, offset_left, offset_bottom, offset_right));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyRequestCommand(ASF_MED_REQ_COMMAND p_info)
        {
            this.RequestCommand?.Invoke(this, new WireProtocolRequestCommand(p_info));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyRestrictRights(uint p_restrictRights)
        {
            this.RestrictRights?.Invoke(this, new WireProtocolRestrictRights(p_restrictRights));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendAsfInitClientSequence()
        {
            // The flag is set before anything is sent, so it is already true if a send throws
            // partway through the sequence.
            this.sentInitSequence = true;

            // The identity message goes first, with an ANSI code page of 0, followed by the
            // version information.
            this.SendAsf(new ASF_FYI_USER_ID_EX
            {
                WorkstationId = this.workstationId,
                ProcessId = this.processId,
                ANSICodePage = 0,
                
                UserName = this.userName,
                ProgramName = this.programName,
                RemoteAddr = this.enduserClientAddr
            });

            this.SendAsf(new ASF_FYI_VERSION
            {
                AsfMajor = (ushort)(AsfFeatureLevel >> 8),
                AsfMinor = (ushort)AsfFeatureLevel,
                ProtocolVersion = (ushort)(asfProtocolVersion),
                ProductId = 56,
                InstanceId = EngineInstanceId,
                ClientVersionMajor = 1,
                ClientVersionMinor = 0,
                Branding = 0x1007b
            });

            // The detail message is sent only when ids were configured. It sends a copy of the
            // array, so later changes to the caller's array do not affect the queued message.
            if (this.interoperabilityIds != null)
                this.SendAsf(new ASF_FYI_VERSIONDETAIL
                {
                    AsfMajor = (ushort)(AsfFeatureLevel >> 8),
                    AsfMinor = (ushort)AsfFeatureLevel,
                    InteroperabilityIds = (ushort[])this.interoperabilityIds.Clone()
                });

            // Without encryption, the peer receives ACP result 3 directly. With encryption, an
            // AES256 encryption request is sent instead, and the handshake then waits for the
            // encryption exchange.
            if (this.peerRequestsEncryption == false)
            {
                this.SendAsf(new ASF_FYI_ACP { AcceptResult = 3, PeerConnectionInfo = 0 });
            }
            else
            {
                this.SendAsf(new ASF_SET_OR_REQ_ENCRYPTION
                {
                    EncryptionType = 0x20000 | 0x80 | 
                    0x01, // Primary encryption type AES256
                    VncAuthHash = this.IsServer ? 0 : 1
                });
            } 

            this.SendAsf(new ASF_REQ_VERSION_CHECK_WITH_STORAGE { ApplicationName = this.applicationName, AppReference = this.appReference });

            // Announces -1 and Guid.Empty unless a control id arrived earlier on this connection.
            this.SendAsf(new ASF_FYI_ACTIVEID_I64 { controlId = this.activeId });

            this.SendAsf(new ASF_FYI_ACTIVEID_GUID { controlId = this.activeIdGuid });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendAsfInitServerSequence()
        {
            // Fixes the version in use from the feature level truncated to 16 bits.
            // NotifyPeerInfoAvailable later reports this value.
            this.asfProtocolVersionInUse = (ushort)AsfFeatureLevel;

            this.SendAsf(new ASF_FYI_APPSINKATTACHED
            {
                state = awsWsAppSinkAttached,
                WorkstationId = this.workstationId,
                ProcessId = this.processId,
                ProgramName = this.programName,
                UserName = this.userName,
                ANSICodepage = 0,
                ActiveNumberOfUsers = 1,

                PeerConnectionId = "{917b2156-b3e3-4b6b-8c40-96a3197435d0}",
                RemoteIpAddress = this.IsServer ? "" : this.transportDestination,
                ZlibCompressionLevel = 0,
                UseTubeSafe = 0,
                TubeSafeMaxResends = 0,
                TubeSafeMaxQueueSize = 0,
            });

            FunctionalityList supportedIds = new FunctionalityList();
            // The supported ids are built from the configured interoperability ids through
            // FunctionalityList, and its array form is sent.
            supportedIds.AddRange(this.interoperabilityIds);

            this.SendAsf(new ASF_FYI_VERSIONDETAIL
            {
                AsfMajor = (ushort)(this.asfProtocolVersionInUse >> 8),
                AsfMinor = (ushort)this.asfProtocolVersionInUse,
                InteroperabilityIds = supportedIds.ToArray()
            });

            // The server's own ACP with result 3 goes out before the client sequence below.
            this.SendAsf(new ASF_FYI_ACP { AcceptResult = 3, PeerConnectionInfo = 0 });

            // The accepting end also runs the client sequence. It therefore sends its identity,
            // version and version check as well, plus either a second ACP or an encryption
            // request.
            SendAsfInitClientSequence();
        }

        #region IAsfMessagesHandler


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSysFyiApplications( ASF_FYI_APPLICATIONS info )
        {
            // Only logged. Log.INF_OP triggers nothing here, and the same holds for the handlers
            // below through OnMediumControlFyiScreenComplete.
            switch (this.OnSysFyiApplications_Log(info))
            {
                case Log.INF_OP:
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumChange(ASF_MEDIUM_CHANGE info)
        {
            switch (this.OnMediumChange_Log(info))
            {
                case Log.INF_OP:
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlFyiMetadata(ASF_MED_FYI_METADATA info)
        {
            switch (this.OnMediumControlFyiMetadata_Log(info))
            {
                case Log.INF_OP:
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlFyiActualScreenParameters(ASF_MED_FYI_ACTUALSCREENPARAMETERS info)
        {
            switch (this.OnMediumControlFyiActualScreenParameters_Log(info))
            {
                case Log.INF_OP:
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlFyiScreenResolution(ASF_MED_FYI_SCREENRESOLUTION info)
        {
            switch (this.OnMediumControlFyiScreenResolution_Log(info))
            {
                case Log.INF_OP:
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMediumControlFyiScreenComplete(ASF_MED_FYI_SCREENCOMPLETE info)
        {
            switch (this.OnMediumControlFyiScreenComplete_Log(info))
            {
                case Log.INF_OP:
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Every read and write takes closingSync, so the writer's callback and Close always see a
        /// consistent value.
        /// </summary>
        private bool IsClosing
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { lock (this.closingSync) { return this.isClosing; } }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { lock (this.closingSync) { this.isClosing = value; } }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SuppressMessage("ReSharper", "FallThroughInSwitchStatement")]
        private async Task HandleDataStreamAsync(byte[] p_dataMessage)
        {
            // The handler is read once into a local, so clearing the field concurrently in
            // ShutdownMediums does not affect this call. Data that arrives with no handler is
            // dropped.
            IAsfMediumHandlerIncoming mediumHandler = this.incomingMediumInfo.Handler;

            if (mediumHandler != null)
            {
                // A medium handler is started for the data. Send the data to the handler
                var write = mediumHandler.ProcessData(p_dataMessage, 0, p_dataMessage.Length);
                // A null task from ProcessData is accepted and means there is nothing to await.
                if (write != null)
                    await write;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task UpgradeToTlsAsync()
        {
            {
                // The peer asked for TLS (SET_ENCRYPTION) and is ready (FYI_TLS): upgrade now.
                // To complete being TLS, we need to operate at the socket layer itself.  We need to upgrade the
                // transport stream to TLS and tell the data stream to use the upgraded channel.
                if (this.needUpgradeToTLS == true && this.transport != null)
                {
                    // The flag is cleared before the await, so a second call during the upgrade
                    // does not start another one.
                    this.needUpgradeToTLS = false;
                    if (this.tlsUpgradeProvider != null)
                    {
                        // Wraps the existing transport stream as a TLS client, using the
                        // destination name and the configured certificate policy.
                        this.sslStream = await this.tlsUpgradeProvider.TlsUpgradeAsClient(this.transport.GetStream(), new TLSUpgradeParams(this.transportDestination) { CertErrorWithAction = this.transportCertError });

                        // The writer switches to the TLS stream, and the flag tells
                        // ShutdownMediums to tear down the TLS layer later.
                        this.exchangeOrginalTransportStreamForSslStream = true;
                        this.asfDataWriter.UpgradeStream(this.sslStream, true, false);
                    }
                    // The upgrade is marked complete even when no provider exists. InitTransport
                    // creates a provider only for TCP protocols, and RunAcceptAsync creates none,
                    // so in those cases the stream stays as it was.
                    this.upgradeToTLSCompleted = true;
                    this.CheckForHandshakeComplete();
                }
            }
        }
        
        /// <summary>
        /// Set to false in the constructor and required by CheckForHandshakeComplete before any
        /// other handshake term counts.
        /// </summary>
        private bool ProtocolStateValidASF { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }

        #region Extracted connecting and accpting

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task InitTransport()
        {
            var mIsTcp = IsTCPProtocol(this.transportProtocol);

            // Open the transport
            try
            {
                // SEARCHING and CONNECTING are reported back to back before the open starts.
                NotifyConnectProgress( NetSessionMgrDef.ProgressState.NSMPROGRESSSTATE_SEARCHING );

                NotifyConnectProgress( NetSessionMgrDef.ProgressState.NSMPROGRESSSTATE_CONNECTING );

                // The cancellation source always exists at this point, because Connect calls
                // PrepareForNewConnection first. The throw would trigger only if that step were
                // skipped.
                TransportConnectionAttributes attributes = await transport.OpenAsync( this.transportProtocol, this.transportDestination, this.transportPort, this.transportCertError, null, this.transportCancellationToken?.Token ?? throw new InvalidOperationException("Transport Cancellation Token Source cannot be null as this is the client function"));
                // The connection and the accepted certificate result are kept for peer-info events
                // and take precedence over the values reported by the peer.
                this.transportConnection = attributes.Connection;
                this.acceptedCertError = attributes.CertError;

                NotifyConnectProgress( NetSessionMgrDef.ProgressState.NSMPROGRESSSTATE_AUTHENTICATING );

                if (mIsTcp)
                    this.tlsUpgradeProvider = TransportManager.Instance.CreateTlsUpgradeProvider();

                // StartAsfSession runs inside the try block, so its exceptions are also reported
                // through Error instead of escaping the task that is not awaited.
                this.StartAsfSession();
            }
            catch (Exception e)
            {
                this.NotifyError(e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task RunAcceptAsync(ITransport transport)
        {
            this.NotifyConnectProgress( NetSessionMgrDef.ProgressState.NSMPROGRESSSTATE_CONNECTING );

            {
                // The transport is already open when it is accepted, so no OpenAsync call is made;
                // the protocol is read from the transport itself.
                this.transportProtocol = transport.TransportProtocol;

                this.NotifyConnectProgress( NetSessionMgrDef.ProgressState.NSMPROGRESSSTATE_AUTHENTICATING );

                {
                    try
                    {
                        this.StartAsfSession();
                    }
                    catch (Exception e)
                    {
                        // On failure the error is reported and the mediums are stopped, but the
                        // transport is not closed here.
                        this.NotifyError(e);
                        this.ShutdownMediums();
                        return;
                    }
                }
            }
        }

        private async Task ShutdownMediums()
        {
            Task stopOutgoingMedium = null;
            Task stopIncomingMedium = null;

            // An outgoing handler is told to stop first. Only the client also asks the peer to
            // stop, because SendMediumControlReqStop returns without sending on a server.
            if ( this.outgoingMediumInfo.Handler != null )
            {
                {
                    // Peace out, medium handler
                    this.outgoingMediumInfo.Handler.OnRequestStopOutgoing();

                    // Ask the peer to please be quiet also
                    //
                    // NOTE: if the app layer hasn't yet opened the outgoin stream from the handler, this USUALLY won't happen
                    // as the handler isn't coming around through the running state.  However, it makes sense to be paranoid
                    // here to see if additional errors fall out of allowing this to proceed.
                    if (!this.IsServer)
                        this.SendMediumControlReqStop();
                }

                // Both fields are cleared, so later stop requests and a second shutdown find no
                // outgoing handler.
                this.outgoingMediumInfo.Handler = null;
                this.outgoingMediumInfo.DataStream = null;
            }

            bool undegradeEncryption = false;

            // undegrade from TLS, if necesary
            if (this.sslStream != null && this.transport != null && this.exchangeOrginalTransportStreamForSslStream == true)
            {
                // Close the TLS layer over the network channel
                this.tlsUpgradeProvider?.Close();
                // Cleared together with the TLS teardown, so a repeated shutdown does not close
                // the TLS layer twice.
                this.exchangeOrginalTransportStreamForSslStream = false;

                // Since the ssl failed, or is unregistered in abnormal case when we have not completed TLS negotiation, we go 
                // back to normal encryption, which at best we do not need to do for normal cleanup but on the other hand is what
                // we originally stepped upon to install this facility to provide encrypted sessions.  Undergo to the original.
                undegradeEncryption = true;
            }

            IAsfMediumHandlerIncoming mediumHandler;

            if (this.incomingMediumInfo.Handler != null)
            {
                mediumHandler = this.incomingMediumInfo.Handler;

                // The field is cleared before OnStopIncoming, so any HandleDataStreamAsync call
                // made after this point drops its data.
                this.incomingMediumInfo.Handler = null;

                // Peace out, medium handler
                mediumHandler.OnStopIncoming();
            }

            // Both tasks stay null in this method, so neither await runs and the method completes
            // synchronously.
            if (stopOutgoingMedium != null)
                await stopOutgoingMedium;

            if (stopIncomingMedium != null)
                await stopIncomingMedium;

            {
                // Cryptography is cleared only when a TLS layer was torn down and a cryptography
                // object was set. Clearing it allows SetCryptography to be called again.
                bool cleanupEncryption = undegradeEncryption && this.Cryptography != null;

                if(cleanupEncryption)
                {
                    this.Cryptography = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// These are structs held in fields. Assignments such as this.incomingMediumInfo.Handler =
        /// null change the field in place, whereas changes made to a local copy would be lost.
        /// </summary>
        private struct IncomingMediumInfo
        {
            public IAsfMediumHandlerIncoming Handler;
        }

        private struct OutgoingMediumInfo
        {
            public IAsfMediumHandlerOutgoing Handler;
            public Stream DataStream;
            public byte[] Buffer;
        }
    }
}
