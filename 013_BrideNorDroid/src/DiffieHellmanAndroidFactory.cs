/*
 * Hands out a new, uninitialized DiffieHellmanAndroid on every Create call.
 */
using Proxy.Mono.Transport.Security;

namespace BrideNor.Droid
{
	public class DiffieHellmanAndroidFactory : IDiffieHellmanPrxFactory
	{
		public IDiffieHellmanPrx Create()
		{
			return new DiffieHellmanAndroid();
		}
	}
}
