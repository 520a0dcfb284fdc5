/*
 * Two admin password rules; zero, the default, is requireSameAsConnect.
 */
namespace Proxy.Mono.Common.Host
{	
	public enum RequireAdminPassword
	{
		requireSameAsConnect = 0,
		requireDifferent = 1
	}
}
