/*
 * Numbers host capability values from supportFirst through supportLast inclusive. A separate band
 * of old-feature values sits between supportFirstOldThing and supportLastOldThing, with the newer
 * values continuing after it.
 */
namespace Proxy.Mono.Common.Host
{	
	public enum SupportedSettings
	{
		/// <summary>
		/// An alias of supportPermitKeySuppression, since both are 1, so converting 1 back to a
		/// name may give either.
		/// </summary>
		supportFirst = 1,
		supportPermitKeySuppression = 1,
		supportKeySuppressionOnStartup = 2,
		
		supportPermitScreenBlankingOnConnect = 3,
		supportPermitScreenBlankingOnStartup = 4,
		
		supportRebootOnDisconnect = 5,
		
		supportLogoutOnDisconnect = 6,
		
		supportGatewayCapabilities = 7,
		
		supportConfigByGateway = 8,
		
		supportUseWindowsSecurity = 9,
		
		supportSecurityProxy = 10,
		
		supportAllowRemoteAdmin = 11,
		
		supportNormalizePerformance = 12,
		
		supportUseEncryption = 13,
		
		supportLockWorkstationOnDisconnect = 14,
		
		supportManageVisualEffects = 15,
		
		supportProtocolTCP = 16,
		
		supportAltPorts = 17,
		
		supportAddressRestrictionsTCP = 18,
		supportAddressRestrictionsIP = 19,
		
		supportPreferredCiphers = 20,
		
		supportControlConnections = 21,
		
		supportUserModeProfiles = 22,
		
		supportHostNotifications = 23,
		
		supportLockWorkstationOnDefault = 24,
		
		supportKernelMode = 25,
		
		supportUserModeScreenCapture = 26,
		
		supportTSSettings = 27,
		
		supportHextileEncoding = 28,
		
		supportDropAllowAccessInControlPanel = 29,
		
		supportTerminalServices	= 30,
		
		supportTSUsers = 31,
		
		supportDisableAeroGlass = 32,
		
		supportExtensionTags = 33,
		
		supportRunningAsRootInstance = 34,
		
		supportHostActiveUsers = 35,

		supportCitrixDesktopOnly = 36,

		supportKernelModeAdvSettings = 37,
		
		supportDropProtocolIPX = 38,
		
		supportRemoteSecurity_v9 = 39,
		
		supportWebsocketProtocols = 40,
		
		supportHostServicesEnabled = 41,

		supportSensitiveToLockScreen = 42,

		supportStatusReportingProtocol = 43,
		
		supportShowBugPanel = 44,

		/// <summary>
		/// Starts the old band at 45, sharing that value with supportNoSimplePassword; named
		/// members then run only to 54, leaving 55 to 57 unnamed.
		/// </summary>
		supportFirstOldThing = 45,

		supportNoSimplePassword = 45,
		supportNoBeep = 46,
		supportNoAppearance = 47,
		supportNoAccess = 48,
		supportNoAccessTimes = 49,
		supportNoPermissionToConnect = 50,
		supportNoConfigureEncryption = 51,
		supportNoConnectionRestrictions = 52,
		supportNoLicense = 53,
		supportNoPeerToPeer = 54,

		/// <summary>
		/// No other member has 58, so the band from 45 to 58 holds four unnamed values.
		/// </summary>
		supportLastOldThing = 58,
		
		supportRemoteSysInfoReport = 59,
		supportInstallHostUpgrade = 60,
		
		supportHostConsoleWatermark = 61,
		
		supportProxyWin32Product = 62,
		supportProxyWin32Service = 63,
		
		supportHostPIN = 64,
		supportShowHostPinPanel = 65,
		
		supportSecurityModelTLSCertificate = 66,
		supportScreenH264Encoding = 67,
		
		/// <summary>
		/// An inclusive bound equal to supportScreenH264Encoding, unlike lockLast, which is one
		/// past its final member; loops need a less-than-or-equal test against supportLast to reach
		/// 67.
		/// </summary>
		supportLast = 67
	}
}
