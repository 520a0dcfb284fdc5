using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// RPC requests and replies; their layout is written down in Message.cs.

namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// Return values of RPC calls (HRESULTs).
	/// </summary>
	public enum ReturnValue : int
	{
		Success = 0,
		Unimplemented = unchecked((int)0x80004001),		// E_NOTIMPL
		ConnectionClosed = unchecked((int)0x800704D4),		// HRESULT_FROM_WIN32(ERROR_CONNECTION_ABORTED)
		ConnectionTimeOut = unchecked((int)0x800705B4),		// HRESULT_FROM_WIN32(ERROR_TIMEOUT)
		CAP_E_USE_NOT_LICENSED = unchecked((int)0x8A0E0001)	// the code names no value; chosen here
	}

	/// <summary>
	/// Blocks of RPC function numbers, each named by its first number.
	/// </summary>
	public enum ProxyFunction : uint
	{
		GatewayFunctions = 100,		// the gateway's functions (the status report is 101)
		HostFunctions = 200
	}

	/// <summary>
	/// The functions a host serves (block ProxyFunction.HostFunctions).
	/// </summary>
	public enum HostFunctions : uint
	{
		GetWorkstationID = (uint)ProxyFunction.HostFunctions + 1,
		SetAppName,
		ReEvaluateSecurityModel,
		MarkHostStatusProcessComplete,
		MarkAsGWSControlConnection,
		EnableNotifications,
		EnableChangeNotifications,
		RequestReverseConnect,
		RequestReverseConnectEx,
		StopHostInstance,
		TerminateConnection,
		ResendHostStatusToGateways,
		TestGatewayConnection,
		PauseScreenCapture,
		ResumeScreenCapture
	}

	internal static class RpcParams
	{
		internal static void Write(BinaryWriter w, object value)
		{
			if (value is int) {
				w.Write((byte)'i');
				w.Write((int)value);
			}
			else if (value is long) {
				w.Write((byte)'l');
				w.Write((long)value);
			}
			else if (value is string) {
				byte[] s = Encoding.UTF8.GetBytes((string)value);
				w.Write((byte)'s');
				w.Write((uint)s.Length);
				w.Write(s);
			}
			else if (value is byte[]) {
				w.Write((byte)'p');
				w.Write((uint)((byte[])value).Length);
				w.Write((byte[])value);
			}
			else
				throw new ArgumentException("RPC parameter of unsupported type " + (value == null ? "null" : value.GetType().Name));
		}

		internal static object[] ReadAll(BinaryReader r)
		{
			List<object> values = new List<object>();
			while (r.BaseStream.Position < r.BaseStream.Length) {
				byte tag = r.ReadByte();
				switch ((char)tag) {
				case 'i': values.Add(r.ReadInt32()); break;
				case 'l': values.Add(r.ReadInt64()); break;
				case 's': values.Add(Encoding.UTF8.GetString(r.ReadBytes((int)r.ReadUInt32()))); break;
				case 'p': values.Add(r.ReadBytes((int)r.ReadUInt32())); break;
				default: throw new InvalidDataException("RPC parameter of unknown tag " + tag);
				}
			}
			return values.ToArray();
		}
	}

	/// <summary>
	/// An RPC request as the server reads it.
	/// </summary>
	public sealed class RpcCommand
	{
		public RpcCommand(Message request)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(request.Data));
			Function = r.ReadUInt32();
			Params = RpcParams.ReadAll(r);
		}

		public uint Function { get; private set; }

		public object[] Params { get; private set; }
	}

	/// <summary>
	/// The reply to an RPC request: return value and reply parameters.
	/// </summary>
	public sealed class RpcReply
	{
		private readonly MemoryStream data = new MemoryStream();
		private readonly BinaryWriter writer;

		public RpcReply(int returnValue)
		{
			writer = new BinaryWriter(data);
			writer.Write(returnValue);
		}

		public void AddReplyParam(object value)
		{
			RpcParams.Write(writer, value);
		}

		public byte[] GetBytes()
		{
			writer.Flush();
			return data.ToArray();
		}
	}

	public static class RpcServer
	{
		/// <summary>
		/// Answers request id with a return value and no reply parameters.
		/// </summary>
		public static void Reply(int returnValue, uint id, IMsgSrvReplyTarget replyTarget)
		{
			replyTarget.Reply(new Message(id, (uint)MsgFlags.Response, new RpcReply(returnValue).GetBytes()));
		}
	}

	/// <summary>
	/// Calls a function on the other end of a message server's connection.
	/// </summary>
	public sealed class RpcClient
	{
		private readonly MessageServer server;
		private readonly uint function;

		public RpcClient(MessageServer server, uint function)
		{
			this.server = server;
			this.function = function;
		}

		/// <summary>
		/// The parameters of the last reply.
		/// </summary>
		public object[] ReplyParams { get; private set; }

		/// <summary>
		/// Calls the function and waits for its reply; returns its return value, or ConnectionClosed
		/// or ConnectionTimeOut when no reply comes.
		/// </summary>
		public int Invoke(params object[] args)
		{
			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write(function);
			foreach (object arg in args)
				RpcParams.Write(w, arg);
			w.Flush();

			Message reply;
			int rc = server.Invoke(0, data.ToArray(), out reply);
			if (reply == null)
				return rc;
			BinaryReader r = new BinaryReader(new MemoryStream(reply.Data));
			rc = r.ReadInt32();
			ReplyParams = RpcParams.ReadAll(r);
			return rc;
		}
	}

	/// <summary>
	/// Dispatches RPC requests to the server registered for the function's block.
	/// </summary>
	public sealed class RpcDirectory : IMsgSrvRequestTarget
	{
		private const uint BlockSize = 100;

		private readonly Dictionary<uint, IMsgSrvRequestTarget> servers = new Dictionary<uint, IMsgSrvRequestTarget>();

		public void RegisterServer(uint functionBlock, IMsgSrvRequestTarget server)
		{
			lock (servers)
				servers[functionBlock] = server;
		}

		public int Request(Message request, IMsgSrvReplyTarget replyTarget)
		{
			uint function = new RpcCommand(request).Function;
			IMsgSrvRequestTarget server;
			lock (servers)
				servers.TryGetValue(function - function % BlockSize, out server);
			if (server == null) {
				RpcServer.Reply((int)ReturnValue.Unimplemented, request.ID, replyTarget);
				return (int)ReturnValue.Unimplemented;
			}
			return server.Request(request, replyTarget);
		}
	}
}
