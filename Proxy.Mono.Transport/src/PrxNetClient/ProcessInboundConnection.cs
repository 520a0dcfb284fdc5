/*
 * Runs the server side of a connection that a listener accepted. It keeps the listener, transport
 * and peer, creates an application without cryptography and hands it the transport; the base class
 * then reports acceptance or failure.
 */
using System;
using System.Runtime.CompilerServices;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Класс обработки входящих подключений.
	/// </summary>
	internal sealed class ProcessInboundConnection : ProcessConnectionBase
	{
		private ITransportListener listener;
		private ITransport transport;
		private PeerConnection peer;
		private InstanceLogger instanceLogger;

		/// <summary>
		/// Конструктор.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ProcessInboundConnection(Guid id, ICryptoV6 crypto, String network)
			: base(id, crypto, network)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Accept(ITransportListener listener, ITransport transport, PeerConnection peer)
		{
			this.listener = listener;
			this.transport = transport;
			this.peer = peer;
			// All flags are false, so inbound connections get no cryptography. Subscribing happens
			// here, before Accept, so no outcome is missed.
			CreateApplication(false, false, false);
			ClientApp.Accept(transport, listener.Port, peer);
		}

		private InstanceLogger Log { [MethodImpl(MethodImplOptions.NoInlining)] get => instanceLogger ?? (instanceLogger = new InstanceLogger(Proxy.Debug.Log, this)); }
	}
}
