/*
 * Reports which security mode is in effect and whether this is the first connection to a known
 * gateway, and supplies the simple password and shared secret.
 */
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.PrxNetClient
{
	public interface IAuthenticationProxy
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		bool IsFirstConnectionToKnownGateway();
		[MethodImpl(MethodImplOptions.NoInlining)]
		bool IsTLSCertificateSecurityMode();

		[MethodImpl(MethodImplOptions.NoInlining)]
		bool IsSimpleSecurityMode();

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SetTLSCertificateSecurityMode();

		[MethodImpl(MethodImplOptions.NoInlining)]
		string GetSimplePassword();

		[MethodImpl(MethodImplOptions.NoInlining)]
		string GetSharedSecret();
	}
}
