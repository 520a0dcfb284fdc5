using System;
using System.Runtime.CompilerServices;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient
{
    #region Helper classes & enums

    /// <summary>
    /// Connection information class
    /// </summary>
    public sealed class ConnectionInfo
    {
        private string m_protocol;
        private int m_port;
        private string m_station;
        private string m_application;
        private string m_peerApplication;
        private string m_reference;
        private string m_targetItem;
        private Asf.ItemNameType m_targetItemType;
        private Asf.MediumType m_readableStream;
        private Asf.MediumType m_writableStream;
        private int m_outgoingMediumRequestedVersion;
        private int m_protocolVersion;
        private int m_actualProtocolVersion;
        private ProxyCertError m_certErrorWithAction;
        private PeerConnectionInfo m_peer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConnectionInfo()
        { }

        /// <summary>
        /// overrides current Protocol Value
        /// </summary>
        public string Protocol { get { return m_protocol; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_protocol = value; } }

        /// <summary>
        /// overrides current Port Value
        /// </summary>
        public int Port { get { return m_port; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_port = value; } }

        /// <summary>
        /// overrides current station
        /// </summary>
        public string Station { get { return m_station; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_station = value; } }

        /// <summary>
        /// overrides current application
        /// </summary>
        public string Application { get { return m_application; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_application = value; } }

        /// <summary>
        /// overrides peer application
        /// </summary>
        public string PeerApplication { get { return m_peerApplication; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_peerApplication = value; } }

        /// <summary>
        /// overrides reference
        /// </summary>
        public string Reference { get { return m_reference; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_reference = value; } }

        /// <summary>
        /// overrides target item name
        /// </summary>
        public string TargetItem { get { return m_targetItem; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_targetItem = value; } }

        /// <summary>
        /// overrides target item name-type
        /// </summary>
        public Asf.ItemNameType TargetItemType { get { return m_targetItemType; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_targetItemType = value; } }

        /// <summary>
        /// overrides the readable stream medium types
        /// </summary>
        public Asf.MediumType ReadableStream { get { return m_readableStream; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_readableStream = value; } }

        /// <summary>
        /// overrides the writable stream medium types
        /// </summary>
        public Asf.MediumType WritableStream { get { return m_writableStream; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_writableStream = value; } }

        /// <summary>
        /// overrides the outgoing medium requested version
        /// </summary>
        public int OutgoingMediumRequestedVersion
        {
            get { return m_outgoingMediumRequestedVersion; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            { m_outgoingMediumRequestedVersion = value; }
        }


        /// <summary>
        /// overrides the wire protocol version
        /// </summary>
        public int ProtocolVersion { get { return m_protocolVersion; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_protocolVersion = value; } }

        /// <summary>
        /// overrides the actual protocol version
        /// </summary>
        public int ActualProtocolVersion { get { return m_actualProtocolVersion; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_actualProtocolVersion = value; } }

        /// <summary>
        /// overrides the peer certificate error
        /// </summary>
        public ProxyCertError CertErrorWithAction { get { return m_certErrorWithAction; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_certErrorWithAction = value; } }

        /// <summary>
        /// overrides the peer connection information
        /// </summary>
        public PeerConnectionInfo Peer { get { return m_peer; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_peer = value; } }
    }


    public sealed class IPv6Utils {}

    /// <summary>
    /// TLS updgrade params
    /// </summary>
    public sealed class TLSUpgradeParams
    {
        private string m_targetHost;

        /// <summary>
        /// Set target host
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TLSUpgradeParams(string host)
        { TargetHost = host; }

        /// <summary>
        /// Gets the target host, private set
        /// </summary>
        /// <value>Property value</value>
        public string TargetHost
        {
            get { return m_targetHost; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_targetHost = value; }
        }

        /// <summary>
        /// The certificate error, with the action taken on it, that the connection carries
        /// </summary>
        public ProxyCertError CertErrorWithAction { get; set; }
    }

    /// <summary>
    /// Transport Connection Attributes
    /// </summary>
    public sealed class TransportConnectionAttributes
    {
        private PeerConnection m_connection;
        private ProxyCertError m_certError;

        /// <summary>
        /// set values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TransportConnectionAttributes(PeerConnection conn, ProxyCertError error)
        { Connection = conn; CertError = error; }

        /// <summary>
        /// Gets the connection, private set
        /// </summary>
        /// <value>Property value</value>
        public PeerConnection Connection
        {
            get { return m_connection; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_connection = value; }
        }

        /// <summary>
        /// Gets the accepted certificate error, private set
        /// </summary>
        /// <value>Property value</value>
        public ProxyCertError CertError
        {
            get { return m_certError; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_certError = value; }
        }
    }

    /// <summary>
    /// Listener instance
    /// </summary>
    public sealed class ListenerInstance
    {
        private TransportProtocols m_protocol;
        private ITransportListener m_listener;

        /// <summary>
        /// sets values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ListenerInstance(TransportProtocols protocol, ITransportListener listener)
        { Protocol = protocol; Listener = listener; }
        
        /// <summary>
        /// Gets the transport protocols value, private set
        /// </summary>
        /// <value>Property value</value>
        public TransportProtocols Protocol
        {
            get { return m_protocol; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_protocol = value; }
        }

        /// <summary>
        /// Gets the transport listening type, private set
        /// </summary>
        /// <value>Property listening type</value>
        public ITransportListener Listener
        {
            get { return m_listener; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_listener = value; }
        }
    }

    /// <summary>
    /// New incoming transport connection
    /// </summary>
    public sealed class NewTransportConnection
     {
        private ITransport m_transport;
        private PeerConnection m_peer;

        public NewTransportConnection(ITransport transport, PeerConnection peer)
        {
            Transport = transport;
            Peer = peer;
        }

        /// <summary>
        /// Gets the transport type
        /// </summary>
        /// <value>transport type</value>
        public ITransport Transport { [MethodImpl(MethodImplOptions.NoInlining)] get; }

        /// <summary>
        /// Geys the peer connection
        /// </summary>
        /// <value>peer connection</value>
        public PeerConnection Peer { [MethodImpl(MethodImplOptions.NoInlining)] get; }
    }

    public sealed class WireProtocolHandshakeCompleteEventArgs : EventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolHandshakeCompleteEventArgs()
        {}
    }

    public sealed class WireProtocolConnectProgressEventArgs : EventArgs
    {
        private NetSessionMgrDef.ProgressState m_progress;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolConnectProgressEventArgs(NetSessionMgrDef.ProgressState progress)
        { Progress = progress; }

        /// <summary>
        /// Gets the progress state of the connection, protected set
        /// </summary>
        /// <value>Progress state</value>
        public NetSessionMgrDef.ProgressState Progress
        {
            get { return m_progress; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_progress = value; }
        }
    }
    
    public sealed class WireProtocolErrorEventArgs : EventArgs
    {
        private Exception m_exception;

        /// <summary>
        /// Sets the exception state for the given wire protocol
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolErrorEventArgs(Exception e)
        { Exception = e; }

        /// <summary>
        /// Gets the exception state for the current wire protocol, protected set
        /// </summary>
        /// <value>Exception</value>
        public Exception Exception
        {
            get { return m_exception; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_exception = value; }
        }
    }

    public sealed class WireProtocolDisconnectedEventArgs : EventArgs
    {
        private int m_hResult;

        /// <summary>
        /// Sets the disconnection state for the given wire protocol
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolDisconnectedEventArgs(int reason)
        { HResult = reason; }

        /// <summary>
        /// Gets the disconnection from the current wire protocol, private set
        /// </summary>
        /// <value>HResult error stating the reason for wire protocol disconnection</value>
        public int HResult
        {
            get { return m_hResult; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_hResult = value; }
        }
    }

    public sealed class WireProtocolReqApplicationEventArgs : EventArgs
    {
        private string m_application;

        /// <summary>
        /// Sets the required application for the peers ASF App Name exchange
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolReqApplicationEventArgs(string app)
        { Application = app; }

        /// <summary>
        /// Get the application required by a peer via ASF App Names negotiation process, protected set
        /// </summary>
        /// <value>App name</value>
        public string Application 
        { 
            get { return m_application; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_application = value; }
        }
    }

    public sealed class WireProtocolPeerAppSinkAttachedEventArgs : EventArgs
    {
        private string m_peerApplication;

        /// <summary>
        /// Sets the peer application for a given sink
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolPeerAppSinkAttachedEventArgs(string app)
        { PeerApplication = app; }

        /// <summary>
        /// Gets the peer's sink application name, protected set
        /// </summary>
        /// <value>Application name string</value>
        public string PeerApplication
        {
            get { return m_peerApplication; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_peerApplication = value; }
        }
    }

    public sealed class WireProtocolTimeEventArgs : EventArgs
    {
        private uint m_milliseconds;

        /// <summary>
        /// Sets the milliseconds time for the current wire protocol
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolTimeEventArgs(uint ms)
        { Milliseconds = ms; }

        /// <summary>
        /// Gets the milliseconds time for the current wire protocol, protected set
        /// </summary>
        /// <value>Milliseconds</value>
        public uint Milliseconds
        {
            get { return m_milliseconds; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_milliseconds = value; }
        }
    }

    public sealed class WireProtocolTickEventArgs : EventArgs
    {
        private uint m_deltaHundreths;

        /// <summary>
        /// Sets the delta hundreds time (1/100's of a second) for the current wire protocol
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolTickEventArgs(uint dt)
        { DeltaHundreths = dt; }

        /// <summary>
        ///  Gets delta hundreds of seconds time from a tick event, protected set
        /// </summary>
        /// <value>Delta hundreds seconds</value>
        public uint DeltaHundreths
        {
            get { return m_deltaHundreths; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_deltaHundreths = value; }
        }
    }
 
    public sealed class WireProtocolFyiSessionLengthEventArgs : EventArgs
    {
        private uint m_sessionLength;

        /// <summary>
        /// Sets the length of session for the current wire protocol's session FYI
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolFyiSessionLengthEventArgs(uint len)
        { SessionLength = len; }

        /// <summary>
        /// Gets the length of session from an FYI, protected set
        /// </summary>
        /// <value>Length of session</value>
        public uint SessionLength
        {
            get { return m_sessionLength; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_sessionLength = value; }
        }
    }

    public sealed class WireProtocolysFyiVersionDetailEventArgs : EventArgs
    {
        private ushort m_platformId;
        private ushort m_productId;
        private ushort[] m_softwareVersion;

        /// <summary>
        /// sets values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolysFyiVersionDetailEventArgs(ushort platformId, ushort productId, ushort[] swVersion)
        { PlatformId = platformId; ProductId = productId; SoftwareVersion = swVersion; }

        /// <summary>
        /// Gets the platform id, protected set
        /// </summary>
        /// <value>Platform id</value>
        public ushort PlatformId
        {
            get { return m_platformId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_platformId = value; }
        }

        /// <summary>
        /// Gets the product id, protected set
        /// </summary>
        /// <value>Product id</value>
        public ushort ProductId
        {
            get { return m_productId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_productId = value; }
        }

        /// <summary>
        /// Gets the software version, protected set
        /// </summary>
        /// <value>Software version</value>
        public ushort[] SoftwareVersion
        {
            get { return m_softwareVersion; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_softwareVersion = value; }
        }
    }

    public sealed class WireProtocolFyiControlIdEventArgs : EventArgs
    {
        private long m_controlId;
        private Guid m_controlIdGuid;
        private bool m_isGuid;

        /// <summary>
        /// Sets the control ID
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolFyiControlIdEventArgs(long id)
        { ControlId = id; }

        /// <summary>
        ///  Sets the control ID
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolFyiControlIdEventArgs(Guid id)
        { ControlIdGuid = id; IsGuid = true; }

        /// <summary>
        /// Gets the control id in 64bits, protected set
        /// </summary>
        /// <value>Control id</value>
        public long ControlId 
        {
            get { return m_controlId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_controlId = value; }
        }

        /// <summary>
        /// Gets the control id in GUID, protected set
        /// </summary>
        /// <value>Control id in GUID format</value>
        public Guid ControlIdGuid
        {
            get { return m_controlIdGuid; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_controlIdGuid = value; }
        }

        /// <summary>
        /// Gets the boolean value indicating conrtol id is in GUID format, protected set
        /// </summary>
        /// <value>true (GUID), false (not GUID)</value>
        public bool IsGuid
        {
            get { return m_isGuid; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_isGuid = value; }
        }
    }

    public sealed class WireProtocolFyiShowMessageEventArgs : EventArgs
    {
        private uint m_info;
        private ushort m_count;
        private string m_message;

        /// <summary>
        /// sets values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolFyiShowMessageEventArgs(uint info, ushort count, string message)
        { Info = info; Count = count; Message = message; }

        /// <summary>
        /// Gets the info value of a ShowMessage FYI, protected set
        /// </summary>
        /// <value>Info</value>
        public uint Info 
        {
            get { return m_info; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_info = value; }
        }

        /// <summary>
        /// Gets the count of a ShowMessage FYI, protected set
        /// </summary>
        /// <value>Count</value>
        public ushort Count
        {
            get { return m_count; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_count = value; }
        }

        /// <summary>
        /// Gets the message of a ShowMessage FYI, protected set
        /// </summary>
        /// <value>Message</value>
        public string Message
        {
            get { return m_message; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_message = value; }
        }
    }

    public sealed class WireProtocolFyiErrorCodeEventArgs : EventArgs
    {
        private int m_errorCode;

        /// <summary>
        /// Sets the error code of this FYI
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolFyiErrorCodeEventArgs(int errorCode)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the error code
        /// </summary>
        /// <value>Error code</value>
        public int ErrorCode
        {
            get { return m_errorCode; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_errorCode = value; }
        }
    }

    public sealed class WireProtocolFyiNonFatalErrorEventArgs : EventArgs
    {
        private uint m_requestType;
        private uint m_errorCode;

        /// <summary>
        /// sets values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolFyiNonFatalErrorEventArgs(uint requestType, uint errorCode)
        { RequestType = requestType; ErrorCode = errorCode; }

        /// <summary>
        /// Gets the request type of the FYI, protected set
        /// </summary>
        /// <value>Request type</value>
        public uint RequestType
        {
            get { return m_requestType; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_requestType = value; }
        }

        /// <summary>
        /// Gets the error code of the FYI, protected set
        /// </summary>
        /// <value>Error code</value>
        public uint ErrorCode
        {
            get { return m_errorCode; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_errorCode = value; }
        }
    }

    public sealed class WireProtocolFyiTrialInformationEventArgs : EventArgs
    {
        private DateTime m_trialExpirationDate;
        private int m_productType;

        /// <summary>
        /// sets values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolFyiTrialInformationEventArgs(DateTime trialExpDate, int product_type)
        { TrialExpirationDate = trialExpDate; ProductType = product_type; }

        /// <summary>
        /// Gets the trial expiration date from the FYI message, protected set
        /// </summary>
        /// <value>Expiration date</value>
        public DateTime TrialExpirationDate
        {
            get { return m_trialExpirationDate; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_trialExpirationDate = value; }
        }
        
        /// <summary>
        /// Gets the product type from the FYI message, protected set
        /// </summary>
        /// <value>product type</value>
        public int ProductType
        {
            get { return m_productType; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_productType = value; }
        }
    }

    public sealed class WireProtocolEncryptionEventArgs : EventArgs
    {
        private ushort m_flags;

        /// <summary>
        /// Sets the encryption flags
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolEncryptionEventArgs(ushort flags)
        { Flags = flags; }

        /// <summary>
        /// Sets the encryption flags
        /// </summary>
        /// <value>Encryption flags</value>
        protected ushort Flags
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            { m_flags = value; }
        }
    }

    public sealed class WireProtocolPeerInfoEventArgs : EventArgs
    {
        private Guid m_workstationId;
        private Guid m_processId;
        private string m_displayName;
        private string m_programName;
        private ushort m_asfProtocolVersion;
        private PeerConnection m_connectionInfo;
        private ProxyCertError m_acceptedCertError;
        private string m_securityLevelString;

        /// <summary>
        /// sets values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolPeerInfoEventArgs(Guid wksId, Guid pid,
            string displayName, string progName, ushort asfProtVersion,
            PeerConnection connInfo, ProxyCertError acceptedCertError, string securityLevelStr)
        { WorkstationId = wksId; ProcessId = pid; DisplayName = displayName; ProgramName = progName; AsfProtocolVersion = asfProtVersion; ConnectionInfo = connInfo; AcceptedCertError = acceptedCertError; SecurityLevelString = securityLevelStr; }

        /// <summary>
        /// Gets the workstation id, protected set
        /// </summary>
        /// <value>Workstation id</value>
        public Guid WorkstationId
        {
            get { return m_workstationId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_workstationId = value; }
        }

        /// <summary>
        /// Gets the peer process id, protected set
        /// </summary>
        /// <value>Peer process id</value>
        public Guid ProcessId
        {
            get { return m_processId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_processId = value; }
        }

        /// <summary>
        /// Gets the peer display name, protected set
        /// </summary>
        /// <value>Peer display name</value>
        public string DisplayName
        {
            get { return m_displayName; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_displayName = value; }
        }

        /// <summary>
        /// Gets the peer program name, protected set
        /// </summary>
        /// <value>Peer program name</value>
        public string ProgramName
        {
            get { return m_programName; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_programName = value; }
        }

        /// <summary>
        /// Gets the remote ASF protocol version, protected set
        /// </summary>
        /// <value>Protocol version</value>
        public ushort AsfProtocolVersion
        {
            get { return m_asfProtocolVersion; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_asfProtocolVersion = value; }
        }

        /// <summary>
        /// Gets the connection info, protected set
        /// </summary>
        /// <value>Connection info</value>
        public PeerConnection ConnectionInfo
        {
            get { return m_connectionInfo; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_connectionInfo = value; }
        }

        /// <summary>
        /// Gets the accepted TLS certificate error, private set
        /// </summary>
        /// <value>Accepted certificate error</value>
        public ProxyCertError AcceptedCertError
        {
            get { return m_acceptedCertError; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set 
            { m_acceptedCertError = value; }
        }

        /// <summary>
        /// Gets the security level description, private set
        /// </summary>
        /// <value>Security level</value>
        public string SecurityLevelString
        {
            get { return m_securityLevelString; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_securityLevelString = value; }
        }
    }

    public class WireProtocolViewerEnteredJointArgs : EventArgs
    {
        private bool m_appIdIsGuid;
        private long m_appIdI64;
        private Guid m_appIdGuid;
        private int m_typeFlags;
        private Guid m_wksId;
        private Guid m_processId;
        private string m_displayName;
        private string m_authenticatedName;
        private string m_protocol;
        private string m_address;

        /// <summary>
        /// Sets the 64 bits AppId
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolViewerEnteredJointArgs(long appId, int typeFlags,
            Guid wksId, Guid processId, string dispName, string authName,
            string protocol, string address)
        { AppId_I64 = appId; TypeFlags = typeFlags; WksId = wksId; ProcessId = processId; DisplayName = dispName; AuthenticatedName = authName; Protocol = protocol; Address = address; }

        /// <summary>
        /// Sets the GUID AppId
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolViewerEnteredJointArgs(Guid appId, Guid wksId, Guid processId, int typeFlags,
            string dispName, string authName, string protocol, string address)
        { AppIdIsGuid = true; AppId_Guid = appId; WksId = wksId; ProcessId = processId; TypeFlags = typeFlags; DisplayName = dispName; AuthenticatedName = authName; Protocol = protocol; Address = address; }

        /// <summary>
        /// Gets a value indiating if the app id is in GUID format, private set
        /// </summary>
        /// <value>True (GUID) or False (not GUID) as bool</value>
        public bool AppIdIsGuid
        {
            get { return m_appIdIsGuid; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_appIdIsGuid = value; }
        }

        /// <summary>
        /// Gets the 64 bits app id, private set
        /// </summary>
        /// <value>App ID 64 bits</value>
        public long AppId_I64
        {
            get { return m_appIdI64; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_appIdI64 = value; }
        }

        /// <summary>
        /// Gets the GUID app id, private set
        /// </summary>
        /// <value>App ID GUID</value>
        public Guid AppId_Guid
        {
            get { return m_appIdGuid; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_appIdGuid = value; }
        }

        /// <summary>
        /// Gets the type flags, private set
        /// </summary>
        /// <value>Type flags</value>
        public int TypeFlags
        {
            get { return m_typeFlags; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_typeFlags = value; }
        }

        /// <summary>
        /// Gets the workstation id, private set
        /// </summary>
        /// <value>Workstation id</value>
        public Guid WksId
        {
            get { return m_wksId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_wksId = value; }
        }

        /// <summary>
        /// Gets the process id, private set
        /// </summary>
        /// <value>Guid containing process id</value>
        public Guid ProcessId
        {
            get { return m_processId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_processId = value; }
        }

        /// <summary>
        /// Gets the display name, private set
        /// </summary>
        /// <value>Display name</value>
        public string DisplayName
        {
            get { return m_displayName; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_displayName = value; }
        }

        /// <summary>
        /// Gets the authentication name, private set
        /// </summary>
        /// <value>Authentication name</value>
        public string AuthenticatedName
        {
            get { return m_authenticatedName; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_authenticatedName = value; }
        }

        /// <summary>
        /// Gets the protocol, private set
        /// </summary>
        /// <value>Protocol</value>
        public string Protocol
        {
            get { return m_protocol; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_protocol = value; }
        }

        /// <summary>
        /// Gets the address, private set
        /// </summary>
        /// <value>Address</value>
        public string Address
        {
            get { return m_address; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_address = value; }
        }
    }


    public sealed class WireProtocolViewerLeftJointArgs : WireProtocolViewerEnteredJointArgs
    {
        public WireProtocolViewerLeftJointArgs(long appId, int typeFlags,
            Guid wksId, Guid processId, string dispName, string authName,
            string protocol, string address)
            : base(appId, typeFlags, wksId, processId, dispName, authName, protocol, address)
        { }

        public WireProtocolViewerLeftJointArgs(Guid appId, Guid wksId, Guid processId, int typeFlags,
            string dispName, string authName, string protocol, string address)
            : base(appId, wksId, processId, typeFlags, dispName, authName, protocol, address)
        { }
    }

    public sealed class WireProtocolRequestAutocheckpoint : EventArgs
    {
        private ushort m_idAlgorithm;
        private uint m_minCheckpointBytes;
        private uint m_maxCheckpointBytes;
        private uint m_checkpointSeconds;

        /// <summary>
        /// sets values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolRequestAutocheckpoint(ushort algo, uint minChkptBytes, uint maxChkptBytes, uint chkptSeconds)
        {
            IdAlgorithm = algo; MinCheckpointBytes = minChkptBytes; MaxCheckpointBytes = maxChkptBytes; CheckpointSeconds = chkptSeconds;
        }

        /// <summary>
        /// Sets an identification algorithm, private set
        /// </summary>
        /// <value>Algorithm</value>
        private ushort IdAlgorithm
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            { m_idAlgorithm = value; }
        }

        /// <summary>
        /// Sets the minimum checkpoint bytes, private set
        /// </summary>
        /// <value>Minimum checkpoint bytes</value>
        private uint MinCheckpointBytes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_minCheckpointBytes = value; }
        }

        /// <summary>
        /// Sets the maximum checkpoint bytes, private set
        /// </summary>
        /// <value>Maximum checkpoint bytes</value>
        private uint MaxCheckpointBytes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_maxCheckpointBytes = value; }
        }

        /// <summary>
        /// Sets the checkpoint seconds, private set
        /// </summary>
        /// <value>Seconds</value>
        private uint CheckpointSeconds
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_checkpointSeconds = value; }
        }
    }

    public sealed class WireProtocolPauseTime : EventArgs
    {
        private int m_flags;
        private byte m_textAttributes;
        private byte m_whitespaceAttributes;
        private long m_pauseID;
        private string m_message;

        /// <summary>
        /// sets values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolPauseTime(int flags, byte textAttrs, byte wsAttrs, long pauseID, string msg)
        {
            Flags = flags; TextAttributes = textAttrs; WhitespaceAttributes = wsAttrs; PauseID = pauseID; Message = msg;
        }

        /// <summary>
        /// Sets the flags, private set
        /// </summary>
        /// <value>Flags</value>
        private int Flags
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_flags = value; }
        }

        /// <summary>
        /// Sets the text attributes, private set
        /// </summary>
        /// <value>Text attributes</value>
        private byte TextAttributes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_textAttributes = value; }
        }

        /// <summary>
        /// Sets the white space attributes, private set
        /// </summary>
        /// <value>White space attributes</value>
        private byte WhitespaceAttributes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_whitespaceAttributes = value; }
        }

        /// <summary>
        /// Sets the pause ID, private set
        /// </summary>
        /// <value>Pause ID</value>
        private long PauseID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_pauseID = value; }
        }

        /// <summary>
        /// Sets the message, private set
        /// </summary>
        /// <value>Message</value>
        private string Message
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_message = value; }
        }
    }

    public sealed class WireProtocolResumeTime : EventArgs
    {
        private long m_pauseID;

        /// <summary>
        /// Set pause ID
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolResumeTime(long pauseID)
        {
            PauseID = pauseID;
        }

        /// <summary>
        /// Sets Pause ID, private set
        /// </summary>
        /// <value>Pause ID</value>
        private long PauseID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_pauseID = value; }
        }
    }

    public sealed class WireProtocolScreenParameters : EventArgs
    {
        private bool m_overrideHostSettings;
        private bool m_preferUserMode;
        private int m_imageType;
        private int m_imageQuality;
        private int m_captureFreq;
        private int m_fgFreq;
        private int m_bgFreq;
        private int m_bandwidthLimit;

        /// <summary>
        /// set override host settings to true or false
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolScreenParameters(bool overrideHostSettings)
        { OverrideHostSettings = overrideHostSettings; }

        /// <summary>
        /// sets values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolScreenParameters(bool overrideHostSettings, bool preferUserMode, int imageType, int imageQuality, int captureFreq, int fgFreq, int bgFreq, int bandwidthLimit)
        { OverrideHostSettings = overrideHostSettings; PreferUserMode = preferUserMode; ImageType = imageType; ImageQuality = imageQuality; CaptureFreq = captureFreq; FgFreq = fgFreq; BgFreq = bgFreq; BandwidthLimit = bandwidthLimit; }

        /// <summary>
        /// Sets override host setting, private set
        /// </summary>
        /// <value>Override host settings</value>
        private bool OverrideHostSettings
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_overrideHostSettings = value; }
        }

        /// <summary>
        /// Sets prefer user mode, private set
        /// </summary>
        /// <value>Prefer user mode</value>
        private bool PreferUserMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_preferUserMode = value; }
        }

        /// <summary>
        /// Sets image type, private set
        /// </summary>
        /// <value>Image type</value>
        private int ImageType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_imageType = value; }
        }

        /// <summary>
        /// Sets image quality, private set
        /// </summary>
        /// <value>Image quality</value>
        private int ImageQuality
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_imageQuality = value; }
        }

        /// <summary>
        /// Sets capture frequency, private set
        /// </summary>
        /// <value>Capture frequency</value>
        private int CaptureFreq
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_captureFreq = value; }
        }

        /// <summary>
        /// Sets foreground frequency, private set
        /// </summary>
        /// <value>Foreground frequency</value>
        private int FgFreq
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_fgFreq = value; }
        }

        /// <summary>
        /// Sets background frequency, private set
        /// </summary>
        /// <value>Background frequency</value>
        private int BgFreq
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_bgFreq = value; }
        }

        /// <summary>
        /// Sets bandwidth limit, private set
        /// </summary>
        /// <value>Bandwidth limit</value>
        private int BandwidthLimit
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_bandwidthLimit = value; }
        }
    }

    public sealed class WireProtocolRestrictRights : EventArgs
    {
        private uint m_rightsMask;

        /// <summary>
        /// sets value
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolRestrictRights(uint rightsMask)
        { RightsMask = rightsMask; }

        /// <summary>
        /// Gets the rights mask, protected set
        /// </summary>
        /// <value>Rights mask</value>
        public uint RightsMask
        {
            get { return m_rightsMask; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { m_rightsMask = value; }
        }
    }

    public sealed class WireProtocolRequestCommand : EventArgs
    {
        private MediumType m_medium;
        private NetSessionMgrDef.MediumRequestCommand m_request;
        private byte[] m_data;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolRequestCommand(Asf.ASF_MED_REQ_COMMAND request)
        {
            // data: the request command byte, then its arguments
            Medium = request.medctl.medium;
            if (request.data != null && request.data.Length > 0)
            {
                Request = (NetSessionMgrDef.MediumRequestCommand)request.data[0];
                Data = request.data[1..];
            }
        }

        /// <summary>
        /// Sets the medium type
        /// </summary>
        /// <value>Medium type</value>
        private MediumType Medium
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_medium = value; }
        }

        /// <summary>
        /// Gets the medium request command, private set
        /// </summary>
        /// <value>Medium request command</value>
        public NetSessionMgrDef.MediumRequestCommand Request
        {
            get { return m_request; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_request = value; }
        }

        /// <summary>
        /// Gets the array data, private set
        /// </summary>
        /// <value>Array data</value>
        public byte[] Data
        {
            get { return m_data; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { m_data = value; }
        }
    }


    public static class NitoAsyncExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Reset(this Nito.AsyncEx.AsyncAutoResetEvent This)
        { This.WaitAsync(new System.Threading.CancellationToken(true)); }
    }

    /// <summary>
    /// Protocol and port
    /// </summary>
    public sealed class ProtocolAndPort
    {
        private string m_protocol;
        private int m_port;

        /// <summary>
        /// sets value
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProtocolAndPort(string protocol, int port)
        { Protocol = protocol; Port = port; }

        /// <summary>
        /// sets protocol
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProtocolAndPort(string protocol)
        {
            // "PROTOCOL:port" as ToString writes it, or the protocol alone
            int sep = protocol.LastIndexOf(':');
            Protocol = (sep >= 0 && int.TryParse(protocol.Substring(sep + 1), out m_port)) ? protocol.Substring(0, sep) : protocol;
        }

        /// <summary>
        /// overrides protocol
        /// </summary>
        public string Protocol { get { return m_protocol; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_protocol = value; } }

        /// <summary>
        /// overrides port
        /// </summary>
        public int Port { get { return m_port; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_port = value; } }

        public override string ToString()
        {
            return m_port != 0 ? m_protocol + ":" + m_port : m_protocol;
        }
    }

    /// <summary>
    /// Peer Address 
    /// </summary>
    public sealed class PeerAddress
    {
        private string m_name;
        private int m_port;

        /// <summary>
        /// overrides name
        /// </summary>
        public string Name { get { return m_name; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_name = value; } }

        /// <summary>
        /// overrides port
        /// </summary>
        public int Port { get { return m_port; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_port = value; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PeerAddress()
        { }

        public override string ToString()
        {
            return m_name + ":" + m_port;
        }
    }

    /// <summary>
    /// Peer Connection
    /// </summary>
    public sealed class PeerConnection
    {
        private PeerAddress m_address;
        private TransportProtocols m_protocol;

        /// <summary>
        /// overrides address
        /// </summary>
        public PeerAddress Address { get { return m_address; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_address = value; } }

        /// <summary>
        /// overrides transport protocol
        /// </summary>
        public TransportProtocols Protocol { get { return m_protocol; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_protocol = value; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PeerConnection()
        { }
    }

    #endregion
}
