// Stand-in for Mono.Security's Mono.Security.Protocol.Ntlm.Type1Message: the NTLM NEGOTIATE_MESSAGE
// (MS-NLMP 2.2.1.1), written without the optional Version field; domain and workstation in OEM
// (ASCII) encoding.
using System;
using System.Text;

namespace Mono.Security.Protocol.Ntlm
{
	public class Type1Message
	{
		public string Domain { get; set; } = "";
		public string Host { get; set; } = "";
		public NtlmFlags Flags { get; set; }

		public byte[] GetBytes()
		{
			byte[] domain = Encoding.ASCII.GetBytes((Domain ?? "").ToUpperInvariant());
			byte[] host = Encoding.ASCII.GetBytes((Host ?? "").ToUpperInvariant());
			byte[] msg = new byte[32 + domain.Length + host.Length];
			Encoding.ASCII.GetBytes("NTLMSSP\0").CopyTo(msg, 0);
			BitConverter.TryWriteBytes(new Span<byte>(msg, 8, 4), 1);
			BitConverter.TryWriteBytes(new Span<byte>(msg, 12, 4), (int)Flags);
			WriteField(msg, 16, domain, 32);
			WriteField(msg, 24, host, 32 + domain.Length);
			return msg;
		}

		// Writes a security buffer (length, maximum length, offset) and its payload.
		internal static void WriteField(byte[] msg, int at, byte[] data, int offset)
		{
			BitConverter.TryWriteBytes(new Span<byte>(msg, at, 2), (ushort)data.Length);
			BitConverter.TryWriteBytes(new Span<byte>(msg, at + 2, 2), (ushort)data.Length);
			BitConverter.TryWriteBytes(new Span<byte>(msg, at + 4, 4), offset);
			data.CopyTo(msg, offset);
		}
	}
}
