using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.Security
{
    /// <summary>
    /// Factory interface for creating IDiffieHellman proxy instances.
    /// </summary>
    public interface IDiffieHellmanPrxFactory
    {
        /// <summary>
        /// Creates a new IDiffieHellmanPrx instance.
        /// </summary>
        /// <returns>IDiffieHellmanPrx instance.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        IDiffieHellmanPrx Create();
    }
}
