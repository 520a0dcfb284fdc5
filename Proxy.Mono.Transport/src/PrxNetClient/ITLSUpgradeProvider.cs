/*
 * Upgrades an existing stream to TLS as the client and returns the upgraded stream asynchronously.
 * Providers come from the factory and are IDisposable.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
	public interface ITlsUpgradeProvider : IDisposable
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		Task<Stream> TlsUpgradeAsClient(Stream baseStream, TLSUpgradeParams tlsParams);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void Close();

		bool TrustedSSLCertificate { [MethodImpl(MethodImplOptions.NoInlining)] get; }
	}

	public interface ITlsUpgradeProviderFactory
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		ITlsUpgradeProvider Create();
	}
}
