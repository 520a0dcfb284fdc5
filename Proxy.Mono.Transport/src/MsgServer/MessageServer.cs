using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// Serves messages over one connection's mediums: requests from the other end go to the RPC or
	/// dataset directory, and this end's requests are matched to their replies by message id.
	/// </summary>
	public abstract class MessageServer : IMsgSrvMessageServer, IMsgSrvReplyTarget
	{
		private const int ReplyTimeout = 60000;
		private const int E_FAIL = unchecked((int)0x80004005);

		private readonly object sendLock = new object();
		private readonly ConcurrentDictionary<uint, TaskCompletionSource<Message>> pending = new ConcurrentDictionary<uint, TaskCompletionSource<Message>>();
		private Stream incoming;
		private Stream outgoing;
		private ClientApplication application;
		private int lastMessageID;
		private volatile bool closed;

		protected MessageServer()
		{
			ApplicationParameters = new Dictionary<string, string>();
			ID = Guid.NewGuid();
		}

		public ConnectionInfo CurrentConnection { get; private set; }

		/// <summary>
		/// The connection's ASF wire protocol.
		/// </summary>
		public WireProtocolAsf DirectAccessASF { get; private set; }

		public Dictionary<string, string> ApplicationParameters { get; private set; }

		public Guid ID { get; set; }

		public bool IsGatewayControlConnection { get; protected set; }

		/// <summary>
		/// Serves RPC requests of this connection; none answers them Unimplemented.
		/// </summary>
		public RpcDirectory RpcDirectory { get; set; }

		/// <summary>
		/// Serves dataset requests of this connection; none answers them Unimplemented.
		/// </summary>
		public DbDirectory DbDirectory { get; set; }

		protected virtual void OnConnect() { }

		protected virtual void OnRequestStart() { }

		protected virtual void OnRequestStop() { }

		protected virtual void OnDisconnect() { }

		/// <summary>
		/// Called once when the connection ends, before OnDisconnect: 0 when it ended in order, else
		/// the error (ReturnValue.ConnectionClosed).
		/// </summary>
		protected virtual void CloseData(int closeReason) { }

		/// <summary>
		/// Runs this server over a connection's incoming and outgoing mediums until the incoming one
		/// ends or Close is called.
		/// </summary>
		public void Start(ConnectionInfo connection, WireProtocolAsf asf, Stream incomingStream, Stream outgoingStream)
		{
			CurrentConnection = connection;
			DirectAccessASF = asf;
			incoming = incomingStream;
			outgoing = outgoingStream;
			OnConnect();
			Thread reader = new Thread(ReadLoop);
			reader.IsBackground = true;
			reader.Name = "MessageServer " + ID;
			reader.Start();
		}

		/// <summary>
		/// Runs this server over a connection's application: the local sink attaches (its mediums
		/// start), a request to start the writable medium reaches OnRequestStart, a stop of the
		/// readable one OnRequestStop, and the connection's end closes this server; closing this
		/// server closes the connection.
		/// </summary>
		public void Start(ClientApplication app)
		{
			application = app;
			app.Disconnected += (s, e) => Disconnect(e.HResult == 0 ? 0 : (int)ReturnValue.ConnectionClosed);
			app.RequestStart += (s, e) => OnRequestStart();
			app.MediumHandlerIncomingStopped += handler => OnRequestStop();
			app.LocalSinkAttached();
			Start(app.CurrentConnection, app.Wire, app.IncomingStream, app.OutgoingStream);
		}

		public void Close()
		{
			Disconnect(0);
		}

		/// <summary>
		/// Sends a request and waits for its reply: Success with the reply, or ConnectionClosed or
		/// ConnectionTimeOut with none.
		/// </summary>
		public int Invoke(uint flags, byte[] data, out Message reply)
		{
			reply = null;
			uint id = unchecked((uint)Interlocked.Increment(ref lastMessageID));
			TaskCompletionSource<Message> waiter = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
			pending[id] = waiter;
			if (!Send(new Message(id, flags & ~(uint)MsgFlags.Response, data))) {
				pending.TryRemove(id, out waiter);
				return (int)ReturnValue.ConnectionClosed;
			}
			if (!waiter.Task.Wait(ReplyTimeout)) {
				pending.TryRemove(id, out waiter);
				return (int)ReturnValue.ConnectionTimeOut;
			}
			reply = waiter.Task.Result;
			return reply == null ? (int)ReturnValue.ConnectionClosed : (int)ReturnValue.Success;
		}

		public void Reply(Message reply)
		{
			Send(reply);
		}

		private bool Send(Message message)
		{
			if (closed || outgoing == null)
				return false;
			try {
				lock (sendLock)
					message.Write(outgoing);
				return true;
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
				Disconnect((int)ReturnValue.ConnectionClosed);
				return false;
			}
		}

		private void ReadLoop()
		{
			int reason = 0;
			try {
				Message message;
				while ((message = Message.Read(incoming)) != null) {
					if ((message.Flags & (uint)MsgFlags.Response) != 0) {
						TaskCompletionSource<Message> waiter;
						if (pending.TryRemove(message.ID, out waiter))
							waiter.TrySetResult(message);
					}
					else {
						Message request = message;
						Task.Run(() => Serve(request));
					}
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
				reason = (int)ReturnValue.ConnectionClosed;
			}
			Disconnect(reason);
		}

		private void Serve(Message request)
		{
			IMsgSrvRequestTarget target = (request.Flags & (uint)MsgFlags.Dataset) != 0 ? (IMsgSrvRequestTarget)DbDirectory : RpcDirectory;
			try {
				if (target == null)
					RpcServer.Reply((int)ReturnValue.Unimplemented, request.ID, this);
				else
					target.Request(request, this);
			}
			catch (Exception e) {
				Proxy.Debug.Log?.WriteError("MessageServer: request {0} failed: {1}", request.ID, e);
				RpcServer.Reply(E_FAIL, request.ID, this);
			}
		}

		private void Disconnect(int reason)
		{
			lock (pending) {
				if (closed)
					return;
				closed = true;
			}
			application?.Close();
			foreach (Stream s in new[] { incoming, outgoing }) {
				try { s?.Dispose(); } catch (IOException) { }
			}
			foreach (uint id in pending.Keys) {
				TaskCompletionSource<Message> waiter;
				if (pending.TryRemove(id, out waiter))
					waiter.TrySetResult(null);
			}
			CloseData(reason);
			OnDisconnect();
		}
	}
}
