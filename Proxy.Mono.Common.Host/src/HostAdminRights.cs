/*
 * Bit flags for host administrator rights, combined with bitwise OR. The later members are preset
 * combinations of the single bits, so a right is tested by masking a value with its bit.
 */
using System;

namespace Proxy.Mono.Common.Host
{
    [Flags]
    public enum HostAdminRights : uint
    {

        HostadminConnectLocally = 0x00000001,
        HostadminReadHostStatus = 0x00000002,
        HostadminTerminateConnection = 0x00000004,
        HostadminConnectRemotely = 0x00000008,
        HostadminPauseResumeScreenCap = 0x00000010,
        HostadminRemoteManagement = 0x00000020,
        HostadminSetControlConnection = 0x00000100,
        HostadminFileTransferAsSystem = 0x00000200,
        HostadminRemoteManagementAsSystem = 0x400,
        HostadminTerminalAsSystem = 0x00000800,

        /// <summary>
        /// 0x0F combines the first four rights: connect locally, read status, terminate and connect
        /// remotely.
        /// </summary>
        V60_HostadminAllRights = 0x0000000F,

        V602_HostadminAllRights = 0x0000001F,

        HostadminAllRights = 0x0000003F,

        /// <summary>
        /// Shares 0x800 with HostadminTerminalAsSystem, so a value holding either one passes a
        /// check for the other.
        /// </summary>
        HostadminServicesAsSystem = 0x00000800,

        /// <summary>
        /// 0x93F is HostadminAllRights plus SetControlConnection (0x100) and 0x800.
        /// </summary>
        HostadminGWSAllRights = 0x0000093F,

		/// <summary>
		/// internal use only
		/// </summary>
		HostadminFullControlGeneral = 917567,

		/// <summary>
		/// internal use only
		/// </summary>
		HostadminFullUserGeneral = 0x0000003F, // = 63

		/// <summary>
		/// internal use only
		/// </summary>
		HostadminFullLocalUserGeneral = 0x00000017, // = 23

		/// <summary>
		/// internal use only
		/// </summary>
		HostadminAccessTrayGeneral = 0x00000003, // = 3

		/// <summary>
		/// internal use only
		/// </summary>
		HostadminPauseResumeGeneral = 0x00000013, // = 19
    }
}
