using System;
using System.Runtime.CompilerServices;
using Proxy.Mono.Transport.EvvorioNetClient.Asf;
using Proxy.Mono.Utility.EvvorioCom;

namespace Proxy.Mono.Transport.EvvorioNetClient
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
        public string Protocol { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides current Port Value
        /// </summary>
        public int Port { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides current station
        /// </summary>
        public string Station { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides current application
        /// </summary>
        public string Application { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides peer application
        /// </summary>
        public string PeerApplication { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides reference
        /// </summary>
        public string Reference { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides target item name
        /// </summary>
        public string TargetItem { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides target item name-type
        /// </summary>
        public Asf.ItemNameType TargetItemType { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides the readable stream medium types
        /// </summary>
        public Asf.MediumType ReadableStream { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides the writable stream medium types
        /// </summary>
        public Asf.MediumType WritableStream { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides the outgoing medium requested version
        /// </summary>
        public int OutgoingMediumRequestedVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            { }
        }


        /// <summary>
        /// overrides the wire protocol version
        /// </summary>
        public int ProtocolVersion { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides the actual protocol version
        /// </summary>
        public int ActualProtocolVersion { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides the peer certificate error
        /// </summary>
        public ProxyCertError CertErrorWithAction { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides the peer connection information
        /// </summary>
        public PeerConnectionInfo Peer { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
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
        {}

        /// <summary>
        /// Gets the target host, private set
        /// </summary>
        /// <value>Property value</value>
        public string TargetHost
        {
            get { return m_targetHost; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { }
        }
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
        { }

        /// <summary>
        /// Gets the connection, private set
        /// </summary>
        /// <value>Property value</value>
        public PeerConnection Connection
        {
            get { return m_connection; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { }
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
            { }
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
        { }
        
        /// <summary>
        /// Gets the transport protocols value, private set
        /// </summary>
        /// <value>Property value</value>
        public TransportProtocols Protocol
        {
            get { return m_protocol; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { }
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
            { }
        }
    }

    /// <summary>
    /// New incoming transport connection
    /// </summary>
    public sealed class NewTransportConnection
     {
        private ITransport m_transport;
        private PeerConnection m_peer;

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
        { }

        /// <summary>
        /// Gets the progress state of the connection, protected set
        /// </summary>
        /// <value>Progress state</value>
        public NetSessionMgrDef.ProgressState Progress
        {
            get { return m_progress; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
        { }

        /// <summary>
        /// Gets the exception state for the current wire protocol, protected set
        /// </summary>
        /// <value>Exception</value>
        public Exception Exception
        {
            get { return m_exception; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
        {}

        /// <summary>
        /// Gets the disconnection from the current wire protocol, private set
        /// </summary>
        /// <value>HResult error stating the reason for wire protocol disconnection</value>
        public int HResult
        {
            get { return m_hResult; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            { }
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
        {}

        /// <summary>
        /// Get the application required by a peer via ASF App Names negotiation process, protected set
        /// </summary>
        /// <value>App name</value>
        public string Application 
        { 
            get { return m_application; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
        {}

        /// <summary>
        /// Gets the peer's sink application name, protected set
        /// </summary>
        /// <value>Application name string</value>
        public string PeerApplication
        {
            get { return m_peerApplication; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
        {}

        /// <summary>
        /// Gets the milliseconds time for the current wire protocol, protected set
        /// </summary>
        /// <value>Milliseconds</value>
        public uint Milliseconds
        {
            get { return m_milliseconds; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
        {}

        /// <summary>
        ///  Gets delta hundreds of seconds time from a tick event, protected set
        /// </summary>
        /// <value>Delta hundreds seconds</value>
        public uint DeltaHundreths
        {
            get { return m_deltaHundreths; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
        {}

        /// <summary>
        /// Gets the length of session from an FYI, protected set
        /// </summary>
        /// <value>Length of session</value>
        public uint SessionLength
        {
            get { return m_sessionLength; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
        {}

        /// <summary>
        /// Gets the platform id, protected set
        /// </summary>
        /// <value>Platform id</value>
        public ushort PlatformId
        {
            get { return m_platformId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
            { }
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
            { }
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
        {}

        /// <summary>
        ///  Sets the control ID
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolFyiControlIdEventArgs(Guid id)
        {}

        /// <summary>
        /// Gets the control id in 64bits, protected set
        /// </summary>
        /// <value>Control id</value>
        public long ControlId 
        {
            get { return m_controlId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
            { }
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
            { }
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
        {}

        /// <summary>
        /// Gets the info value of a ShowMessage FYI, protected set
        /// </summary>
        /// <value>Info</value>
        public uint Info 
        {
            get { return m_info; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
            { }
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
            { }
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
            { }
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
        {}

        /// <summary>
        /// Gets the request type of the FYI, protected set
        /// </summary>
        /// <value>Request type</value>
        public uint RequestType
        {
            get { return m_requestType; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
            { }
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
        {}

        /// <summary>
        /// Gets the trial expiration date from the FYI message, protected set
        /// </summary>
        /// <value>Expiration date</value>
        public DateTime TrialExpirationDate
        {
            get { return m_trialExpirationDate; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
            { }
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
        {}

        /// <summary>
        /// Sets the encryption flags
        /// </summary>
        /// <value>Encryption flags</value>
        protected ushort Flags
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {  }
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
        { }

        /// <summary>
        /// Gets the workstation id, protected set
        /// </summary>
        /// <value>Workstation id</value>
        public Guid WorkstationId
        {
            get { return m_workstationId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
            { }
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
            { }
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
            { }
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
            { }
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
            { }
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
            { }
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
            { }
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
        {}

        /// <summary>
        /// Sets the GUID AppId
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolViewerEnteredJointArgs(Guid appId, Guid wksId, Guid processId, int typeFlags,
            string dispName, string authName, string protocol, string address)
        { }

        /// <summary>
        /// Gets a value indiating if the app id is in GUID format, private set
        /// </summary>
        /// <value>True (GUID) or False (not GUID) as bool</value>
        public bool AppIdIsGuid
        {
            get { return m_appIdIsGuid; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { }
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
            { }
        }

        /// <summary>
        /// Gets the GUID app id, private set
        /// </summary>
        /// <value>App ID GUID</value>
        public Guid AppId_Guid
        {
            get { return m_appIdGuid; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { }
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
            { }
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
            { }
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
            { }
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
            { }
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
            { }
        }

        /// <summary>
        /// Gets the protocol, private set
        /// </summary>
        /// <value>Protocol</value>
        public string Protocol
        {
            get { return m_protocol; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { }
        }

        /// <summary>
        /// Gets the address, private set
        /// </summary>
        /// <value>Address</value>
        public string Address
        {
            get { return m_address; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { }
        }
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
        }

        /// <summary>
        /// Sets an identification algorithm, private set
        /// </summary>
        /// <value>Algorithm</value>
        private ushort IdAlgorithm
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            { }
        }

        /// <summary>
        /// Sets the minimum checkpoint bytes, private set
        /// </summary>
        /// <value>Minimum checkpoint bytes</value>
        private uint MinCheckpointBytes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets the maximum checkpoint bytes, private set
        /// </summary>
        /// <value>Maximum checkpoint bytes</value>
        private uint MaxCheckpointBytes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets the checkpoint seconds, private set
        /// </summary>
        /// <value>Seconds</value>
        private uint CheckpointSeconds
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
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
        }

        /// <summary>
        /// Sets the flags, private set
        /// </summary>
        /// <value>Flags</value>
        private int Flags
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets the text attributes, private set
        /// </summary>
        /// <value>Text attributes</value>
        private byte TextAttributes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets the white space attributes, private set
        /// </summary>
        /// <value>White space attributes</value>
        private byte WhitespaceAttributes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets the pause ID, private set
        /// </summary>
        /// <value>Pause ID</value>
        private long PauseID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets the message, private set
        /// </summary>
        /// <value>Message</value>
        private string Message
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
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
        }

        /// <summary>
        /// Sets Pause ID, private set
        /// </summary>
        /// <value>Pause ID</value>
        private long PauseID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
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
        {}

        /// <summary>
        /// sets values
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WireProtocolScreenParameters(bool overrideHostSettings, bool preferUserMode, int imageType, int imageQuality, int captureFreq, int fgFreq, int bgFreq, int bandwidthLimit)
        { }

        /// <summary>
        /// Sets override host setting, private set
        /// </summary>
        /// <value>Override host settings</value>
        private bool OverrideHostSettings
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets prefer user mode, private set
        /// </summary>
        /// <value>Prefer user mode</value>
        private bool PreferUserMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets image type, private set
        /// </summary>
        /// <value>Image type</value>
        private int ImageType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets image quality, private set
        /// </summary>
        /// <value>Image quality</value>
        private int ImageQuality
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets capture frequency, private set
        /// </summary>
        /// <value>Capture frequency</value>
        private int CaptureFreq
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets foreground frequency, private set
        /// </summary>
        /// <value>Foreground frequency</value>
        private int FgFreq
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets background frequency, private set
        /// </summary>
        /// <value>Background frequency</value>
        private int BgFreq
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Sets bandwidth limit, private set
        /// </summary>
        /// <value>Bandwidth limit</value>
        private int BandwidthLimit
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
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
        {}

        /// <summary>
        /// Gets the rights mask, protected set
        /// </summary>
        /// <value>Rights mask</value>
        public uint RightsMask
        {
            get { return m_rightsMask; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            protected set
            { }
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
        }

        /// <summary>
        /// Sets the medium type
        /// </summary>
        /// <value>Medium type</value>
        private MediumType Medium
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Gets the medium request command, private set
        /// </summary>
        /// <value>Medium request command</value>
        public NetSessionMgrDef.MediumRequestCommand Request
        {
            get { return m_request; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { }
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
            {}
        }
    }


    public static class NitoAsyncExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Reset(this Nito.AsyncEx.AsyncAutoResetEvent This)
        {}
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
        {}

        /// <summary>
        /// sets protocol
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProtocolAndPort(string protocol)
        {}

        /// <summary>
        /// overrides protocol
        /// </summary>
        public string Protocol { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides port
        /// </summary>
        public int Port { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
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
        public string Name { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides port
        /// </summary>
        public int Port { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PeerAddress()
        { }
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
        public PeerAddress Address { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// overrides transport protocol
        /// </summary>
        public TransportProtocols Protocol { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PeerConnection()
        { }
    }

    #endregion
}
