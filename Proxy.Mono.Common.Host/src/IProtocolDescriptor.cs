/*
 * Protocol endpoint description: name, addresses, enabled flag, settable Port beside read-only
 * ActualPort, and status.
 */
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Common.Host
{
	public interface IProtocolDescriptor
	{
		string Name { get; }
		string PrimaryAddress { get; }
		string FullAddress { get; }
		bool IsEnabled { get; set; }
		int Port { get; set; }
		int ActualPort { get; }
		int Status { get; }
	}
}
