/*
 * Server-side counterpart of ITransport: Start takes a port and returns an int, AcceptAsync yields
 * each new incoming connection, and Stop ends listening. The factory builds a listener for a given
 * protocol.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
	public interface ITransportListener
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		int Start(int port);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void Stop();

		TransportProtocols Protocol { [MethodImpl(MethodImplOptions.NoInlining)] get; }
		[MethodImpl(MethodImplOptions.NoInlining)]
		Task<NewTransportConnection> AcceptAsync();

		int Port { [MethodImpl(MethodImplOptions.NoInlining)] get; }
	}

	public interface ITransportListenerFactory
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		ITransportListener Create(TransportProtocols protocol);
	}
}
