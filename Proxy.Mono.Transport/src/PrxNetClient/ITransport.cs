/*
 * Abstracts one client connection over a chosen transport protocol. OpenAsync connects to host and
 * port, can report progress, accepts a CancellationToken and yields the connection's attributes.
 * GetStream then gives the byte stream, and Close ends the connection, with abort asking for an
 * abrupt end.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient
{
	public interface ITransport
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		Task<TransportConnectionAttributes> OpenAsync(TransportProtocols transportProtocol, string host, int port,
			ProxyCertError certError, IProgress<NetSessionMgrDef.ProgressState> progress = null, CancellationToken cancellationToken = default(CancellationToken));

		[MethodImpl(MethodImplOptions.NoInlining)]
		void Close(bool abort = false);

		[MethodImpl(MethodImplOptions.NoInlining)]
		Stream GetStream();

		TransportProtocols TransportProtocol { [MethodImpl(MethodImplOptions.NoInlining)] get; }
		bool AllowUntrustedCertificate { [MethodImpl(MethodImplOptions.NoInlining)] set; }
		/// <summary>
		/// NeedFlush can only be read and FlushAfterEveryWrite can only be set, so callers
		/// configure flushing but can only query whether a flush is needed.
		/// </summary>
		bool NeedFlush { [MethodImpl(MethodImplOptions.NoInlining)] get; }
		bool FlushAfterEveryWrite { [MethodImpl(MethodImplOptions.NoInlining)] set; }
		bool TrustedSSLCertificate { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
		string SecurityLevelString { [MethodImpl(MethodImplOptions.NoInlining)] get; }
	}
}
