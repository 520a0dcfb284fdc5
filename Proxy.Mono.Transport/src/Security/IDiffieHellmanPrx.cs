using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.Security
{
    /// <summary>
    /// Diffie-Hellman proxy interface for key exchange.
    /// </summary>
    public interface IDiffieHellmanPrx
    {
        /// <summary>
        /// Initializes the Diffie-Hellman exchange with prime and generator.
        /// </summary>
        /// <param name="p">Prime modulus.</param>
        /// <param name="g">Generator.</param>
        /// <param name="l">Length.</param>
        /// <returns>True if initialization succeeded.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool Init(byte[] p, byte[] g, int l);

        /// <summary>
        /// Creates a key exchange message.
        /// </summary>
        /// <returns>Key exchange bytes.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        byte[] CreateKeyExchange();

        /// <summary>
        /// Processes a key exchange message from the peer.
        /// </summary>
        /// <param name="keyExchange">Key exchange bytes.</param>
        /// <returns>Resulting key bytes.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        byte[] DecryptKeyExchange(byte[] keyExchange);
    }
}
