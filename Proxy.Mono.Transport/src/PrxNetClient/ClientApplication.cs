using System;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// One connection's application session on this (the serving) end: the ASF wire protocol with
	/// a readable medium (IncomingStream) and a writable one (OutgoingStream). ServerMgr makes them:
	/// a reverse connection dials with the application, reference and mediums asked for; an
	/// inbound one takes the application the peer names and the mediums the peer starts and asks
	/// for. A session is accepted (AcceptApplication) once the handshake is complete and the
	/// application is known. Medium events wait until the local sink is attached
	/// (LocalSinkAttached). autoStart: attaching asks the peer for the readable medium and starts
	/// the writable one, and a peer's request for the writable medium starts it. autoStop: a
	/// peer's request to stop the writable medium stops it.
	/// </summary>
	public sealed class ClientApplication
	{
		public delegate void MediumHandlerIncomingStoppedHandler(IAsfMediumHandlerIncoming handler);

		/// <summary>Makes the cryptography of a connection that ServerMgr gave none.</summary>
		public static ICryptoV6Factory CryptoV6Factory { get; set; }

		/// <summary>The interoperability ids every connection announces.</summary>
		public static ushort[] InteroperabilityIds { get; set; }

		public event EventHandler<DisconnectedEventArgs> Disconnected;
		public event EventHandler<ErrorEventArgs> GeneralFailureError;
		public event EventHandler<ErrorEventArgs> ConnectFailed;
		public event EventHandler<ConnectionProgressEventArgs> ConnectionProgress;
		public event EventHandler<EventArgs> AcceptApplication;
		public event EventHandler<EventArgs> MediumStart;
		public event EventHandler<EventArgs> RequestStart;
		public event EventHandler<EventArgs> BeginReading;
		public event MediumHandlerIncomingStoppedHandler MediumHandlerIncomingStopped;

		private readonly object thisLock = new object();
		private readonly ICryptoV6 cryptography;
		private readonly RingBufferStream incoming = new RingBufferStream();
		private IAsfDataWriter writer;
		private Stream outgoing;
		private bool autoStart;
		private bool autoStop;
		private bool handshakeComplete;
		private bool accepted;
		private bool sinkAttached;
		private bool incomingStarted;
		private bool outgoingRequested;
		private InstanceLogger instanceLogger;

		internal ClientApplication(ICryptoV6 crypto, String networkName)
		{
			cryptography = crypto;
			CurrentConnection = new ConnectionInfo { Peer = new PeerConnectionInfo() };
			Wire = new WireProtocolAsf(true);
			Wire.Username = networkName;
			Wire.InteroperabilityIds = InteroperabilityIds;
			Wire.HandshakeComplete += (s, e) => { lock (thisLock) handshakeComplete = true; TryAccept(); };
			Wire.ReqApplication += OnReqApplication;
			Wire.PeerInfoAvailable += OnPeerInfoAvailable;
			Wire.ConnectProgress += (s, e) => ConnectionProgress?.Invoke(this, new ConnectionProgressEventArgs { State = e.Progress });
			Wire.Error += OnWireError;
			Wire.Disconnected += (s, e) => {
				Disconnected?.Invoke(this, new DisconnectedEventArgs(e.HResult));
				incoming.CancelCurrentOperations();
			};
		}

		public ConnectionInfo CurrentConnection { get; private set; }

		/// <summary>The connection's wire protocol (a message server's DirectAccessASF).</summary>
		internal WireProtocolAsf Wire { get; private set; }

		/// <summary>The readable medium's data; a read waits for data and gives 0 once the connection ended.</summary>
		public Stream IncomingStream => incoming;

		/// <summary>Writes go out as data of the writable medium.</summary>
		public Stream OutgoingStream
		{
			get { lock (thisLock) return outgoing ?? (outgoing = new AsfDataStream(writer, CurrentConnection.WritableStream, OutgoingMediumRequestedVersion)); }
		}

		/// <summary>The protocol version the peer asked the writable medium for.</summary>
		public int OutgoingMediumRequestedVersion => CurrentConnection.OutgoingMediumRequestedVersion;

		/// <summary>Dials a reverse connection for the application, station (host), port and mediums of the connection.</summary>
		internal void Connect(ConnectionInfo connection, IAuthenticationProxy authProxy, bool autoStart, bool autoStop, Guid? workstationId)
		{
			connection.Peer = CurrentConnection.Peer;
			CurrentConnection = connection;
			this.autoStart = autoStart;
			this.autoStop = autoStop;
			Wire.ApplicationName = connection.Application;
			Wire.AppReference = connection.Reference;
			Wire.ProgramName = connection.Application;
			if (workstationId.HasValue)
				Wire.WorkstationId = workstationId.Value;
			Register(new Medium(this, connection.ReadableStream, connection.WritableStream));
			if (authProxy != null) {
				Wire.SetCryptography(cryptography ?? CryptoV6Factory.Create());
				new ConnectionNegotiatorMediumHandler(Wire, authProxy, false);
			}
			TransportProtocols protocol = ProtocolUtilities.ParseProtocolString(connection.Protocol);
			Wire.Connect(TransportManager.Instance.CreateTransport(protocol), protocol, connection.Station, connection.Port, connection.CertErrorWithAction);
		}

		/// <summary>Serves a connection a listener accepted; any medium the peer starts or asks for is taken.</summary>
		internal void Accept(ITransport transport, int port, PeerConnection peer)
		{
			autoStart = autoStop = true;
			CurrentConnection.Protocol = ProtocolUtilities.ProtocolToString(transport.TransportProtocol);
			CurrentConnection.Port = port;
			CurrentConnection.Peer.Address = peer?.Address?.Name;
			for (MediumType m = MediumType.MEDIUM_SCREENDISPLAY; m <= MediumType.MEDIUM_TYPE_MAX; m++)
				if (m != MediumType.MEDIUM_CONNECTION_NEGOTIATION)
					Register(new Medium(this, m, m));
			Wire.Accept(transport);
		}

		/// <summary>The local application is ready: medium events that came before it are raised now.</summary>
		public void LocalSinkAttached()
		{
			bool beginReading, requestStart;
			lock (thisLock) {
				if (sinkAttached)
					return;
				sinkAttached = true;
				beginReading = incomingStarted;
				requestStart = outgoingRequested;
			}
			if (autoStart) {
				if (!beginReading)
					RequestStartIncoming();
				SendMediumStartSequence();
			}
			if (beginReading)
				RaiseBeginReading();
			if (requestStart)
				RequestStart?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Ends the connection: in order (the peer is told), or at once when aborting.</summary>
		public void Close(bool abort = false)
		{
			Wire.Close(abort);
		}

		/// <summary>Tells the peer an error code.</summary>
		public void SendError(int errorCode)
		{
			Wire.SendSysFyiErrorCode(errorCode);
		}

		/// <summary>A new OutgoingStream for the writable medium at the version last asked for.</summary>
		public void ResetOutgoingStream()
		{
			lock (thisLock)
				outgoing = new AsfDataStream(writer, CurrentConnection.WritableStream, OutgoingMediumRequestedVersion);
		}

		/// <summary>Asks the peer to start the readable medium (it starts at this end's next medium start).</summary>
		public void RequestStartIncoming()
		{
			if (CurrentConnection.ReadableStream != MediumType.MEDIUM_NONE)
				writer.SendMediumControlReqStart(CurrentConnection.ReadableStream, (ushort)CurrentConnection.ProtocolVersion);
		}

		/// <summary>Tells the peer the protocol version the writable medium's data uses from its next start.</summary>
		public void SendMediumControlFyiActualProtocol(ushort version)
		{
			writer.SendMediumControlFyiActualProtocol(version);
		}

		/// <summary>Starts the writable medium: what OutgoingStream sends from now on is its data.</summary>
		public void SendMediumStartSequence()
		{
			if (CurrentConnection.WritableStream != MediumType.MEDIUM_NONE)
				writer.SendMediumStart(CurrentConnection.WritableStream);
		}

		private void Register(Medium medium)
		{
			Wire.RegisterIncomingMediumHandler(medium);
			Wire.RegisterOutgoingMediumHandler(medium);
		}

		private void TryAccept()
		{
			lock (thisLock) {
				if (accepted || !handshakeComplete || CurrentConnection.Application == null)
					return;
				accepted = true;
			}
			AcceptApplication?.Invoke(this, EventArgs.Empty);
		}

		// An inbound connection's application is the one the peer names (its version check).
		private void OnReqApplication(object sender, WireProtocolReqApplicationEventArgs e)
		{
			if (!String.IsNullOrEmpty(e.Application) && CurrentConnection.Application == null) {
				CurrentConnection.Application = e.Application;
				TryAccept();
			}
		}

		private void OnPeerInfoAvailable(object sender, WireProtocolPeerInfoEventArgs e)
		{
			PeerConnectionInfo peer = CurrentConnection.Peer;
			peer.WorkstationID = e.WorkstationId.ToString("B");
			peer.ProcessID = e.ProcessId.ToString("B");
			peer.DisplayName = e.DisplayName;
			peer.ProgramName = e.ProgramName;
			peer.Address = e.ConnectionInfo?.Address?.Name ?? peer.Address;
			peer.AcceptedCertError = e.AcceptedCertError ?? peer.AcceptedCertError;
			peer.SecurityLevelString = e.SecurityLevelString;
			if (CurrentConnection.Station == null)
				CurrentConnection.Station = e.DisplayName;
		}

		private void OnWireError(object sender, WireProtocolErrorEventArgs e)
		{
			Log.WriteError("connection {0}: {1}", CurrentConnection.Station, e.Exception.Message);
			bool wasAccepted;
			lock (thisLock)
				wasAccepted = accepted;
			(wasAccepted ? GeneralFailureError : ConnectFailed)?.Invoke(this, new ErrorEventArgs(e.Exception));
		}

		private void RaiseBeginReading()
		{
			MediumStart?.Invoke(this, EventArgs.Empty);
			BeginReading?.Invoke(this, EventArgs.Empty);
		}

		private void OnStartIncoming(Medium medium)
		{
			CurrentConnection.ReadableStream = medium.IncomingMediumId;
			lock (thisLock) {
				incomingStarted = true;
				if (!sinkAttached)
					return;
			}
			RaiseBeginReading();
		}

		private void OnStartOutgoing(Medium medium, int version)
		{
			CurrentConnection.WritableStream = medium.OutgoingMediumId;
			CurrentConnection.OutgoingMediumRequestedVersion = version;
			lock (thisLock) {
				outgoingRequested = true;
				if (!sinkAttached)
					return;
			}
			if (autoStart)
				SendMediumStartSequence();
			RequestStart?.Invoke(this, EventArgs.Empty);
		}

		private InstanceLogger Log => instanceLogger ?? (instanceLogger = new InstanceLogger(Proxy.Debug.Log, this));

		/// <summary>The handler of one readable and one writable medium of the connection.</summary>
		private sealed class Medium : IAsfMediumHandlerIncoming, IAsfMediumHandlerOutgoing
		{
			private readonly ClientApplication app;

			public Medium(ClientApplication app, MediumType incomingMedium, MediumType outgoingMedium)
			{
				this.app = app;
				IncomingMediumId = incomingMedium;
				OutgoingMediumId = outgoingMedium;
			}

			public MediumType IncomingMediumId { get; }

			public MediumType OutgoingMediumId { get; }

			public void InitIncoming(IAsfDataWriter asfOutgoingProcessor) => app.writer = asfOutgoingProcessor;

			public void OnStartIncoming() => app.OnStartIncoming(this);

			public void OnStopIncoming() => app.MediumHandlerIncomingStopped?.Invoke(this);

			public Task ProcessData(byte[] buf, int offset, int count)
			{
				app.incoming.Write(buf, offset, count);
				return Task.CompletedTask;
			}

			public void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION ascSetCompressionMsg) { }

			public void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL ascFyiActualProtocol) =>
				app.CurrentConnection.ActualProtocolVersion = ascFyiActualProtocol.actualProtocol;

			public void OnStartOutgoing(IAsfDataWriter asfOutgoingProcessor, int actualControlId) => app.OnStartOutgoing(this, actualControlId);

			public void OnRequestStopOutgoing()
			{
				if (app.autoStop)
					app.writer.SendMediumStop(OutgoingMediumId);
			}

			public Stream GetOutgoingStream() => app.OutgoingStream;
		}
	}
}
