/*
 * Abstracts an operating-system authentication provider behind the same handshake-then-sign
 * lifecycle as NTLMv2, with a factory that creates provider instances.
 */
namespace Proxy.Mono.Transport.Security
{
    public interface ISSPIProvider
    {
		void Initialize(string targetName, string domain, string username, string password);

        byte[] GenerateOutboundContext(byte[] inboundContext);
        
        byte[] Sign(byte[] message);

        bool CheckSign(byte[] message, byte[] signature);

        void Reset();
    }

    public interface ISSPIProviderFactory
    {
        ISSPIProvider Create();
    }
}
