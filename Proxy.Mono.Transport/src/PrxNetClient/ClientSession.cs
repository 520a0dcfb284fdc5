/*
 * Runs the client side of a proxied session, plus an accept path for connections that arrive on an
 * existing transport. Connect and ReverseConnect record the target, the credentials and a
 * certificate error, then hand off to InternalConnect. InternalConnect runs a loop on a thread
 * pool worker: it tries each transport protocol that NextTransportProtocol yields, connects, logs
 * on, reaches the RPC endpoint and finally logs on through the wire protocol. Any failure moves
 * the loop on to the next protocol. Wire protocol callbacks are installed in OnReqApplication and
 * OnWirePeerAppSinkAttached and relay into the Notify methods, which update currentState and raise
 * the public events. Accept builds a server wire protocol over a transport supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.PrxNetClient.Medium;
using Proxy.Mono.Utility.PrxException;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxConfig;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Event payload built by NotifyPeerInfoAvailable to describe a connected peer. The constructor
    /// fills every field, and the setters below let a subscriber replace any of them afterwards.
    /// </summary>
    public sealed class PeerInfoEventArgs : EventArgs
    {
        Guid _wsID_;
        Guid _procID_;
        string _pgmName_;
        string _displayName_;
        ushort _protocolVersion_;
        PeerConnection _peerInfo_;
        ProxyCertError _acceptedCertError_;
        string _securityLevelString_;

        /// <summary>
        /// Copies each argument into its field exactly as given, with no validation, so null
        /// strings or a null certificate error are kept as null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PeerInfoEventArgs(
            Guid workstationID,
            Guid procID,
            string pgmName,
            string displayName,
            ushort protocolVersion,
            PeerConnection peerInfo,
            ProxyCertError acceptedCertError,
            string securityLevelString)
        {
            this._wsID_ = workstationID;
            this._procID_ = procID;
            this._pgmName_ = pgmName;
            this._displayName_ = displayName;
            this._protocolVersion_ = protocolVersion;
            this._peerInfo_ = peerInfo;
            this._acceptedCertError_ = acceptedCertError;
            this._securityLevelString_ = securityLevelString;
        }

        public Guid WorkstationId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this._wsID_ = value; }
        }
        public Guid ProcessId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this._procID_ = value; }
        }
        public string DisplayName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this._displayName_ = value; }
        }
        public string ProgramName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this._pgmName_ = value; }
        }
        public ushort AsfProtocolVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this._protocolVersion_ = value; }
        }
        public PeerConnection ConnectionInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this._peerInfo_ = value; }
        }
        public ProxyCertError AcceptedCertError
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this._acceptedCertError_ = value; }
        }
        public string SecurityLevelString
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this._securityLevelString_ = value; }
        }
    }

    public sealed partial class ClientSession
    {
        #region Events
        /// <summary>
        /// Backing delegate for ConnectionProgress. The explicit add/remove accessors store
        /// handlers here so that NotifyConnectionProgress can null-check the field and invoke it
        /// directly.
        /// </summary>
        EventHandler<ConnectionProgressEventArgs> ConnectionProgress_;
        public event EventHandler<ConnectionProgressEventArgs> ConnectionProgress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.ConnectionProgress_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.ConnectionProgress_ -= value; }
        }
        EventHandler<ConnectedEventArgs> ConnectSucceeded_;
        public event EventHandler<ConnectedEventArgs> ConnectSucceeded
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.ConnectSucceeded_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.ConnectSucceeded_ -= value; }
        }
        EventHandler<ErrorEventArgs> ConnectFailed_;
        public event EventHandler<ErrorEventArgs> ConnectFailed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.ConnectFailed_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.ConnectFailed_ -= value; }
        }
        EventHandler<ErrorEventArgs> GeneralFailureError_;
        public event EventHandler<ErrorEventArgs> GeneralFailureError
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.GeneralFailureError_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.GeneralFailureError_ -= value; }
        }
        EventHandler<DisconnectedEventArgs> Disconnected_;
        public event EventHandler<DisconnectedEventArgs> Disconnected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.Disconnected_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.Disconnected_ -= value; }
        }
        EventHandler<PeerInfoEventArgs> PeerInfoAvailable_;
        public event EventHandler<PeerInfoEventArgs> PeerInfoAvailable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.PeerInfoAvailable_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.PeerInfoAvailable_ -= value; }
        }
        /// <summary>
        /// Delegate field without event accessors, so only code inside ClientSession can attach
        /// handlers. NotifySysFyiVersionDetail invokes it when it is non-null.
        /// </summary>
        EventHandler<WireProtocolysFyiVersionDetailEventArgs> FyiVersionDetail;
        EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint_;
        public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.ViewerEnteredJoint_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.ViewerEnteredJoint_ -= value; }
        }
        EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint_;
        public event EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.ViewerLeftJoint_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.ViewerLeftJoint_ -= value; }
        }
        EventHandler<WireProtocolFyiControlIdEventArgs> FyiMedControlId_;
        public event EventHandler<WireProtocolFyiControlIdEventArgs> FyiMedControlId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.FyiMedControlId_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.FyiMedControlId_ -= value; }
        }
        EventHandler<WireProtocolRestrictRights> RestrictRights_;
        public event EventHandler<WireProtocolRestrictRights> RestrictRights
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.RestrictRights_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.RestrictRights_ -= value; }
        }
        EventHandler<WireProtocolRequestCommand> RequestCommand_;
        public event EventHandler<WireProtocolRequestCommand> RequestCommand
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.RequestCommand_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.RequestCommand_ -= value; }
        }
        /// <summary>
        /// Delegate field without event accessors, so handlers can only be attached from inside
        /// ClientSession.
        /// </summary>
        EventHandler<ErrorEventArgs> FyiNonFatalError;
        EventHandler<WireProtocolRequestAutocheckpoint> RequestAutocheckpoint_;
        public event EventHandler<WireProtocolRequestAutocheckpoint> RequestAutocheckpoint
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.RequestAutocheckpoint_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.RequestAutocheckpoint_ -= value; }
        }
        EventHandler<WireProtocolPauseTime> RequestPauseTime_;
        public event EventHandler<WireProtocolPauseTime> RequestPauseTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.RequestPauseTime_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.RequestPauseTime_ -= value; }
        }
        EventHandler<WireProtocolResumeTime> RequestResumeTime_;
        public event EventHandler<WireProtocolResumeTime> RequestResumeTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.RequestResumeTime_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.RequestResumeTime_ -= value; }
        }
        EventHandler<WireProtocolScreenParameters> RequestScreenParameters_;
        public event EventHandler<WireProtocolScreenParameters> RequestScreenParameters
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { this.RequestScreenParameters_ += value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { this.RequestScreenParameters_ -= value; }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Starts as the constructor argument and is overwritten with the peer's ProcId in
        /// OnWireHandshakeComplete. Both wire protocol builders copy it, and NotifyConnectSucceeded
        /// reports it in ConnectedEventArgs.
        /// </summary>
        Guid? appSpecificProcessId;
        IAuthenticationProxy authProxy;
        ICryptoV6 cryptoV6;
        /// <summary>
        /// Set by ReverseConnect. reverseConnId goes into the protocol data only in
        /// CreateReverseConnectionWireProtocol.
        /// </summary>
        bool isReverseConnection;
        string reverseConnId;
        bool allowUntrustedCert;
        ushort[] interopIDs;
        string programName;
        string enduserClientAddress;
        string networkName;
        /// <summary>
        /// Written only through UpdateSessionState. The Notify methods and the connect and accept
        /// paths move it between Connecting, Connected and IdleDown.
        /// </summary>
        SessionState currentState;
        /// <summary>
        /// Set by the negotiator's accepted and denied callbacks. InternalConnect resets both
        /// fields before each connect, so any value seen belongs to the current attempt.
        /// </summary>
        bool credentialsAccepted;
        int credentialsError;
        /// <summary>
        /// Read by OnWireConnectProgress after TryNextAuthMethod. An empty value there makes the
        /// session close.
        /// </summary>
        string supportedAuthMethods;
        /// <summary>
        /// Cleared at the start of every InternalConnect so sign-on data does not carry over
        /// between attempts.
        /// </summary>
        Dictionary<string, string> pimSignonInfo = new Dictionary<string, string>();
        /// <summary>
        /// Guards the certError read in ThisIsTestConnection and the flag writes in the first block
        /// of Close.
        /// </summary>
        protected object protocolLock = new object();
        /// <summary>
        /// transport, wireProtocol and the negotiator are replaced on each pass of the
        /// InternalConnect loop. The media fields are filled from
        /// IncomingConnectionsFailedException and registered on the wire protocol's dispatcher.
        /// </summary>
        protected ITransport transport;
        protected IWireProtocol wireProtocol;
        protected ConnectionNegotiatorMediumHandler connectionNegotiator;
        protected IAsfMediumHandlerIncoming incomingMedium;
        protected Asf.MediumType incomingMediumId;
        protected IAsfMediumHandlerOutgoing outgoingMedium;
        protected Asf.MediumType outgoingMediumId;
        IAsfApplication application;
        bool applicationIsViewer;
        /// <summary>
        /// Last exception caught in the protocol loop. NotifyConnectFailed receives it once every
        /// protocol is exhausted. It can be null, for example when passes failed on status codes
        /// rather than exceptions, and it can also come from an earlier pass than the last one.
        /// </summary>
        Exception exceptionOnDisconnect;
        /// <summary>
        /// Makes NotifyConnectFailed fire at most once per InternalConnect. It is cleared at the
        /// start of each connect.
        /// </summary>
        bool firedConnectFailed;
        /// <summary>
        /// Read by Close, so that a close is still recorded when the state is IdleDown but this
        /// flag is set.
        /// </summary>
        bool isConnected;
        /// <summary>
        /// Connection parameters stored by Connect or ReverseConnect and copied into the protocol
        /// data. appReference holds the network argument and becomes NetworkName. protocolName is
        /// assigned only by Connect.
        /// </summary>
        string destinationAddress;
        int port;
        string username;
        string password;
        string applicationName;
        string protocolName;
        string appReference;
        Guid? workstationID;
        /// <summary>
        /// Either the caller's certificate error or one resolved from the registry-loaded error set
        /// for the host. ThisIsTestConnection compares it against TestCert.
        /// </summary>
        ProxyCertError certError;
        /// <summary>
        /// When true, NotifyDisconnected still moves the state to IdleDown but does not raise
        /// Disconnected. Close sets it, and the connect worker resets it at the start of each
        /// connect.
        /// </summary>
        bool suppressDisconnect;
        /// <summary>
        /// Set by Close. Cleared by the connect worker and by Accept.
        /// </summary>
        bool closeRequested;
        /// <summary>
        /// True only after a Shared connect attempt throws IncomingConnectionsFailedException. It
        /// then selects the negotiator path in the loop: no fresh client wire protocol is built,
        /// and ETB negotiation runs before the wire logon.
        /// </summary>
        bool useConnectionNegotiator;
        #endregion

        #region Associated Objects
        /// <summary>
        /// The application must be set before the options, time, trial and encryption callbacks
        /// run, because they dereference it without a null check. A null argument is rejected here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetApplication(IAsfApplication app)
        {
            if (app == null)
            {
                throw new ArgumentNullException("app", "Cannot set null application");
            }
            this.application = app;
        }
        /// <summary>
        /// Rejects null, whereas the AuthProxy property setter accepts it.
        /// CreateWireProtocolAndConnectionNeg throws if no proxy has been set by the time it runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAuthProxy(IAuthenticationProxy authProxy)
        {
            if (authProxy == null)
            {
                throw new ArgumentNullException("authProxy", "Cannot set null authentication proxy");
            }
            this.authProxy = authProxy;
        }
        /// <summary>
        /// The cryptography object set here is saved by the InternalConnect worker and restored at
        /// the top of every pass, because the Http path clears cryptoV6 for its own pass.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCryptography(ICryptoV6 newCrypto)
        {
            if (newCrypto == null)
            {
                throw new ArgumentNullException("newCrypto", "Cannot set null cryptography object");
            }
            this.cryptoV6 = newCrypto;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Used by the constructor and by OnWireHandshakeComplete. Null means no process id is
        /// sent.
        /// </summary>
        public Guid? AppSpecificProcessId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.appSpecificProcessId = value; }
        }
        public IAuthenticationProxy AuthProxy
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.authProxy = value; }
        }
        public ICryptoV6 Cryptography
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.cryptoV6 = value; }
        }
        public bool IsReverseConnection
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.isReverseConnection = value; }
        }
        public string ReverseConnId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.reverseConnId = value; }
        }
        public bool AllowUntrustedCertificate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.allowUntrustedCert = value; }
        }
        /// <summary>
        /// The array reference is handed as-is to both the client and the server protocol data.
        /// </summary>
        public ushort[] InteroperabilityIds
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.interopIDs = value; }
        }
        public string ProgramName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.programName = value; }
        }
        public string EnduserClientAddr
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.enduserClientAddress = value; }
        }
        public string NetworkName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.networkName = value; }
        }
        #endregion

        
        /// <summary>
        /// True when the stored certificate error equals ProxyCertError.TestCert. It is read under
        /// protocolLock so it pairs with the other locked accesses.
        /// </summary>
        bool ThisIsTestConnection
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this.protocolLock)
                {
                    return this.certError == ProxyCertError.TestCert;
                }
            }
        }

        #region Connection Management and Notification
        /// <summary>
        /// Requires the IdleDown state and throws InvalidOperationException otherwise. It stores
        /// the parameters, settles certError and calls InternalConnect, which queues the work and
        /// returns, so the outcome arrives through the events.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect(string host, string user, int port, string network, string pwd, string appname, string protocolname, ProxyCertError certErr = null)
        {
            if (!this.IsIdleDown)
            {
                throw new InvalidOperationException("Cannot connect in this state");
            }

            this.destinationAddress = host;
            
            this.port = port;

            this.username = user;
            
            this.password = pwd;
            
            this.applicationName = appname;

            this.protocolName = protocolname;

            this.appReference = network;

            // With no caller value, certError starts as NotCreated and is replaced only when
            // EsRegLoad returns Ok and the error set holds a proxy certificate for this host. For
            // example, a successful load with no entry for the host leaves NotCreated, and so does
            // a failed load.
            if (certErr == null)
            {
                this.certError = ProxyCertError.NotCreated;
                ErrorSet es;
                var es_sts = ProxyCertError.EsRegLoad(out es);
                if (es_sts == ErrorSet.Status.Ok)
                {
                    var prxCert = es.GetProxyCertificate(host);
                    if (prxCert != null)
                    {
                        this.certError = prxCert.CertError;
                    }
                }
            }
            else
            {
                this.certError = certErr;
            }
            

            this.InternalConnect();
        }
        /// <summary>
        /// Same flow as Connect, without a protocol name, and it marks the session as a reverse
        /// connection before connecting.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReverseConnect(string host, string user, int port, string network, string pwd, string appname, ProxyCertError certErr = null, Guid? connId = null)
        {
            if (!this.IsIdleDown)
            {
                throw new InvalidOperationException("Cannot connect in this state");
            }

            this.destinationAddress = host;
            
            this.port = port;

            this.username = user;
            
            this.password = pwd;
            
            this.applicationName = appname;

            this.appReference = network;

            if (certErr == null)
            {
                this.certError = ProxyCertError.NotCreated;
                ErrorSet es;
                var es_sts = ProxyCertError.EsRegLoad(out es);
                if (es_sts == ErrorSet.Status.Ok)
                {
                    var prxCert = es.GetProxyCertificate(host);
                    if (prxCert != null)
                    {
                        this.certError = prxCert.CertError;
                    }
                }
            }
            else
            {
                this.certError = certErr;
            }

            // connId is converted with Nullable ToString. Both reverse fields are set before
            // InternalConnect queues the worker.
            this.ReverseConnId = connId.ToString();
            this.IsReverseConnection = true;
            
            this.InternalConnect();
        }

        /// <summary>
        /// Records the close rather than tearing anything down. The first block sets
        /// suppressDisconnect under the lock and, for caller requests, logs and sets
        /// closeRequested. The second block marks the close again whenever notifications are not
        /// suppressed and the session is either not idle or flagged connected. Close(true, false),
        /// as used by OnWireDisconnected, only sets suppressDisconnect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close(bool suppressDisconnect = false, bool requestFromCaller = true)
        {
            lock (this.protocolLock)
            {
                this.suppressDisconnect = suppressDisconnect;
                if (requestFromCaller)
                {
                    this.Log.Write(Event.NETWORK_CLOSE_REQUEST);
                    this.closeRequested = true;
                }
            }
            // Lets an internal request (requestFromCaller false) still count as a close when
            // disconnect notification is wanted and the session is active. For example,
            // Close(false, false) while Connecting sets closeRequested.
            if (!suppressDisconnect && (!this.IsIdleDown || this.isConnected))
            {
                this.Log.Write(Event.NETWORK_CLOSE_REQUEST);
                this.closeRequested = true;
            }
        }
        #endregion

        /// <summary>
        /// A null processID leaves no app-specific process id until the handshake supplies one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ClientSession(Guid? processID = null)
        {
            this.AppSpecificProcessId = processID;
        }

        #region Protected Methods
        /// <summary>
        /// None builds an IncomingProtocolInfo and needs no destination. Any other protocol
        /// requires a non-empty destinationAddress and throws ArgumentException without one. The
        /// result replaces this.transport.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void CreateTransport(TransportProtocols proto)
        {
            ProtocolInfo pinfo;

            if (proto != TransportProtocols.None)
            {
                if ((this.destinationAddress == null) ||
                    (this.destinationAddress.Length == 0))
                {
                    throw new ArgumentException("Destination address is null or empty");
                }

                pinfo = new ProtocolInfo(proto, this.destinationAddress, this.port);
            }
            else
            {
                pinfo = new IncomingProtocolInfo();
            }
            this.transport = ClientTransport.CreateProtocol(pinfo);
        }
        /// <summary>
        /// Copies the session fields into ClientProtocolData, always with an empty domain and
        /// compression on, and builds a new ASFWireProtocol that replaces the previous one. The
        /// connect fields must already be set, so this runs only after Connect or ReverseConnect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void CreateClientWireProtocol()
        {
            ClientProtocolData data = new ClientProtocolData();
            data.DestinationAddress = this.destinationAddress;
            data.Port = this.port;
            data.UserName = this.username;
            data.Password = this.password;
            data.NetworkName = this.appReference;
            data.ProgramName = this.applicationName;
            data.EnduserClientAddress = this.enduserClientAddress;
            data.DomainName = "";
            data.EntryProtocol = this.protocolName;
            data.AllowUntrustedCert = this.allowUntrustedCert;
            data.WorkstationIDOption = this.workstationID;
            data.AppSpecificProcessID = this.appSpecificProcessId;
            data.Compression = true;
            data.InteroperabilityIDs = this.interopIDs;
            data.CryptoV6= this.cryptoV6;
            this.wireProtocol = new ASFWireProtocol(data, this.application, this.authProxy);
            this.ApplyCredentialsToWireProtocol();
        }
        /// <summary>
        /// Identical to CreateClientWireProtocol except that the data is flagged ReverseConnect and
        /// carries reverseConnId.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void CreateReverseConnectionWireProtocol()
        {
            ClientProtocolData data = new ClientProtocolData();
            data.DestinationAddress = this.destinationAddress;
            data.Port = this.port;
            data.UserName = this.username;
            data.Password = this.password;
            data.NetworkName = this.appReference;
            data.ProgramName = this.applicationName;
            data.EnduserClientAddress = this.enduserClientAddress;
            data.DomainName = "";
            data.EntryProtocol = this.protocolName;
            data.AllowUntrustedCert = this.allowUntrustedCert;
            data.WorkstationIDOption = this.workstationID;
            data.AppSpecificProcessID = this.appSpecificProcessId;
            data.Compression = true;
            data.InteroperabilityIDs = this.interopIDs;
            data.CryptoV6 = this.cryptoV6;
            data.ReverseConnect = true;
            data.ReverseConnectId = this.reverseConnId;
            this.wireProtocol = new ASFWireProtocol(data, this.application, this.authProxy);
            this.ApplyCredentialsToWireProtocol();
        }
        /// <summary>
        /// The server side needs only the interoperability ids and crypto. Accept and the
        /// ReverseConnection/AdapterHost branch of the connect loop build this variant.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void CreateServerWireProtocol()
        {
            ServerProtocolData data = new ServerProtocolData();
            data.InteroperabilityIDs = this.interopIDs;
            data.CryptoV6 = this.cryptoV6;
            this.wireProtocol = new ASFWireProtocol(data, this.application, this.authProxy);
            this.ApplyCredentialsToWireProtocol();
        }

        /// <summary>
        /// Registers whichever media were captured on the wire protocol's dispatcher and skips null
        /// ones. wireProtocol must be an ASFWireProtocol, or the cast throws InvalidCastException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinalizeServerWireProtocol()
        {
            var disp = ((ASFWireProtocol)this.wireProtocol).GetDispatcher();
            if (this.incomingMedium != null)
            {
                disp.AddIncomingMediumHandler(this.incomingMediumId, this.incomingMedium);
            }
            if (this.outgoingMedium != null)
            {
                disp.AddOutgoingMediumHandler(this.outgoingMediumId, this.outgoingMedium);
            }
        }


        /// <summary>
        /// Requires an auth proxy and replaces transport with an incoming (None) transport. For a
        /// client it registers both media on the existing wire protocol's dispatcher, so
        /// wireProtocol must already exist. It then creates the negotiator, subscribes it to the
        /// dispatcher's MessageReceived, gives it the wire protocol, dispatcher and transport, and
        /// installs its result callbacks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void CreateWireProtocolAndConnectionNeg(bool client, bool proxyIsSecure)
        {
            if (this.authProxy == null)
            {
                throw new ArgumentNullException("this.authProxy", "Must call SetAuthProxy before CreateWireProtocolAndConnectionNeg()");
            }
            
            this.CreateTransport(TransportProtocols.None);
            
            if (client)
            {
                // Registers both media without null checks, unlike FinalizeServerWireProtocol.
                var disp = ((ASFWireProtocol)this.wireProtocol).GetDispatcher();
                disp.AddIncomingMediumHandler(
                    this.incomingMediumId,
                    this.incomingMedium);
                disp.AddOutgoingMediumHandler(
                    this.outgoingMediumId,
                    this.outgoingMedium);
            }
            
            this.connectionNegotiator = new ConnectionNegotiatorMediumHandler(this);

            this.connectionNegotiator.SetAuthenticationProxy(this.authProxy);
            
            this.connectionNegotiator.SetCryptography(this.cryptoV6);
            this.connectionNegotiator.UpdateIdentity += this.OnConnectionNegotiatorUpdateIdentity;
            ASFWireProtocol wp = (ASFWireProtocol)this.wireProtocol;
            wp.SecurityFlag = proxyIsSecure;
            wp.Disp.MessageReceived += new EventHandler<ReceivedEventArgs>(this.connectionNegotiator.OnReceived);
            
            this.connectionNegotiator.SetWireProtocol(wp);
            this.connectionNegotiator.SetDispatcher(wp.Disp);
            
            this.connectionNegotiator.SetTransport(this.transport);
            
            // Negotiator outcomes are routed into credentialsAccepted and credentialsError. The
            // stopped and server-failure handlers are empty.
            this.connectionNegotiator.SetCredentialsDeniedHandler(new ConnectionNegotiatorMediumHandler.CredentialsDeniedHandler(this.OnConnectionNegotiatorCredentialsDenied));
            this.connectionNegotiator.SetCredentialsAcceptedHandler(new ConnectionNegotiatorMediumHandler.CredentialsAcceptedHandler(this.OnConnectionNegotiatorCredentialsAccepted));
            this.connectionNegotiator.SetIncomingStoppedHandler(new ConnectionNegotiatorMediumHandler.IncomingStoppedHandler(this.OnConnectionNegotiatorMediumHandlerIncomingStopped));
            this.connectionNegotiator.SetOutgoingStoppedHandler(new ConnectionNegotiatorMediumHandler.OutgoingStoppedHandler(this.OnConnectionNegotiatorMediumHandlerOutgoingStopped));
            this.connectionNegotiator.SetServerFailureHandler(new ConnectionNegotiatorMediumHandler.ServerFailureHandler(this.OnConnectionNegotiatorServerFailure));
            if (client)
            {
                this.ApplyCredentialsToWireProtocol();
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Records the denial and its result code. InternalConnect clears both before the next
        /// connect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnectionNegotiatorCredentialsDenied(object s, ConnectionNegotiatorMediumHandler.CredentialsDeniedEventArgs e)
        {
            this.credentialsAccepted = false;
            this.credentialsError = e.ResultCode;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnectionNegotiatorCredentialsAccepted(object s)
        {
            this.credentialsAccepted = true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnectionNegotiatorMediumHandlerIncomingStopped(IAsfMediumHandlerIncoming handler)
        {
            // no-op in client
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnectionNegotiatorMediumHandlerOutgoingStopped(IAsfMediumHandlerOutgoing handler)
        {
            // no-op in client
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnectionNegotiatorServerFailure(object sender, ConnectionNegotiatorMediumHandler.ErrorEventArgs e)
        {
        }


        /// <summary>
        /// Installs the per-session callbacks for control ids, rights, commands, time and screen
        /// requests and non-fatal errors. Product code notices get an empty handler, so they are
        /// accepted and ignored. The negotiator is then detached and dropped, progress reports
        /// ProtocolSelected (which also sets the state to Connecting), and TryNextIncomingProtocol
        /// is called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWirePeerAppSinkAttached(object sender, WireProtocolPeerAppSinkAttachedEventArgs e)
        {
            this.wireProtocol.OnControlIdOption = OnWireProtocolFyiMedControlId;
            this.wireProtocol.OnRestrictRightsOption = OnWireProtocolRestrictRights;
            this.wireProtocol.OnRequestCommand = OnWireProtocolRequestCommand;
            this.wireProtocol.OnFyiProductCode = 
                ((s_, e_) =>
                    {
                    }
                );

            this.wireProtocol.OnRequestAutocheckpoint = OnRequestAutocheckpoint;
            this.wireProtocol.OnRequestPauseTime = OnRequestPauseTime;
            this.wireProtocol.OnRequestResumeTime = OnRequestResumeTime;
            this.wireProtocol.OnRequestScreenParameters = OnRequestScreenParameters;
            this.wireProtocol.OnFyiNonFatalError = OnWireProtocolFyiNonFatalError;

            if (this.connectionNegotiator != null)
            {
                this.connectionNegotiator.DetachWireProtocol();
                this.connectionNegotiator = null;
            }
            
            this.NotifyConnectionProgress(NetSessionMgrDef.ProgressState.ProtocolSelected);
            
            this.TryNextIncomingProtocol();
        }

        /// <summary>
        /// Adopts the application name sent by the peer, then installs the handshake, error,
        /// progress, disconnect and time callbacks. Anomalies and warnings are only logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnReqApplication(object sender, WireProtocolReqApplicationEventArgs e)
        {
            this.applicationName = e.Application;

            this.wireProtocol.OnSysReqAppOptions = this.OnWireProtocolSysReqAppOptions;
            this.wireProtocol.OnSysFyiAppOptions = this.OnWireProtocolSysFyiAppOptions;
            
            this.wireProtocol.OnHandshakeComplete = this.OnWireHandshakeComplete;
            this.wireProtocol.OnError = this.OnWireError;
            this.wireProtocol.OnFyiAnomaly = (_, __) => this.Log.Write(Event.CLIENTWP_FYIANOMALY);
            this.wireProtocol.OnFyiWarning = (_, __) => this.Log.Write(Event.CLIENTWP_FYIWARNING);
            this.wireProtocol.OnFyiErrorCode = this.OnWireProtocolSysFyiErrorCode;
            this.wireProtocol.OnConnectProgress = this.OnWireConnectProgress;
            this.wireProtocol.OnDisconnect = this.OnWireDisconnected;
            this.wireProtocol.OnFyiSessionLength = this.OnWireProtocolFyiSessionLength;
            this.wireProtocol.OnFyiEndOfSession = this.OnWireProtocolFyiEndOfSession;
            this.wireProtocol.OnAsfTime = this.OnWireProtocolAsfTime;
            this.wireProtocol.OnAsfTick = this.OnWireProtocolAsfTick;
        }
        /// <summary>
        /// AppOptions comes from application.Options, or the default when that is null. The
        /// AsfVersionAttribute instances on the application's runtime type become parallel arrays
        /// in the order reflection returns them. For example, attributes (1,5) and (2,7) give
        /// NumVersions 2, ProtocolVersions [1,2] and ProductVersions [5,7]. With no attributes, the
        /// version fields of e are left untouched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireProtocolSysReqAppOptions(object sender, ASF_SYS_REQ_APPOPTIONS e)
        {
            if (this.application.Options == null)
            {
                e.AppOptions = (ushort)IAsfApplicationOptions.Default;
            }
            else
            {
                e.AppOptions = (ushort)this.application.Options;
            }
            Pair<ushort, ushort>[] versions = this.application.GetType().GetCustomAttributes<AsfVersionAttribute>().Select(p => new Pair<ushort, ushort>(p.ProtocolVersion, p.ProductVersion)).ToArray();
            if (versions.Length > 0)
            {
                e.NumVersions = (uint)versions.Length;
                e.ProtocolVersions = new ushort[versions.Length];
                e.ProductVersions = new ushort[versions.Length];
                for (int i = 0; i < versions.Length; ++i)
                {
                    e.ProtocolVersions[i] = versions[i].First;
                    e.ProductVersions[i] = versions[i].Second;
                }
            }
        }
        /// <summary>
        /// Same option and version filling as OnWireProtocolSysReqAppOptions, applied to the FYI
        /// message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireProtocolSysFyiAppOptions(object sender, ASF_FYI_APPOPTIONS e)
        {
            if (this.application.Options == null)
            {
                e.AppOptions = (ushort)IAsfApplicationOptions.Default;
            }
            else
            {
                e.AppOptions = (ushort)this.application.Options;
            }
            Pair<ushort, ushort>[] versions = this.application.GetType().GetCustomAttributes<AsfVersionAttribute>().Select(p => new Pair<ushort, ushort>(p.ProtocolVersion, p.ProductVersion)).ToArray();
            if (versions.Length > 0)
            {
                e.NumVersions = (uint)versions.Length;
                e.ProtocolVersions = new ushort[versions.Length];
                e.ProductVersions = new ushort[versions.Length];
                for (int i = 0; i < versions.Length; ++i)
                {
                    e.ProtocolVersions[i] = versions[i].First;
                    e.ProductVersions[i] = versions[i].Second;
                }
            }
        }
        
        /// <summary>
        /// Reports Authenticating and stores the peer's process id, which NotifyConnectSucceeded
        /// later passes to subscribers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireHandshakeComplete(object sender, WireProtocolHandshakeCompleteEventArgs e)
        {
            this.NotifyConnectionProgress(NetSessionMgrDef.ProgressState.Authenticating);
            this.AppSpecificProcessId = e.ProcId;
        }
        
        /// <summary>
        /// The listed stages are forwarded to ConnectionProgress unchanged.
        /// AuthenticationFailedNoMoreMethods calls TryNextAuthMethod and closes the session when
        /// supportedAuthMethods is then empty. Any other stage is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireConnectProgress(object sender, WireProtocolConnectProgressEventArgs e)
        {
            switch (e.Progress)
            {
                case NetSessionMgrDef.ProgressState.LookingUpLoadBalancer:
                case NetSessionMgrDef.ProgressState.LookingUpNetwork:
                case NetSessionMgrDef.ProgressState.Connecting:
                case NetSessionMgrDef.ProgressState.ValidatingServer:
                case NetSessionMgrDef.ProgressState.BeginCommandSequence:
                case NetSessionMgrDef.ProgressState.DiscoveringApplication:
                case NetSessionMgrDef.ProgressState.NegotiatingLevelOfReliability:
                case NetSessionMgrDef.ProgressState.EndCommandSequence:
                case NetSessionMgrDef.ProgressState.NegotiatingLevelOfSecurity:
                case NetSessionMgrDef.ProgressState.LaunchingApplication:
                case NetSessionMgrDef.ProgressState.ResolvingLabels:
                    this.NotifyConnectionProgress(e.Progress);
                    break;
                case NetSessionMgrDef.ProgressState.AuthenticationFailedNoMoreMethods:
                    this.TryNextAuthMethod();
                    if (this.supportedAuthMethods.Length == 0)
                    {
                        this.Close();
                    }
                    break;
                default:
                    break;
            }
        }
        
        /// <summary>
        /// Reports the failure through NotifyGeneralFailureError first, then requests Close if the
        /// session is not idle.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireError(object sender, WireProtocolErrorEventArgs e)
        {
            this.Log.Write(Event.CLIENTWP_ONERROR);
            this.NotifyGeneralFailureError(e.Exception);
            
            if (!this.IsIdleDown)
            {
                this.Close();
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireProtocolSysFyiErrorCode(object sender, WireProtocolFyiErrorCodeEventArgs e)
        {
            this.Log.Write(Event.CLIENTWP_FYIERRORCODE);
        }
        
        /// <summary>
        /// Raises Disconnected with the HResult, then closes with notification suppressed and
        /// without counting it as a caller request, so a second Disconnected is not raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireDisconnected(object sender, WireProtocolDisconnectedEventArgs e)
        {
            this.Log.Write(Event.EVENT_EXIT, "Client Session OnWireDisconnected");
            this.NotifyDisconnected(e.HResult);
            
            if (!this.IsIdleDown)
            {
                
                this.Close(true, false);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireProtocolFyiSessionLength(object sender, WireProtocolFyiSessionLengthEventArgs e)
        {
            this.Log.Write(Event.CLIENTWP_FYISESSIONLENGTH, e.Seconds);
        }

        /// <summary>
        /// The end-of-session notice closes as a caller request with disconnect notification
        /// allowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireProtocolFyiEndOfSession(object sender, EventArgs e)
        {
            this.Log.Write(Event.CLIENTWP_EOS);
            this.Close(false, true);
        }

        /// <summary>
        /// Forwards the remote time to the application. SetApplication must have been called first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireProtocolAsfTime(object sender, WireProtocolTimeEventArgs e)
        {
            this.Log.Write(Event.CLIENTWP_ASF_SYS_TIME);
            this.application.SetRemoteTime(e.Time);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireProtocolAsfTick(object sender, WireProtocolTickEventArgs e)
        {
            this.application.SetTick(e.Tick);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireProtocolFyiMedControlId(object sender, WireProtocolFyiControlIdEventArgs e)
        {
            this.NotifyFyiMedControlId(e);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireProtocolFyiShowMessage(object sender, WireProtocolFyiShowMessageEventArgs e)
        {
            this.application.ShowMessage(e);
        }
        /// <summary>
        /// Logs the remaining trial days as a string and passes the number to the application.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnWireProtocolFyiTrialInformation(object sender, WireProtocolFyiTrialInformationEventArgs e)
        {
            this.Log.Write(Event.CLIENTWP_FYI_TRIAL_TIME, e.TrialDaysRemaining.ToString());
            this.application.SetTrialTimeRemaining(e.TrialDaysRemaining);
        }

        /// <summary>
        /// The extra versions are joined with commas for the log, so [3,4] logs as "3,4". The same
        /// values are then raised through FyiVersionDetail.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnWireProtocolFyiVersionDetail(object sender, WireProtocolysFyiVersionDetailEventArgs e)
        {
            this.Log.Write(Event.EVENT_ENTER, "Client Session OnWireProtocolFyiVersionDetail");
            var x = string.Join(",", e.Versions);
            this.Log.Write(Event.CLIENTWP_SYS_FYI_VERSION_DETAIL, e.ASFVersion, e.ProductVersion, x);
            this.NotifySysFyiVersionDetail(e.ASFVersion, e.ProductVersion, e.Versions);
        }

        /// <summary>
        /// Logs the control flags, then relays them as new WireProtocolRestrictRights args built
        /// from the flags alone.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnWireProtocolRestrictRights(object sender, WireProtocolRestrictRights e)
        {
            this.Log.Write(Event.CLIENT_RESTRICT_RIGHTS, e.LocalControlFlags);
            this.NotifyRestrictRights(e.LocalControlFlags);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnWireProtocolRequestCommand(object sender, WireProtocolRequestCommand e)
        {
            this.NotifyRequestCommand(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnWireProtocolFyiNonFatalError(object sender, WireProtocolFyiNonFatalErrorEventArgs e)
        {
            this.Log.Write(Event.CLIENTWP_ONERROR);
            this.NotifyFyiNonFatalError(e.Exception);
        }

        /// <summary>
        /// Always tells the application that encryption is on, whatever the event carries.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnSetEncryption(object sender, WireProtocolEncryptionEventArgs e)
        {
            this.application.SendEncryptionFlag(true);
        }

        /// <summary>
        /// If the application withdraws its encryption request, the session closes. Otherwise the
        /// encryption flag is sent as on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnReqEncryption(object sender, WireProtocolEncryptionEventArgs e)
        {
            if (this.application.RevokeEncryptionRequest())
            {
                this.Close();
            }
            else
            {
                this.application.SendEncryptionFlag(true);
            }
        }

        /// <summary>
        /// Copies the event into a PeerConnectionInfo and builds a PeerConnection from it.
        /// IsEncrypted, UserName and AuthPackageName have no setters, so ci supplies the
        /// constructor values false, null and null. The empty-string checks map "" to null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnPeerInfoAvailable(object sender, WireProtocolPeerInfoEventArgs e)
        {
            var ci = new PeerConnectionInfo();
            ci.Address = e.Address;
            ci.ProtocolVersion = e.ProtocolVersion;
            ci.WorkstationID = e.WorkstationID.ToString();
            ci.ProcessID = e.ProcessID.ToString();
            ci.ProgramName = e.ProgramName;
            ci.DisplayName = e.DisplayName;
            ci.AcceptedCertError = e.AcceptedCertError;
            ci.SecurityLevelString = e.SecurityLevelString;
            
            Guid wsGuid;
            Guid procGuid;
            
            // Round-trips both ids through ToString and Guid.TryParse. The event is raised only
            // when both parse; otherwise the peer info is dropped without any notice.
            if (Guid.TryParse(e.WorkstationID.ToString(), out wsGuid) && 
                Guid.TryParse(e.ProcessID.ToString(), out procGuid))
            {
                this.NotifyPeerInfoAvailable(
                    wsGuid,
                    procGuid,
                    e.ProgramName,
                    e.DisplayName,
                    (ushort)e.ProtocolVersion,
                    new PeerConnection(
                        e.Address,
                        e.ProtocolVersion,
                        ci.IsEncrypted,
                        ci.UserName == "" ? null : ci.UserName,
                        ci.AuthPackageName == "" ? null : ci.AuthPackageName),
                    e.AcceptedCertError,
                    e.SecurityLevelString);
            }
        }

        /// <summary>
        /// Relays the joint notices unchanged to the matching Notify methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnViewerEnteredJoint(object sender, WireProtocolViewerEnteredJointArgs e)
        {
            this.NotifyViewerEnteredJoint(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnViewerLeftJoint(object sender, WireProtocolViewerLeftJointArgs e)
        {
            this.NotifyViewerLeftJoint(e);
        }

        /// <summary>
        /// Relays the checkpoint, time and screen requests unchanged to the matching Notify
        /// methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRequestAutocheckpoint(object sender, WireProtocolRequestAutocheckpoint e)
        {
            this.NotifyRequestAutocheckpoint(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRequestPauseTime(object sender, WireProtocolPauseTime e)
        {
            this.NotifyRequestPauseTime(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRequestResumeTime(object sender, WireProtocolResumeTime e)
        {
            this.NotifyRequestResumeTime(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRequestScreenParameters(object sender, WireProtocolScreenParameters e)
        {
            this.NotifyRequestScreenParameters(e);
        }
        #endregion

        #region Notification Methods
        /// <summary>
        /// Every progress report also forces the state to Connecting, even with no subscribers
        /// attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void NotifyConnectionProgress(NetSessionMgrDef.ProgressState state)
        {
            this.UpdateSessionState(SessionState.Connecting);
            if (this.ConnectionProgress_ != null)
            {
                this.ConnectionProgress_(this, new ConnectionProgressEventArgs() { State = state });
            }
        }
        /// <summary>
        /// Moves to Connected and reports the current app-specific process id, which may already
        /// have been updated by the handshake.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void NotifyConnectSucceeded()
        {
            this.UpdateSessionState(SessionState.Connected);
            
            if (this.ConnectSucceeded_ != null)
            {
                var args = new ConnectedEventArgs();
                args.AppSpecificProcId = this.appSpecificProcessId;
                this.ConnectSucceeded_(this, args);
            }
        }
        /// <summary>
        /// Fires once per connect: a repeat call returns before changing anything. The state
        /// becomes IdleDown before ConnectFailed is raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void NotifyConnectFailed(Exception ex)
        {
            if (this.firedConnectFailed)
            {
                return;
            }
            this.firedConnectFailed = true;

            this.UpdateSessionState(SessionState.IdleDown);
            
            this.ConnectFailed_?.Invoke(this, new ErrorEventArgs(ex));
        }
        /// <summary>
        /// Notes whether the session was idle before forcing IdleDown. Subscribers receive the
        /// exception. With no subscribers, the session closes itself only if it had been active;
        /// for example, no handler while Connecting leads to Close(false).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void NotifyGeneralFailureError(Exception ex)
        {
            bool wasIdleDown = this.IsIdleDown;
            this.UpdateSessionState(SessionState.IdleDown);
            
            if (this.GeneralFailureError_ != null)
            {
                var args = new ErrorEventArgs(ex);
                this.GeneralFailureError_(this, args);
            }
            else if (!wasIdleDown)
            {
                this.Close(false);
            }
        }
        /// <summary>
        /// The state becomes IdleDown even when notification is suppressed. Only raising
        /// Disconnected is skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void NotifyDisconnected(int eCode)
        {
            this.UpdateSessionState(SessionState.IdleDown);
            
            if (this.suppressDisconnect)
            {
                return;
            }
            
            if (this.Disconnected_ != null)
            {
                var args = new DisconnectedEventArgs(eCode);
                this.Disconnected_(this, args);
            }
        }
        /// <summary>
        /// Builds PeerInfoEventArgs only when a handler is attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyPeerInfoAvailable(
            Guid wsID,
            Guid procID,
            string pgmName,
            string displayName,
            ushort protocolVersion,
            PeerConnection peerInfo,
            ProxyCertError acceptedCertError,
            string securityLevelString)
        {
            if (this.PeerInfoAvailable_ != null)
            {
                this.PeerInfoAvailable_(
                    this,
                    new PeerInfoEventArgs(
                        wsID,
                        procID,
                        pgmName,
                        displayName,
                        protocolVersion,
                        peerInfo,
                        acceptedCertError,
                        securityLevelString));
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifySysFyiVersionDetail(
            ushort asVersion,
            ushort prodVersion,
            ushort[] additionalVersions)
        {
            if (this.FyiVersionDetail != null)
            {
                this.FyiVersionDetail(
                    this,
                    new WireProtocolysFyiVersionDetailEventArgs(
                        asVersion,
                        prodVersion,
                        additionalVersions));
            }
        }
        /// <summary>
        /// Raises RestrictRights with fresh args built from the flags.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyRestrictRights(uint localControlFlags)
        {
            if (this.RestrictRights_ != null)
            {
                this.RestrictRights_(
                    this,
                    new WireProtocolRestrictRights(localControlFlags));
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyRequestCommand(WireProtocolRequestCommand req)
        {
            if (this.RequestCommand_ != null)
            {
                this.RequestCommand_(this, req);
            }
        }
        #endregion

        #region Other Error Handling and Connection Policy Methods
        /// <summary>
        /// The only write point for currentState. It takes no lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateSessionState(SessionState state)
        {
            this.currentState = state;
        }
        
        /// <summary>
        /// Throws unless idle. It clears the per-connect flags and sets Connecting synchronously,
        /// then queues the protocol loop and returns without waiting for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void InternalConnect()
        {
            if (!this.IsIdleDown)
            {
                throw new InvalidOperationException("Cannot connect in this state");
            }

            this.firedConnectFailed = false;
            
            this.pimSignonInfo.Clear();
            this.credentialsAccepted = false;
            this.credentialsError = 0;

            this.UpdateSessionState(SessionState.Connecting);

            ThreadPool.QueueUserWorkItem(
                _ =>
                {
                    // The worker resets the close, negotiator and disconnect flags and both media
                    // before the first protocol is tried.
                    this.exceptionOnDisconnect = null;
                    this.closeRequested = false;
                    this.useConnectionNegotiator = false;
                    this.suppressDisconnect = false;                   
                    this.incomingMedium = null;
                    this.incomingMediumId = Asf.MediumType.Invalid;
                    this.outgoingMedium = null;
                    this.outgoingMediumId = Asf.MediumType.Invalid;

                    TransportProtocols proto = TransportProtocols.None;
                    // The caller's crypto is kept here and restored at the top of every pass,
                    // because the Http branch sets cryptoV6 to null for its own pass.
                    ICryptoV6 sessionCrypto = this.cryptoV6;

                    for (; ; )
                    {
                        this.cryptoV6 = sessionCrypto;
                        // NextTransportProtocol receives the previous protocol, starting from
                        // None. When it returns None, the loop ends and ConnectFailed is raised.
                        proto = this.NextTransportProtocol(proto);
                        if (proto == TransportProtocols.None)
                        {
                            break;
                        }

                        // Shared attempts do not report Connecting. All other protocols do.
                        if (proto != TransportProtocols.Shared)
                        {
                            this.NotifyConnectionProgress(NetSessionMgrDef.ProgressState.Connecting);
                        }
                        
                        switch (proto)
                        {
                            // A successful TCP connect continues as a plain client.
                            // IncomingConnectionsFailedException is caught to capture the incoming
                            // medium, switch proto to Tcp, enable the negotiator path and build
                            // the client wire protocol. A SocketException is recorded and the next
                            // protocol is tried.
                            case TransportProtocols.Shared:
                                this.CreateTransport(TransportProtocols.Tcp);
                                try
                                {
                                    this.transport.Connect();
                                }
                                catch (IncomingConnectionsFailedException e)
                                {
                                    this.incomingMedium = e.Protocol;
                                    this.incomingMediumId = e.MediumType;
                                    proto = TransportProtocols.Tcp;
                                    this.useConnectionNegotiator = true;
                                    this.CreateClientWireProtocol();
                                    this.ApplyCredentialsToWireProtocol();
                                }
                                catch (SocketException e)
                                {
                                    this.exceptionOnDisconnect = e;
                                    continue;
                                }
                                break;
                            // Any exception from the SSL connect is recorded and the loop moves
                            // on.
                            case TransportProtocols.Ssl:
                                this.CreateTransport(TransportProtocols.Ssl);
                                try
                                {
                                    this.transport.Connect();
                                }
                                catch (Exception e)
                                {
                                    this.exceptionOnDisconnect = e;
                                    continue;
                                }
                                break;
                            // Transport creation is inside the try here, but only
                            // TransportException is caught.
                            case TransportProtocols.Http:
                                try
                                {
                                    this.CreateTransport(TransportProtocols.Http);
                                    this.transport.Connect();
                                }
                                catch (TransportException e)
                                {
                                    this.exceptionOnDisconnect = e;
                                    continue;
                                }
                                break;
                            case TransportProtocols.Https:
                                this.CreateTransport(TransportProtocols.Https);
                                try
                                {
                                    this.transport.Connect();
                                }
                                catch (Exception e)
                                {
                                    this.exceptionOnDisconnect = e;
                                    continue;
                                }
                                break;
                            // Both protocols build a server-side wire protocol after connecting
                            // and disable the negotiator path. A connect exception is recorded and
                            // the next protocol is tried.
                            case TransportProtocols.ReverseConnection:
                            case TransportProtocols.AdapterHost:
                                this.CreateTransport(proto);
                                try
                                {
                                    this.transport.Connect();
                                }
                                catch (Exception e)
                                {
                                    this.exceptionOnDisconnect = e;
                                    continue;
                                }
                                this.useConnectionNegotiator = false;
                                
                                this.CreateServerWireProtocol();
                                break;
                            default:
                                break;
                        }

                        // Plain client passes build their wire protocol here. The negotiator path
                        // already built one in the catch, and the server-side protocols built
                        // theirs in the switch.
                        if (!this.useConnectionNegotiator)
                        {
                            if (proto != TransportProtocols.ReverseConnection &&
                                proto != TransportProtocols.AdapterHost)
                            {
                                this.CreateClientWireProtocol();
                            }
                        }

                        this.ApplyCredentialsToWireProtocol();
                        
                        ProxyCertError certError;
                        // Success validates the certificate and continues. CertFailure prompts for
                        // each queued certificate, drops the wire protocol on the negotiator path
                        // and tries the next protocol. Any other status moves on as well.
                        switch (((ClientTransport)this.transport).Logon(this.username, this.password, out certError))
                        {
                            case TransportLogonStatus.Success:
                                this.OnCertValidated();
                                break;
                            
                            case TransportLogonStatus.CertFailure:
                                foreach (var cert in this.transport.CertQueue)
                                {
                                    this.PromptForCertificate(cert);
                                }
                                if (this.useConnectionNegotiator)
                                {
                                    this.connectionNegotiator.DetachWireProtocol();
                                    this.wireProtocol = null;
                                }
                                continue;
                            
                            default:
                                continue;
                        }

                        // Failure to establish the RPC host, or to connect to its endpoint,
                        // abandons this protocol.
                        if (!this.EstablishRPCHost())
                        {
                            continue;
                        }

                        // make connection to resolved RPC endpoint.  
                        switch (((ClientTransport)this.transport).ConnectToRPCEndpoint())
                        {
                            case TransportConnectStatus.Success:
                                break;
                            default:
                                continue;
                        }

                        // Crypto is cleared only for this Http pass and restored at the start of
                        // the next one.
                        if (proto == TransportProtocols.Http)
                        {
                            this.cryptoV6 = null;
                        }
                        
                        // On the plain path, a successful wire logon ends the worker and a failure
                        // tries the next protocol.
                        if (!this.useConnectionNegotiator)
                        {
                            switch (this.wireProtocol.Logon())
                            {
                                case WireProtocolLogonStatus.Success:
                                    return;
                                default:
                                    continue;
                            }
                        }

                        // The negotiator path negotiates reliability, passing whether this is a
                        // reverse connection. Only ETB_NORMAL leads to a wire logon, and a failure
                        // of either step falls through to the next protocol.
                        this.NotifyConnectionProgress(NetSessionMgrDef.ProgressState.NegotiatingLevelOfReliability);
                        if (this.connectionNegotiator.EstablishETBClient(proto == TransportProtocols.ReverseConnection) == ConnectionNegotiatorSupport.ETB_NORMAL)
                        {
                            switch (this.wireProtocol.Logon())
                            {
                                case WireProtocolLogonStatus.Success:
                                    return;
                                default:
                                    break;
                            }
                        }
                    }
                    // Reached only after NextTransportProtocol returns None. It passes whatever
                    // exception was recorded last.
                    this.NotifyConnectFailed(this.exceptionOnDisconnect);
                }
            );
        }
        #endregion

        /// <summary>
        /// Server-side entry for an already accepted transport, which must be a ClientTransport. It
        /// sets Connected immediately and builds a server wire protocol. AcceptIncomingConnection
        /// runs only if transport.Accept succeeds, and a failure of either step returns the state
        /// to IdleDown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Accept(ITransport transport)
        {
            if (!this.IsIdleDown)
            {
                throw new InvalidOperationException("Cannot connect in this state");
            }

            this.UpdateSessionState(SessionState.Connected);
            
            this.closeRequested = false;
            
            this.transport = transport;
            
            this.CreateServerWireProtocol();
            
            string failureCode;
            if (!this.transport.Accept(this.wireProtocol as ASFWireProtocol, out failureCode) || 
                ((ASFWireProtocol)this.wireProtocol).AcceptIncomingConnection((ClientTransport)this.transport) != WireProtocolLogonStatus.Success)
            {
                this.UpdateSessionState(SessionState.IdleDown);
            }
        }

        private InstanceLogger instanceLogger;

        /// <summary>
        /// Returns instanceLogger when it is set. Otherwise each access creates a new
        /// InstanceLogger bound to InstLog.Instance and this session.
        /// </summary>
        private InstanceLogger Log
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.instanceLogger ?? new InstanceLogger(InstLog.Instance, this);
            }
        }
    }
}
