/*
 * Five icon states numbered from zero, so iconNone is the default value.
 */
namespace Proxy.Mono.Common.Host
{
	public enum IconState
	{
		iconNone,
		iconNotRunning,
		iconDisabled,
		iconNormal,
		iconConnected
	}
}
