/*
 * Follows one new ClientApplication from its creation until it is either accepted or fails, and
 * reports exactly one of those outcomes. A subclass calls CreateApplication, which builds the
 * application and subscribes to its events, and then starts the application itself.
 * AcceptApplication raises NewApplication with the connection Id. ConnectFailed,
 * GeneralFailureError and Disconnected all end in application_ConnectFailed, which closes the
 * application and raises Error. The finished flag lets only the first outcome through: that
 * outcome detaches every handler, and any later event is ignored.
 */
using System;
using System.Runtime.CompilerServices;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient
{
	internal class ProcessConnectionBase
	{
		public delegate void NewApplicationHandler(Guid applicationID, ClientApplication appInterface);
		public delegate void ErrorHandler(Guid applicationID, Exception ex);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ProcessConnectionBase(Guid id, ICryptoV6 crypto, String networkName)
		{
			Id = id;
			Cryptography = crypto;
			NetworkName = networkName;
		}

		public event NewApplicationHandler NewApplication
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			add
			{
				newApplication += value;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			remove
			{
				newApplication -= value;
			}
		}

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

		private NewApplicationHandler newApplication;

		private ErrorHandler error;

		private Guid id;

		private ICryptoV6 cryptography;

		private String networkName;

		private ClientApplication application;

		private InstanceLogger instanceLogger;

		/// <summary>
		/// This runs once per application, before it is started, so no outcome event is missed.
		/// UnsubscribeFromAppEvents detaches exactly these five handlers.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SubscribeForAppEvents()
		{
			application.GeneralFailureError += application_GeneralFailureError;
			application.Disconnected += application_Disconnected;
			application.ConnectionProgress += application_ConnectionProgress;
			application.AcceptApplication += application_AcceptApplication;
			application.ConnectFailed += application_ConnectFailed;
		}

		/// <summary>
		/// Hands the application on (to its registered application, or to the error); false when
		/// that was done already.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool UnsubscribeFromAppEvents()
		{
			// The check-and-set runs under a lock on the application, so two outcome events racing
			// on different threads can't both pass. The first caller gets true and every later one
			// gets false.
			lock (application) {
				if (finished)
					return false;
				finished = true;
			}
			// Detaching happens after the lock is released. A handler that is already running can
			// still reach this method, but it then returns false at the finished check.
			application.GeneralFailureError -= application_GeneralFailureError;
			application.Disconnected -= application_Disconnected;
			application.ConnectionProgress -= application_ConnectionProgress;
			application.AcceptApplication -= application_AcceptApplication;
			application.ConnectFailed -= application_ConnectFailed;
			return true;
		}

		/// <summary>
		/// Set once, by the first outcome, and never cleared, so each instance reports one outcome.
		/// </summary>
		private bool finished;

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void application_GeneralFailureError(Object s, ErrorEventArgs e)
		{
			application_ConnectFailed(s, e);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void application_Disconnected(Object s, DisconnectedEventArgs e)
		{
			// A disconnect before acceptance counts as a failure. It is wrapped in a recoverable
			// PrxNetClientException that carries the disconnect HResult.
			application_ConnectFailed(s, new ErrorEventArgs(new PrxNetClientException("Disconnected before the application was accepted", e.HResult, true)));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void application_ConnectionProgress(Object s, ConnectionProgressEventArgs e)
		{
			Log.WriteDebug("connection {0}: {1}", Id, e.State);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void application_AcceptApplication(Object s, EventArgs e)
		{
			// The application is handed on only after all handlers are detached, so its later
			// events no longer reach this object.
			if (UnsubscribeFromAppEvents())
				newApplication?.Invoke(Id, application);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void application_ConnectFailed(Object s, ErrorEventArgs e)
		{
			if (!UnsubscribeFromAppEvents())
				return;
			// The application is closed before Error is raised, so Error subscribers hear about a
			// connection that is already shut.
			application.Close(true);
			error?.Invoke(Id, e.Exception);
		}

		public Guid Id { [MethodImpl(MethodImplOptions.NoInlining)] private set; [MethodImpl(MethodImplOptions.NoInlining)] get; }

		protected ICryptoV6 Cryptography { [MethodImpl(MethodImplOptions.NoInlining)] private set; [MethodImpl(MethodImplOptions.NoInlining)] get; }

		protected String NetworkName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				networkName = value;
			}
		}

		/// <summary>
		/// Null until CreateApplication runs, so subclasses call that before using ClientApp.
		/// </summary>
		protected ClientApplication ClientApp { [MethodImpl(MethodImplOptions.NoInlining)] get => application; }

		/// <summary>
		/// Makes the connection's application (with the cryptography when it encrypts) and follows
		/// it until it is accepted or fails. The ASF framing has no compression and no server list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void CreateApplication(bool useEncryption, bool useCompression, bool sendLstServerSupported)
		{
			// Without encryption, null is passed instead of Cryptography.
			application = new ClientApplication(useEncryption ? Cryptography : null, networkName);
			SubscribeForAppEvents();
		}

		private InstanceLogger Log { [MethodImpl(MethodImplOptions.NoInlining)] get => instanceLogger ?? (instanceLogger = new InstanceLogger(Proxy.Debug.Log, this)); }
	}
}
