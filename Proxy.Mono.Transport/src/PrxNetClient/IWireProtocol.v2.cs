using System;
using PrxLib=Proxy.Mono.Utility.PrxCom;
using AsfLib=Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public delegate void MediumHandlerIncomingEventHandler(IAsfMediumHandlerIncoming sender);
    public delegate void MediumHandlerOutgoingEventHandler(IAsfMediumHandlerOutgoing sender);

    public enum TransportProtocols
    {
        NONE        = 0,
        WS          = 1,
        WSS         = 2,
        TCP         = 3,
        SSL         = 4,
        DISK_READER = 5,
        UDP         = 6,
        TCP_LISTENER = 7,
        UDP_LISTENER = 8
    }

    public interface IWireProtocol
    {
        event EventHandler<WireProtocolHandshakeCompleteEventArgs> HandshakeComplete;
        event EventHandler<WireProtocolReqApplicationEventArgs> ReqApplication;
        event EventHandler<WireProtocolPeerAppSinkAttachedEventArgs> PeerAppSinkAttached;
        event EventHandler<WireProtocolConnectProgressEventArgs> ConnectProgress;
        event EventHandler<WireProtocolErrorEventArgs> Error;
        event EventHandler<WireProtocolFyiErrorCodeEventArgs> SysFyiErrorCode;
        event EventHandler<WireProtocolFyiNonFatalErrorEventArgs> SysFyiNonFatalError;
        event EventHandler<WireProtocolDisconnectedEventArgs> Disconnected;
        event AsfEventHandler<AsfLib.ASF_SYS_REQ_APPOPTIONS> SysReqAppOptions;
        event AsfEventHandler<AsfLib.ASF_FYI_APPOPTIONS> SysFyiAppOptions;
        event EventHandler<WireProtocolFyiSessionLengthEventArgs> FyiSessionLength;
        event EventHandler<EventArgs> FyiEndOfSession;
        event EventHandler<WireProtocolFyiTrialInformationEventArgs> FyiTrialInformation;
        event EventHandler<WireProtocolTimeEventArgs> AsfTime;
        event EventHandler<WireProtocolTickEventArgs> AsfTick;
        event EventHandler<WireProtocolFyiControlIdEventArgs> FyiMedControlId;
        event EventHandler<WireProtocolFyiShowMessageEventArgs> FyiShowMessage;
        event EventHandler<WireProtocolysFyiVersionDetailEventArgs> FyiVersionDetail;
        event EventHandler<WireProtocolEncryptionEventArgs> ReqEncryption;
        event EventHandler<WireProtocolEncryptionEventArgs> SetEncryption;  
        event EventHandler<WireProtocolPeerInfoEventArgs> PeerInfoAvailable;
        event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
        event EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint;

        // medium events
        event EventHandler<WireProtocolRequestAutocheckpoint> RequestAutocheckpoint;
        event EventHandler<WireProtocolPauseTime> RequestPauseTime;
        event EventHandler<WireProtocolResumeTime> RequestResumeTime;
        event EventHandler<WireProtocolScreenParameters> RequestScreenParameters;
        event EventHandler<WireProtocolRestrictRights> RestrictRights;
        event EventHandler<WireProtocolRequestCommand> RequestCommand;

        // cryptography support
        void SetCryptography(ICryptoV6 supplier);
        void EnableOutgoingEncryption();

        // Connect methods
        void Connect(ITransport iTransport, TransportProtocols transportProtocol, string hostname, int port,
            PrxLib.ProxyCertError pCertError = null);
        void Accept(ITransport iTransport);

        void SendRevConnectId(string revConnectId);
        void SendMediumControlReqStop();
        void SendSysFyiErrorCode(int errorCode);
        void Close(bool aborting = false);

        String ApplicationName { set; }
        String AppReference { set; }
        Guid WorkstationId { get; set; }
        String Username { get; set; }	
        String ProgramName { get; set; }
        String EnduserClientAddr { set; }
        ushort [] InteroperabilityIds { set; }
        void RegisterIncomingMediumHandler(IAsfMediumHandlerIncoming handler);
        void RegisterOutgoingMediumHandler(IAsfMediumHandlerOutgoing handler);
	}

	#region NsmDefinitions

    public enum SessionState
    {
		Idle,
		ExpectHandshakeComplete,
		ExpectConnectionNegotiatorCredentialsNotification,
		ExpectConnectionNegotiatorCompletion,
		Connected,
		ExpectDisconnect,
		ExpectDisconnectAsConnectionFailure
    }
    #endregion NsmDefinitions                          

	public enum ProductTypeEnum
	{
		Host    = 0, 
		Gateway = 1
	}

    public class PrxNetClientExceptionHRESULT : PrxNetClientException
	{
		public uint ErrorCode; // HRESULT
	}

	namespace Asf
	{
		public enum ItemNameType : ushort
		{
			Host = 1,
			Session = 2,
			SessionFile = 3
		}
		
		public enum Opcode : byte
		{
			ASFMSG_SYSTEM_CONTROL = 0,
			ASFMSG_DATA_MIN = 1,
			ASFMSG_DATA_MAX = 240,
			ASFMSG_INTERNAL = 241,
			ASFMSG_RESERVED_242 = 242,
            ASFMSG_R2ESERVED_243 = 243,
            ASFMSG_RESERVED_244 = 244,
            ASFMSG_RESERVED_245 = 245,
            ASFMSG_RESERVED_246 = 246,
            ASFMSG_RESERVED_247 = 247,
            ASFMSG_RESERVED_248 = 248,
            ASFMSG_MEDIUM_CONTROL = 249,
            ASFMSG_INDEX = 250,
            ASFMSG_MEDIUMSTART = 251,
            ASFMSG_MEDIUMCHANGE = 252,
            ASFMSG_MEDIUMSTOP = 253,
            ASFMSG_TIME = 254,
            ASFMSG_TICK = 255
		}

		public enum SYSTEM_CONTROL_SUBCODE : byte
		{
			SUBCODE_SYS_REQ_VERSIONCHECK = 1, 
			SUBCODE_SYS_FYI_USERID = 2, 
			SUBCODE_SYS_REQ_CONNECT = 3,
            SUBCODE_SYS_SET_PLAYPOSITION = 5,
            SUBCODE_SYS_SET_PLAYLIMIT = 6,
            SUBCODE_SYS_SET_ENCRYPTION = 7,
            SUBCODE_SYS_REQ_ENCRYPTION = 8,
            SUBCODE_SYS_FYI_APPSINKATTACHED = 9,
            SUBCODE_SYS_REQ_APPLICATION = 10,
            SUBCODE_SYS_FYI_PLAINTEXTMESSAGE = 11,
            SUBCODE_SYS_FYI_APPREFERENCEVALUE = 12,
            SUBCODE_SYS_FYI_KEEPALIVE = 13,
            SUBCODE_SYS_REQ_REVCONNID = 14,
            SUBCODE_SYS_FYI_TIMEPAUSED = 15,
            SUBCODE_SYS_REQ_PAUSETIME = 16,
            SUBCODE_SYS_REQ_RESUMETIME = 17,
			SUBCODE_SYS_FYI_USERID_EX = 18,
			SUBCODE_SYS_FYI_ENDUSER_CLIENTADDR = 19,
            SUBCODE_SYS_REQ_TLS = 20,
            SUBCODE_SYS_FYI_ENDUSER_CLIENTADDR_V10 = 21,
						
            SUBCODE_SYS_FYI_VERSION = 64,
            SUBCODE_SYS_FYI_ACTIVEID_I64 = 65,
            SUBCODE_SYS_FYI_SESSIONLENGTH = 66,
            SUBCODE_SYS_FYI_ENDOFSESSION = 67,
            SUBCODE_SYS_FYI_ERRORCODE = 68,
            SUBCODE_SYS_FYI_VERSIONDETAIL = 69,
            SUBCODE_SYS_FYI_ACP = 70,
            SUBCODE_SYS_FYI_APPLICATIONS = 71,
            SUBCODE_SYS_NAK_APPLICATION_REQ = 72,
            SUBCODE_SYS_FYI_TRIALINFORMATION = 73,
            SUBCODE_SYS_FYI_CONNECTPROGRESS = 74,
            SUBCODE_SYS_REQ_PASSTHROUGHAUTH = 75,	// deprecated - used for passthrough authentication
            SUBCODE_SYS_FYI_NONFATALERROR = 76,     // sends non-fatal error sent to gateway
			SUBCODE_SYS_FYI_ACTIVEID_GUID = 77,
            SUBCODE_SYS_FYI_TLS = 78,
            // End of server->client or client->srv/gw sys messages ==========
            // ============================= 64 ======================
            SUBCODE_SYS_REQ_APPOPTIONS = 128,		// sent from a gateway to get client info
            SUBCODE_SYS_FYI_APPOPTIONS = 129,		// response with client info
            SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_I64 = 130,
            SUBCODE_SYS_FYI_VIEWER_LEFT_JOINT_I64 = 131,
            SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_GUID = 132,
            SUBCODE_SYS_FYI_VIEWER_LEFT_JOINT_GUID = 133,
            // End of server->client sys messages ==========
		}

		public enum MEDIUM_CONTROL_SUBCODE : byte
		{
            // MEDIUM_CONTROL_RAWSIZE: 0
			SUBCODE_MED_REQ_START = 1,
			SUBCODE_MED_REQ_STOP = 2,
			SUBCODE_MED_SET_COMPRESSION = 3,
            SUBCODE_MED_FYI_ACTUAL_PROTOCOL = 4,
            // End of obsolete medium control messages ==========

            // MEDIUM_CONTROL_RAWSIZE: 240
            SUBCODE_MED_FYI_SHOWMESSAGE = 64,
            SUBCODE_MED_FYI_PREFIXDATA = 65,
            SUBCODE_MED_RESTRICT_RIGHTS = 66,
			
			SUBCODE_MED_REQ_AUTOCHECKPOINT = 128,
            SUBCODE_MED_REQ_COMMAND = 129,
            SUBCODE_MED_REQ_GRANTCONTROL = 132,
			SUBCODE_MED_REQ_RELEASECONTROL = 133,
			SUBCODE_MED_FYI_SCREENCOMPLETE = 134,
            SUBCODE_MED_REQ_SCREENPARAMETERS = 135,
			SUBCODE_MED_FYI_ACTUALSCREENPARAMETERS = 136,
			SUBCODE_MED_FYI_METADATA = 137,
			SUBCODE_MED_FYI_SCREENRESOLUTION = 138,
			
			SUBCODE_MED_FYI_CONTROLID_I64 = 160,	
			SUBCODE_MED_FYI_CONTROLID_GUID = 161
			// End of user mode medium control message
		}

		public enum MediumType : byte
		{
			MEDIUM_NONE = 0,
			MEDIUM_SCREENDISPLAY = 1,
			MEDIUM_INPUTCONTROL = 2,
			MEDIUM_FILETRANSFER_SERVER = 3,
			MEDIUM_FILETRANSFER_CLIENT = 4,
			MEDIUM_PRINTREDIRECT_SERVER = 5,
			MEDIUM_PRINTREDIRECT_CLIENT = 6,
			MEDIUM_GWDATA_CLIENT = 7,
			MEDIUM_GWDATA_SERVER = 8,
			MEDIUM_HOSTDATA_CLIENT = 9,
			MEDIUM_HOSTDATA_SERVER = 10,
			MEDIUM_TEST1_CLIENT = 11,
			MEDIUM_TEST1_SERVER = 12,
			MEDIUM_TEST2_CLIENT = 13,
			MEDIUM_TEST2_SERVER = 14,
			MEDIUM_AUDIO_DATA = 15,
			MEDIUM_CONNECTION_NEGOTIATION = 16,
			MEDIUM_DIRECTSHOW_CLIENT = 17,
			MEDIUM_DIRECTSHOW_SERVER = 18,
			MEDIUM_VIDEO_DATA = 19,
			MEDIUM_OTHERDATA_ONE_DATA = 20,
			MEDIUM_OTHERDATA_TWO_DATA = 21,
			MEDIUM_CLIPBOARDTRANSFER_SERVER = 22,
			MEDIUM_CLIPBOARDTRANSFER_CLIENT = 23,
            MEDIUM_PASSTHROUGH_NEGO_CLIENT = 24,
            MEDIUM_PASSTHROUGH_NEGO_SERVER = 25,
            MEDIUM_CHAT_CLIENT = 26,
            MEDIUM_CHAT_SERVER = 27,
			MEDIUM_REMOTEPRINTING_V9_SERVER = 28,
			MEDIUM_REMOTEPRINTING_V9_CLIENT = 29,
			MEDIUM_MOBILEHOSTMEDIA_SERVER = 30, 
			MEDIUM_MOBILEHOSTMEDIA_CLIENT = 31,
			MEDIUM_TERMINAL_CLIENT = 32,
			MEDIUM_TERMINAL_SERVER = 33,
            MEDIUM_TYPE_MAX = 33
        }

		public enum CompressionType : ushort
		{
			None = 0,
			LZW  = 1,
			ZLIB = 2,
		}

    	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_SYS_REQ_APPOPTIONS
		{
			public ASF_SYSTEM_CONTROL sysctl;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst=240)]
			public Byte[] rawData;
		}
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_FYI_APPLICATIONS
		{
			public ASF_SYSTEM_CONTROL sysctl;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst=240)]
			byte[] applications;
		}
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_FYI_SESSIONLENGTH
		{
			public ASF_SYSTEM_CONTROL sysctl;
			public UInt32 sessionLength;
		}
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_FYI_CONNECTPROGRESS
		{
			public ASF_SYSTEM_CONTROL sysctl;
			public Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef.ProgressState progress;
		}
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_FYI_NONFATALERROR
		{
			public ASF_SYSTEM_CONTROL sysctl;
            public UInt32 requestType;
            public UInt32 errorCode;
		}
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_FYI_ACTIVEID_I64
		{
			public ASF_SYSTEM_CONTROL sysctl;
			public Int64 controlId;
		}
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_FYI_ACTIVEID_GUID
		{
			public ASF_SYSTEM_CONTROL sysctl;
			public System.Guid controlId;
		}
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_TIME
		{
			public Opcode opcode;
			public UInt32 dwMilliseconds;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_TICK
		{
			public Opcode opcode;
			public Byte deltaHundreths;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_MED_REQ_AUTOCHECKPOINT
		{
			public ASF_MEDIUM_CONTROL medctl;
			public UInt16 idAlgorithm;
			public UInt32 minCheckpointBytes;
			public UInt32 maxCheckpointBytes;	// if zero, no maximum
			public UInt32 checkpointSeconds;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_MED_REQ_SCREENPARAMETERS
		{
			public ASF_MEDIUM_CONTROL medctl;
			public UInt32 overrideHostSettings;	// BOOL - otherwise accept client preference
			public UInt32 preferUserMode;		// BOOL - prefer user mode injections over driver
			public UInt32 imageType;
			public UInt32 imageQuality;			// 0-100
			public UInt32 captureFreq;			// milliseconds
			public UInt32 fgFreq;				// milliseconds
			public UInt32 bgFreq;				// milliseconds
			public UInt32 bandwidthLimit;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_MED_FYI_ACTUALSCREENPARAMETERS
		{
			public ASF_MEDIUM_CONTROL medctl;
			public UInt32 preferUserMode;		// BOOL - prefer user mode injections over driver
			public UInt32 imageType;
			public UInt32 imageQuality;			// 0-100
			public UInt32 captureFreq;			// milliseconds
			public UInt32 fgFreq;				// milliseconds
			public UInt32 bgFreq;				// milliseconds
			public UInt32 bandwidthLimit;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_MED_FYI_METADATA
		{
			public ASF_MEDIUM_CONTROL medctl;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=240)]
			public byte[] message;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_MED_FYI_SCREENRESOLUTION
		{
			public ASF_MEDIUM_CONTROL medctl;
			public UInt32 displayMode;			// ImageEx.DISPLAY_MODES enumeration
			public UInt32 displayWidth;	
			public UInt32 displayHeight;
		}
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_MED_FYI_SCREENCOMPLETE
		{
			public ASF_MEDIUM_CONTROL medctl;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_MED_FYI_CONTROLID_I64
		{
			public ASF_MEDIUM_CONTROL medctl;
			public Int64 controlId;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_MED_RESTRICT_RIGHTS
		{
			public ASF_MEDIUM_CONTROL medctl;
			public UInt32 rightsMask;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_MED_REQ_COMMAND
		{
			public ASF_MEDIUM_CONTROL medctl;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst=240)]
			public byte[] data;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public struct ASF_REQ_RESUMETIME
		{
			public ASF_SYSTEM_CONTROL sysctl;
			public Int64 i64PauseID;
		};

		public struct ViewerEnteredJoint_I64
		{
			public Int64 appId;
			public Int32 typeFlags; // contains enum ViewerType_Flags
			public Guid wksId;
			public Guid processId;
			public string displayName;
			public string authenticatedName;
			public string protocol;
			public string address;
		}

		public struct ViewerEnteredJoint_Guid
		{
			public Guid appId;
			public Guid wksId;
			public Guid processId;
			public Int32 typeFlags; // contains enum ViewerType_Flags
			public string displayName;
			public string authenticatedName;
			public string protocol;
			public string address;
		}
	}
}
