/*
 * Numbers the host settings that can be locked, from lockFirst up to but not including lockLast.
 * Values 28, 40 and 41 have no member, so code that maps every number in that range to a setting
 * must allow for gaps.
 */
namespace Proxy.Mono.Common.Host
{ 
	public enum LockedSettings
	{
		/// <summary>
		/// Shares value 1 with lockStationName, so converting 1 back to a name may give either.
		/// </summary>
		lockFirst = 1,
		lockStationName = 1,
		lockPassword = 2,
		lockBeepOnConnect = 3,
		lockBeepEvery = 4,
		lockIdleAppearance = 5,
		lockConnectedAppearance = 6,
		lockAccess = 7,
		lockAccessTimes = 8,
		lockPermission = 9,
		lockGrantTime = 10,
		lockRequestTime = 11,
		lockKeySuppression = 12,
		lockScreenBlanking = 13,
		lockReboot = 14,
		lockNormalizePerformance = 15,
		lockSettingsSecurity = 16,
		lockAllowRemoteAdmin = 17,
		lockConfigByGateway = 18,
		lockConnectByGateway = 19,
		lockAccessControlPanel = 20,
		lockLicenses = 21,
		lockLogoutOnDisconnect = 22,
		lockAdminPassword = 23,
		lockAdminPasswordRequired = 24,
		lockUseWindowsSecurity = 25,
		lockSecurityProxy = 26,
		lockEmergencyPassword = 27,
		// 28 is lockAnyPassword--only used internally to prevent both passwords from being cleared
		lockUseEncryption = 29,
		lockConnectSound = 30,
		lockDisconnectSound = 31,
		lockPeriodicSound = 32,
		lockLockWorkstationOnDisconnect = 33,
		lockProtocols = 34,
		lockGatewayConfigs = 35,
		lockServiceSecurity = 36,
		lockAdminSecurity = 37,
		lockVisualEffects = 38,
		lockManageVisualEffects = 39,
		// 40 is lockSupportedCiphers - host not locking this, it only reflects the reality of the host application
		lockPreferredCiphers = 42,
		
		lockPreferUserMode = 43,		// deprecated, use currentUserMode
		lockUserModeProfiles = 44,
		lockHostNotifications = 45,
		lockLockWorkstationOnDefault = 46,
		lockTSSettings = 47,
		
		lockTSUsers = 48,
		
		lockExtensionTags = 49,
		lockAllowKernelMode = 50,
		lockAttachAtStartup = 51,
		lockCitrixDesktopOnly = 52,
		
		lockKernelWaitTimeout = 53,
		lockKernelRingBufferSize = 54,
		
		lockHostServicesEnabled = 55,
		lockSensitiveToLockScreen = 56,
		lockShowBugPanel = 57,
		
		lockHostConsoleWatermark = 58,
		
		lockHostPIN = 59,
		
		/// <summary>
		/// An exclusive bound, one past lockHostPIN: a loop that runs while the value is below
		/// lockLast covers 1 to 59, including the unnamed 28, 40 and 41.
		/// </summary>
		lockLast = 60
	}
}
