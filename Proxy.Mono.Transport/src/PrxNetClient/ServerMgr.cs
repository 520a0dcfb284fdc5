/*
 * Runs the process-wide service that brings connections to registered applications. StartListener
 * accepts inbound transports in a background loop, and StartReverseConnection dials out. Each
 * connection becomes a ProcessInboundConnection or ProcessReverseConnection, held in
 * processingConnections until it is accepted or fails. An accepted connection is routed by its
 * application name to the ServerApplication registered with AddApplication, and that notification
 * comes back as NewApplication; failures go to Error or ReverseConnectionError. thisLock guards
 * the three dictionaries and the name template, and events are raised with the lock released.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Threading.Tasks;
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

		/// <summary>A connection reached one of the registered applications.</summary>
		public event NewApplicationHandler NewApplication;
		private ErrorHandler error;
		private ReverseConnectionErrorHandler reverseConnectionError;

		/// <summary>
		/// Guards listeners, applications, processingConnections and the network name template.
		/// Events and listener stops run after the lock is released.
		/// </summary>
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

		/// <summary>
		/// Marked volatile so the unlocked null check in Instance sees a fully built instance.
		/// syncMgrInstance comes from the static constructor.
		/// </summary>
		private static volatile ServerMgr mgrInstance;
		private static Object syncMgrInstance;

		/// <summary>
		/// Optional. When it is unset, reverse connections with an authentication proxy fall back
		/// to ClientApplication.CryptoV6Factory.
		/// </summary>
		private ICryptoV6Factory cryptoV6Factory;

		/// <summary>
		/// The shared template. Each connection takes its name from it when created, so changing
		/// the template affects only later connections.
		/// </summary>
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
			cryptoV6Factory = cryptoFactory;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetNetworkNameTemplate(String networkNameTemplate)
		{
			// Done under thisLock because reverse connections copy the name under the same lock.
			lock (thisLock)
				networkName.SetTemplate(networkNameTemplate);
		}

		/// <summary>The name (user id) this host gives its connections; %PIN% stands for a reverse connection's host PIN.</summary>
		public NetworkName NetworkName { [MethodImpl(MethodImplOptions.NoInlining)] get => networkName; }

		/// <summary>
		/// Starts a listener (port 0: any free one) whose connections reach the registered
		/// application their peer names; returns the port it listens on.
		/// </summary>
		public int StartListener(TransportProtocols protocol, int port)
		{
			ITransportListener listener = TransportManager.Instance.CreateTransportListener(protocol);
			// The listener is started before it is registered, so a failing Start throws to the
			// caller and leaves no entry behind.
			int actualPort = listener.Start(port);
			lock (thisLock)
				listeners[protocol] = new ListenerInstance(protocol, listener);
			// The accept loop runs on the thread pool and is not awaited; it ends only when
			// AcceptAsync throws.
			Task.Run(async () => {
				try {
					for (;;) {
						NewTransportConnection connection = await listener.AcceptAsync();
						AcceptNewConnectionAsync(listener, connection.Transport, connection.Peer);
					}
				}
				catch (Exception ex) {
					// Error is raised only if this listener is still the registered one. If the
					// loop ends after StopListener or ResetInstance removed it, nothing is
					// reported.
					if (FindListenerByProtocol(protocol, out ListenerInstance current) && current.Listener == listener)
						error?.Invoke(ex);
				}
			});
			return actualPort;
		}

		public bool FindListenerByProtocol(TransportProtocols protocol, out ListenerInstance listener)
		{
			lock (thisLock)
				return listeners.TryGetValue(protocol, out listener);
		}

		/// <summary>The port the protocol's listener listens on; 0 when none runs.</summary>
		public int GetListenerPort(TransportProtocols protocol)
		{
			return FindListenerByProtocol(protocol, out ListenerInstance listener) ? listener.Listener.Port : 0;
		}

		/// <summary>
		/// Dials the gateway (Station, Port, Protocol) for the application; the connection reaches
		/// the registered application (NewApplication), or ReverseConnectionError tells why not.
		/// With an AuthProxy the connection is negotiated and encrypted.
		/// </summary>
		public void StartReverseConnection(String Protocol, Int32 Port, String Application, String Station, String Reference, String Item,
			MediumType ReadableStream, MediumType WritableStream, Int32 ReadableStreamProtocolVersion, IAuthenticationProxy AuthProxy,
			ProxyCertError CertError, bool autoStart, bool autoStop, Guid? WorkstationID = null, String HostPIN = "")
		{
			// A fresh Guid identifies the connection in processingConnections and in its events.
			StartReverseConnectionAsync(Guid.NewGuid(), Protocol, Port, Application, Station, Reference, Item, ReadableStream, WritableStream,
				ReadableStreamProtocolVersion, AuthProxy, CertError, autoStart, autoStop, WorkstationID, HostPIN);
		}

		/// <summary>
		/// Останавливает определенный слушатель (по протоколу).
		/// </summary>
		/// <param name="protocol">Протокол слушателя.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StopListener(TransportProtocols protocol) {
			ListenerInstance listener;
			lock (thisLock) {
				// The entry is removed under the lock but the listener is stopped after it, so
				// Stop never runs while thisLock is held. A protocol without a listener is
				// ignored.
				if (!listeners.Remove(protocol, out listener))
					return;
			}
			listener.Listener.Stop();
		}

		/// <summary>
		/// Регистрирует доступное приложение.
		/// </summary>
		/// <param name="application">Имя приложения (Application).</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddApplication(String application) {
			lock (thisLock) {
				// A name registered twice keeps its first ServerApplication.
				if (applications.ContainsKey(application))
					return;
				ServerApplication app = new ServerApplication(application);
				// Each ServerApplication's notification is forwarded to this manager's
				// NewApplication event.
				app.NewApplication += NotifyNewApplication;
				applications[application] = app;
			}
		}

		/// <summary>
		/// Удаляет регистрацию ранее определенного приложения.
		/// </summary>
		/// <param name="application">Имя приложения (Application).</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RemoveApplication(String application) {
			// Connections for this name that are accepted afterwards find no entry and are closed.
			lock (thisLock)
				applications.Remove(application);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StartReverseConnectionAsync(Guid newGuid, String Protocol, Int32 Port,
			String Application, String Station, String Reference, String Item, MediumType ReadableStream,
			MediumType WritableStream, Int32 ReadableStreamProtocolVersion, IAuthenticationProxy AuthProxy,
			ProxyCertError CertError, bool autoStart, bool autoStop, Guid? WorkstationID = null, String HostPIN = "")
		{
			ProcessReverseConnection connection;
			lock (thisLock) {
				// Works on a copy, so the PIN substitution stays with this connection and never
				// enters the shared template. An empty HostPIN leaves %PIN% as written.
				NetworkName name = new NetworkName(networkName);
				if (!String.IsNullOrEmpty(HostPIN))
					name.SetMacroSubstitution("PIN", HostPIN);
				// Cryptography is created only with an AuthProxy, from the set factory or else
				// from ClientApplication.CryptoV6Factory. If both are null, the connection gets
				// none.
				connection = new ProcessReverseConnection(newGuid, AuthProxy == null ? null : (cryptoV6Factory ?? ClientApplication.CryptoV6Factory)?.Create(), name.ToString());
				processingConnections[newGuid] = connection;
			}
			connection.NewApplication += acceptObject_NewApplication;
			// A failure removes the connection and reports it under the Station it dialled.
			connection.Error += (id, ex) => {
				lock (thisLock)
					processingConnections.Remove(id);
				NotifyReverseConnectionError(Station, ex);
			};
			// Runs on the caller's thread. An exception from starting is reported the same way as
			// a later failure and does not reach the caller.
			try {
				connection.StartReverseConnection(Station, Port, Protocol, Application, Reference, Item, ReadableStream, WritableStream,
					ReadableStreamProtocolVersion, AuthProxy, CertError, autoStart, autoStop, WorkstationID);
			}
			catch (Exception ex) {
				lock (thisLock)
					processingConnections.Remove(newGuid);
				NotifyReverseConnectionError(Station, ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AcceptNewConnection(ITransportListener listener, ITransport transport, PeerConnection peer)
		{
			ProcessInboundConnection connection;
			lock (thisLock) {
				// Inbound connections carry no cryptography and take the shared name as it stands,
				// with no PIN substitution.
				connection = new ProcessInboundConnection(Guid.NewGuid(), null, networkName.ToString());
				processingConnections[connection.Id] = connection;
			}
			connection.NewApplication += acceptObject_NewApplication;
			connection.Error += acceptObject_Error;
			try {
				connection.Accept(listener, transport, peer);
			}
			catch (Exception ex) {
				// A synchronous failure of Accept goes through the same path as a reported
				// failure.
				acceptObject_Error(connection.Id, ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AcceptNewConnectionAsync(ITransportListener listener, ITransport transport, PeerConnection peer)
		{
			// Runs on the thread pool so the accept loop isn't held up while each connection is
			// set up.
			Task.Run(() => AcceptNewConnection(listener, transport, peer));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void acceptObject_Error(Guid connectionID, Exception ex)
		{
			// Removed first, so the failed connection is gone from the table before Error handlers
			// run.
			lock (thisLock)
				processingConnections.Remove(connectionID);
			Log.WriteError("inbound connection {0} failed: {1}", connectionID, ex.Message);
			error?.Invoke(ex);
		}

		/// <summary>
		/// A connection was accepted: it goes to the registered application it names, else it is
		/// closed.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void acceptObject_NewApplication(Guid connectionID, ClientApplication appInterface)
		{
			ServerApplication application;
			lock (thisLock) {
				processingConnections.Remove(connectionID);
				// The lookup uses the application name the connection carries, with the
				// dictionary's default case-sensitive string comparison.
				applications.TryGetValue(appInterface.CurrentConnection.Application, out application);
			}
			if (application == null) {
				Log.WriteError("connection {0}: no application {1}", connectionID, appInterface.CurrentConnection.Application);
				// No application is registered under that name, so the connection is closed and no
				// event is raised.
				appInterface.Close();
				return;
			}
			// Called outside the lock, so subscribers run without holding thisLock.
			application.NotifyNewApplication(appInterface.CurrentConnection.Station, appInterface);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void NotifyReverseConnectionError(String host, Exception ex)
		{
			Log.WriteError("reverse connection to {0} failed: {1}", host, ex.Message);
			reverseConnectionError?.Invoke(host, ex);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void NotifyNewApplication(String station, ClientApplication appInterface)
		{
			NewApplication?.Invoke(station, appInterface);
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private ServerMgr()
		{
			thisLock = new Object();
			listeners = new Dictionary<TransportProtocols, ListenerInstance>();
			applications = new Dictionary<String, ServerApplication>();
			processingConnections = new Dictionary<Guid, ProcessConnectionBase>();
			networkName = new NetworkName();
		}

		/// <summary>
		/// Точка входа.
		/// </summary>
		public static ServerMgr Instance
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Double-checked creation: the second check, under syncMgrInstance, stops two
				// threads from each building an instance.
				if (mgrInstance == null)
					lock (syncMgrInstance)
						if (mgrInstance == null)
							mgrInstance = new ServerMgr();
				return mgrInstance;
			}
		}

		/// <summary>
		/// Пересоздает синглетон.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ResetInstance()
		{
			ServerMgr old;
			lock (syncMgrInstance) {
				// Cleared first, so Instance builds a new manager while the old one's listeners
				// are still being stopped.
				old = mgrInstance;
				mgrInstance = null;
			}
			if (old == null)
				return;
			List<TransportProtocols> protocols;
			// The keys are copied under the old instance's lock because StopListener removes
			// entries while this loop runs.
			lock (old.thisLock)
				protocols = new List<TransportProtocols>(old.listeners.Keys);
			foreach (TransportProtocols protocol in protocols)
				old.StopListener(protocol);
		}

		private InstanceLogger Log { [MethodImpl(MethodImplOptions.NoInlining)] get => instanceLogger ?? (instanceLogger = new InstanceLogger(Proxy.Debug.Log, this)); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		static ServerMgr()
		{
			// Runs before any static member is used, so the lock object exists before Instance or
			// ResetInstance first locks it.
			syncMgrInstance = new Object();
		}
	}
}
