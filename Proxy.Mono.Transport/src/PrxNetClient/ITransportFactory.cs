/*
 * Creates an ITransport for the given protocol, which is then opened with OpenAsync.
 */
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.PrxNetClient
{
	public interface ITransportFactory
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		ITransport Create(TransportProtocols transportProtocol);
	}
}
