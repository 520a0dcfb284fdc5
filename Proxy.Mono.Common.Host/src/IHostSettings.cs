/*
 * Host settings contract: settable station, notification, permission and timing values, a
 * read-only Crc, and a support query by setting ID.
 */
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Common.Host
{
	public interface IHostSettings
	{
		string StationName { get; set; }
		int HostNotifications { get; set; }
		int Permission { get; set; }
		int GrantTime { get; set; }
		int RequestTime { get; set; }
		string CurrentProfileKey { get; set; }
		Record ExtensionTags { get; set; }
		uint Crc { get; }
		bool IsSettingSupported(int id);
	}
}
