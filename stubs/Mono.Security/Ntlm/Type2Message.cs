// Stand-in for Mono.Security's Mono.Security.Protocol.Ntlm.Type2Message: reads the NTLM
// CHALLENGE_MESSAGE (MS-NLMP 2.2.1.2): flags, server challenge (Nonce) and target info.
using System;
using System.Text;

namespace Mono.Security.Protocol.Ntlm
{
	public class Type2Message
	{
		public Type2Message(byte[] message)
		{
			if (message == null || message.Length < 32 || Encoding.ASCII.GetString(message, 0, 8) != "NTLMSSP\0"
				|| BitConverter.ToInt32(message, 8) != 2)
				throw new ArgumentException("Invalid Type2 message.", nameof(message));
			Flags = (NtlmFlags)BitConverter.ToInt32(message, 20);
			Nonce = new byte[8];
			Array.Copy(message, 24, Nonce, 0, 8);
			TargetInfo = Array.Empty<byte>();
			if (message.Length >= 48) {
				int length = BitConverter.ToUInt16(message, 40), offset = BitConverter.ToInt32(message, 44);
				if (offset < 0 || offset + length > message.Length)
					throw new ArgumentException("Invalid Type2 message.", nameof(message));
				TargetInfo = new byte[length];
				Array.Copy(message, offset, TargetInfo, 0, length);
			}
		}

		public NtlmFlags Flags { get; }
		public byte[] Nonce { get; }
		public byte[] TargetInfo { get; }
	}
}
