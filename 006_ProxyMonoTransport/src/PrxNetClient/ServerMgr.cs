using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Provides the service that accepts connections and dispatches them to registered applications.
	/// </summary>
	public sealed class ServerMgr
	{
		public delegate void NewApplicationHandler(String station, ClientApplication appInterface);

		public delegate void ErrorHandler(Exception ex);

		public delegate void ReverseConnectionErrorHandler(String host, Exception ex);

		private NewApplicationHandler NewApplication;
		private ErrorHandler error;
		private ReverseConnectionErrorHandler reverseConnectionError;

		private Object thisLock;

		/// <remarks>
		/// Access must be synchronized with thisLock.
		/// </remarks>
		private Dictionary<TransportProtocols, ListenerInstance> listeners;

		/// <remarks>
		/// Access must be synchronized with thisLock.
		/// </remarks>
		private Dictionary<String, ServerApplication> applications;

		/// <remarks>
		/// Access must be synchronized with thisLock.
		/// </remarks>
		private Dictionary<Guid, ProcessConnectionBase> processingConnections;

		private static volatile ServerMgr mgrInstance;
		private static Object syncMgrInstance;

		private ICryptoV6Factory cryptoV6Factory;

		private NetworkName networkName;

		private InstanceLogger instanceLogger;

		public event ErrorHandler Error
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			add
			{
				error += value;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			remove
			{
				error -= value;
			}
		}

		public event ReverseConnectionErrorHandler ReverseConnectionError
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			add
			{
				reverseConnectionError += value;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			remove
			{
				reverseConnectionError -= value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetCryptographyV6(ICryptoV6Factory cryptoFactory)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetNetworkNameTemplate(String networkNameTemplate)
		{
		}

		public NetworkName NetworkName { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		/// <summary>
		/// Останавливает определенный слушатель (по протоколу).
		/// </summary>
		/// <param name="protocol">Протокол слушателя.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StopListener(TransportProtocols protocol) {
		}

		/// <summary>
		/// Регистрирует доступное приложение.
		/// </summary>
		/// <param name="application">Имя приложения (Application).</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddApplication(String application) {
		}

		/// <summary>
		/// Удаляет регистрацию ранее определенного приложения.
		/// </summary>
		/// <param name="application">Имя приложения (Application).</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RemoveApplication(String application) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StartReverseConnectionAsync(Guid newGuid, String Protocol, Int32 Port,
			String Application, String Station, String Reference, String Item, MediumType ReadableStream,
			MediumType WritableStream, Int32 ReadableStreamProtocolVersion, IAuthenticationProxy AuthProxy,
			ProxyCertError CertError, bool autoStart, bool autoStop, Guid? WorkstationID = null, String HostPIN = "")
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AcceptNewConnection(ITransportListener listener, ITransport transport, PeerConnection peer)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AcceptNewConnectionAsync(ITransportListener listener, ITransport transport, PeerConnection peer)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void acceptObject_Error(Guid connectionID, Exception ex)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void acceptObject_NewApplication(Guid connectionID, ClientApplication appInterface)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void NotifyReverseConnectionError(String host, Exception ex)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void NotifyNewApplication(String station, ClientApplication appInterface)
		{
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private ServerMgr()
		{
		}

		/// <summary>
		/// Точка входа.
		/// </summary>
		public static ServerMgr Instance { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		/// <summary>
		/// Пересоздает синглетон.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ResetInstance()
		{
		}

		private InstanceLogger Log { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		static ServerMgr()
		{
		}
	}
}
