/*
 * Wire layout of the message server (both ends use these classes). All integers little-endian.
 *
 * Frame, one per message, on the connection's outgoing medium:
 *   u32 length   number of bytes that follow (8 + data length)
 *   u32 id       message id; a request takes the sender's next id, its reply carries the same id
 *   u32 flags    MsgFlags: Response marks a reply; Dataset marks a dataset request (else RPC)
 *   data         the payload below
 *
 * RPC request:  u32 function, then the parameters
 * RPC reply:    i32 return value (ReturnValue or HRESULT), then the reply parameters
 * Parameter:    u8 tag, then  'i' i32 | 'l' i64 | 's' u32 byte count + UTF-8 | 'p' u32 byte count + bytes
 *               (parameters run to the end of the data)
 * Function numbers come in blocks of 100; ProxyFunction names a block by its first number, and the
 * server registered under a block receives every function of it.
 *
 * Dataset request:  u8 DbOperation, u32 flags (MsgSrvDbFlags), u32 notification bit flags,
 *                   u16 byte count + UTF-8 table name, then the Record's bytes to the end of the data
 * Dataset reply:    i32 HRESULT, then per record u32 byte count + the Record's bytes (to the end
 *                   of the data; an answer with no records is the same as an RPC reply's)
 */
using System;
using System.IO;

namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// Flags of a message.
	/// </summary>
	[Flags]
	public enum MsgFlags : uint
	{
		Response = 0x1,
		Dataset = 0x2
	}

	/// <summary>
	/// A message of the message server: its id, flags and data.
	/// </summary>
	public sealed class Message
	{
		public Message(uint id, uint flags, byte[] data)
		{
			ID = id;
			Flags = flags;
			Data = data ?? new byte[0];
		}

		public uint ID { get; private set; }

		public uint Flags { get; private set; }

		public byte[] Data { get; private set; }

		internal void Write(Stream stream)
		{
			byte[] frame = new byte[12 + Data.Length];
			BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), (uint)(8 + Data.Length));
			BitConverter.TryWriteBytes(new Span<byte>(frame, 4, 4), ID);
			BitConverter.TryWriteBytes(new Span<byte>(frame, 8, 4), Flags);
			Array.Copy(Data, 0, frame, 12, Data.Length);
			stream.Write(frame, 0, frame.Length);
			stream.Flush();
		}

		/// <summary>
		/// Reads the next message; null when the stream ends between messages.
		/// </summary>
		internal static Message Read(Stream stream)
		{
			byte[] header = new byte[12];
			if (!ReadExactly(stream, header, true))
				return null;
			uint length = BitConverter.ToUInt32(header, 0);
			if (length < 8)
				throw new InvalidDataException("message frame shorter than its header");
			byte[] data = new byte[length - 8];
			ReadExactly(stream, data, false);
			return new Message(BitConverter.ToUInt32(header, 4), BitConverter.ToUInt32(header, 8), data);
		}

		private static bool ReadExactly(Stream stream, byte[] buffer, bool endAllowed)
		{
			int done = 0;
			while (done < buffer.Length) {
				int n = stream.Read(buffer, done, buffer.Length - done);
				if (n <= 0) {
					if (endAllowed && done == 0)
						return false;
					throw new EndOfStreamException("connection ended inside a message");
				}
				done += n;
			}
			return true;
		}
	}

	/// <summary>
	/// Serves a request; answers it through the reply target.
	/// </summary>
	public interface IMsgSrvRequestTarget
	{
		int Request(Message request, IMsgSrvReplyTarget replyTarget);
	}

	/// <summary>
	/// Takes the reply to a request (the connection the request came on).
	/// </summary>
	public interface IMsgSrvReplyTarget
	{
		void Reply(Message reply);
	}

	/// <summary>
	/// A message server as request targets see it.
	/// </summary>
	public interface IMsgSrvMessageServer
	{
		Proxy.Mono.Transport.PrxNetClient.ConnectionInfo CurrentConnection { get; }
	}
}
