using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.Security
{
    /// <summary>
    /// Crypto v6 factory interface.
    /// </summary>
    public interface ICryptoV6Factory
    {
        /// <summary>
        /// Creates a new Crypto v6 instance.
        /// </summary>
        /// <returns>Crypto v6 instance.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        ICryptoV6 Create();
    }
}
