/*
 * Creates CryptoV6 sessions. Without a Diffie-Hellman factory a session uses the managed
 * Diffie-Hellman; without an SSPI factory it uses the managed NTLMv2.
 */
namespace Proxy.Mono.Transport.Security
{
    public class CryptoV6Factory : ICryptoV6Factory
    {
        private readonly IDiffieHellmanPrxFactory diffieHellmanPrxFactory_;
        private readonly ISSPIProviderFactory sspiFactory_;

        public CryptoV6Factory(IDiffieHellmanPrxFactory diffieHellmanPrxFactory, ISSPIProviderFactory sspiFactory)
        {
            diffieHellmanPrxFactory_ = diffieHellmanPrxFactory;
            sspiFactory_ = sspiFactory;
        }

        public ICryptoV6 Create()
        {
            return new CryptoV6(diffieHellmanPrxFactory_, sspiFactory_);
        }
    }
}
