/*
 * Two window appearance values; 1 has no member, and zero is windowHide.
 */
namespace Proxy.Mono.Common.Host
{	
	public enum WindowAppearance
	{
		windowHide = 0,
		windowIcon = 2	
	}
}
