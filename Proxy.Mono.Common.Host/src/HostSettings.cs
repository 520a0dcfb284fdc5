using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Common.Host
{
	public enum AccessMode
	{
		GrantAllExcept,
		DenyAllExcept
	}
	
	public enum BlankScreen
	{
		blankAlways,
		blankPermit,
		blankNever
	}
	
	public enum GatewayConfigSettingsID
	{
		DID_CMN_IGC_GATEWAYDISPLAYNAME	= 0,
		DID_CMN_IGC_GATEWAYSTATIONSPECIFIER = 1,
		DID_CMN_IGC_GATEWAYNETWORKADDRESS = 2,
		DID_CMN_IGC_GATEWAYPROTOCOL = 3,
		DID_CMN_IGC_GATEWAYFLAGS = 4,
		DID_CMN_IGC_GATEWAYEVENTS = 5,	
		DID_CMN_IGC_GATEWAYCONTROLMODE	= 6,
		DID_CMN_IGC_GATEWAYORDINAL	=	16, 
		OBSOLETE_DID_CMN_IGC_GATEWAYCERTERROR	=	17,
		DID_CMN_IGC_GATEWAYCERTERROR	=	19,
// these items are not user-settable, and not even exposed in the external
// Host client Lib API
		DID_CMN_IGC_BEGIN_NON_USER_EDITABLE_PROPERTIES = 200,
		DID_CMN_IGC_GATEWAYGUID = 201,
		DID_CMN_IGC_GATEWAYAUTHENTICATEDIDENTITY = 202,
		DID_CMN_IGC_GATEWAYSHAREDSECRET	= 203,
		DID_CMN_IGC_GATEWAYLASTUPDATE	= 204,
		DID_CMN_IGC_GATEWAYLASTCONNECT	= 205,
		DID_CMN_IGC_GATEWAYLASTSTATUS	= 206,
		DID_CMN_IGC_GATEWAYSECURITYMODEL = 207,
		DID_CMN_IGC_GATEWAYISCONNECTIONACTIVE = 208,
		DID_CMN_IGC_GATEWAYISDUPLICATE	= 209,
		DID_CMN_IGC_GATEWAYISCONTROLCONNECTION = 211,
		DID_CMN_IGC_GATEWAYCERTERROREX	=	212,
		DID_CMN_IGC_GATEWAYCONTROLMODEEX = 213,
		DID_CMN_IGC_GATEWAYSECURITYMODELEX = 214,
		DID_CMN_IGC_GATEWAYSTATUSREPORTINGPROTOCOL = 215
	}

	public enum GatewayControlMode
	{
		controlmodeAuto = -1, 		// whatever the server defaults to
		controlmodeNever = 0, 
		controlmodeAlways = 1
	}

	public enum GatewaySecurityModel
	{
		securityModelNew = 0,
		securityModelSimple = 1, 
		securityModelWindows = 2,
		securitymodelWindowsAuthOnly = 3,
		securitymodelTLSCertificate = 4
	}
	
	public enum GatewayStatusReportingProtocol
	{
		statusReportingProtocolOriginal = 0,
		statusReportingProtocolv8_10_1 = 1
	}
	
	public enum HostAccess
	{
		accessPermit = 0, 
		accessLocked = 1, 
		accessTime = 2
	}
	
	public enum HostConsoleWatermarkFlags
	{	
		watermarkNone = 0,
		watermarkMonitors = 2,
		watermarkConnectionInfo = 0x00000004,

		watermarkAll = 6
	}

	public enum HostDeviceFormFactor
	{	
		Phone,
		Tablet,
		Desktop
	}
	public enum HostNotificationFlags
	{	
		notifyNothing = 0,
		notifyOnConnectDisconnect = 1,
		notifyOnFileTransferOperations = 2,
		
		notifyShowActiveUsersAtConnect = 0x00010000
	}
	
	public enum HostPermission
	{
		permitNone = 0, 		
		permitGrant = 1, 		
		permitRequest = 2  	
	}
	
	public enum HostServerMode
	{
		Debug = -1,												// the debugger debugging Host
		Normal = 0, 											// normal (standalone) host
		TerminalServicesSession = 1,    	// TS host - does not support changing settings in UI
		HostOnDemand = 2, 								// hod host - does not support changing settings in UI
		HostOnDemandPinned = 3, 					// pin-in-the-GUID HOD host - does not support changing settings in UI
		LoadTestSimulation = 4, 					// like TS host but doesn't change WorkstationID or personalness
		LoadTestSimulationNonTransient = 5,	// like TS host but doesn't change personalness and WorkstationID is fixed
		TransientVDI = 6,
		MobileHost = 7,										// host on mobile device
		ModularAlone = 8,
		Service = 9,
		ServiceAlone = 10
	}
	
	public enum HostServerPlatform 
	{
		OSX = 0,
		DOTNET = 1,
		IOS = 2,
		Android = 3
	}
	
	public enum HostServiceRights
	{
		hostserviceConnect = 0x00000001,
		hostserviceRemoteView = 0x00000002,
		hostserviceRemoteControl = 0x00000004,
		hostserviceFileTransferRead = 0x00000008,
		hostserviceFileTransferWrite = 0x00000010,
		hostserviceRemotePrinting = 0x00000020,
		hostserviceClipboardTransferRead = 0x00000040,
		hostserviceClipboardTransferWrite = 0x00000080,
		hostserviceChat = 0x00000100,
		hostserviceBypassConnectionPermission = 0x00008000,
		
		v50_hostserviceAllRights = hostserviceConnect
			+ hostserviceRemoteView + hostserviceRemoteControl 
			+ hostserviceFileTransferRead + hostserviceFileTransferWrite
			+ hostserviceRemotePrinting
			+ hostserviceClipboardTransferRead + hostserviceClipboardTransferWrite,
			
		hostserviceAllRights = v50_hostserviceAllRights + hostserviceChat,
		
		hostserviceFullControlGeneral = 0x000E01FF,
		hostserviceFullUserGeneral = 0x000001FF,
		hostserviceRemoteControlGeneral = 0x00000007,
		hostserviceViewOnlyGeneral = 0x00000003,
		hostserviceFileTransferGeneral = 0x00000019
	}
	
	public enum HostServicesEnabled
	{
		servicesEnabledInputControl = 0x00000008,
		servicesEnabledFileTransfer = 0x00000040,
		servicesEnabledRemotePrinting = 0x00000080,
		servicesEnabledClipboardTransfer = 0x00000100,
		servicesEnabledChat = 0x00000800,
		servicesEnabledRemoteManagement = 0x00001000,
		servicesEnabledAll = 0x000019c8
	}
	
	public enum HostState
	{
		stateNotRunning = 0,
		stateRunningDisabled = 1,
		stateRunningNotConnected = 2,
		stateRunningConnected = 3
	}
	
	public enum HostTransience
	{
		hostTransientVDIRecordingID = -4,				
		hostLoadTestSimulationRecordingID = -3,				
		hostHostOnDemandRecordingID = -2,
		hostTerminalServicesRecordingID = -1,

		hostNormal = 0,
		hostTerminalServicesSession = 1,
		hostHostOnDemand = 2,
		hostLoadTestSimulation = 3,
		hostTransientVDI = 4,
		hostHostOnDemandPinned = 5,
		hostMobileHost = 6,			// so not confused with running this as a working server, mobile hosts are really normal hosts
		
		hostTransienceLast = hostMobileHost,

		// kinds of transient host, each with its own recording id (PhSettings Status)
		Background = 7,
		WebDeepLink = 8,
		UI = 9,
		MetadataOnly = 10
	}
}
