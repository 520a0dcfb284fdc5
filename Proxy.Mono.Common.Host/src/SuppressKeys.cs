/*
 * Three key-suppression modes; zero, the default, is suppressAlways.
 */
namespace Proxy.Mono.Common.Host
{	
	public enum SuppressKeys
	{
		suppressAlways = 0,
		suppressPermit = 1,
		suppressNever = 2
	}
}
