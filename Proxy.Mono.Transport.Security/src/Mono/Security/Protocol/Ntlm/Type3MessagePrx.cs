/*
 * Builds the NTLM AUTHENTICATE_MESSAGE (MS-NLMP 2.2.1.3) with NTLMv2 responses to a server's
 * challenge. The message is written with the 64-byte header (no Version, no MIC) and without key
 * exchange, so the session key handed back is the NTLMv2 session base key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Mono.Security.Protocol.Ntlm
{
    public class Type3MessagePrx
    {
        private const int NegotiateUnicode     = 0x00000001;
        private const int NegotiateVersion     = 0x02000000;
        private const int NegotiateKeyExchange = 0x40000000;
        private const ushort MsvAvEOL          = 0;
        private const ushort MsvAvTimestamp    = 7;

        private readonly Type2Message type2_;

        public Type3MessagePrx(Type2Message type2)
        {
            type2_ = type2;
        }

        /// <summary>
        /// Only NTLMv2 responses are written.
        /// </summary>
        public NtlmAuthLevel Level { get; set; } = NtlmAuthLevel.NTLMv2_only;
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public byte[] GetBytes(out byte[] session_key)
        {
            // The server's timestamp, when its target info holds one, stands for the client's time,
            // and the LM response is then all zeros (MS-NLMP 3.1.5.1.2).
            long? server_time = FindTimestamp(type2_.TargetInfo);
            byte[] lm, nt;
            ChallengeResponse2Prx.GetResponses(type2_, Domain, Username, Password, RandomNumberGenerator.GetBytes(8),
                                               server_time ?? DateTime.UtcNow.ToFileTimeUtc(), out lm, out nt, out session_key);
            if (server_time.HasValue) lm = new byte[24];

            int flags = (int)type2_.Flags & ~(NegotiateKeyExchange | NegotiateVersion);
            Encoding encoding = (flags & NegotiateUnicode) != 0 ? Encoding.Unicode : Encoding.ASCII;
            byte[] domain = encoding.GetBytes(Domain ?? "");
            byte[] user = encoding.GetBytes(Username ?? "");

            byte[] msg = new byte[64 + lm.Length + nt.Length + domain.Length + user.Length];
            Encoding.ASCII.GetBytes("NTLMSSP\0").CopyTo(msg, 0);
            BitConverter.TryWriteBytes(new Span<byte>(msg, 8, 4), 3);
            int offset = 64;
            offset = WriteField(msg, 12, lm, offset);
            offset = WriteField(msg, 20, nt, offset);
            offset = WriteField(msg, 28, domain, offset);
            offset = WriteField(msg, 36, user, offset);
            offset = WriteField(msg, 44, Array.Empty<byte>(), offset); // workstation
            WriteField(msg, 52, Array.Empty<byte>(), offset);          // encrypted random session key
            BitConverter.TryWriteBytes(new Span<byte>(msg, 60, 4), flags);
            return msg;
        }

        // Writes a security buffer (length, maximum length, offset) and its payload; returns the
        // next payload offset.
        private static int WriteField(byte[] msg, int at, byte[] data, int offset)
        {
            BitConverter.TryWriteBytes(new Span<byte>(msg, at, 2), (ushort)data.Length);
            BitConverter.TryWriteBytes(new Span<byte>(msg, at + 2, 2), (ushort)data.Length);
            BitConverter.TryWriteBytes(new Span<byte>(msg, at + 4, 4), offset);
            data.CopyTo(msg, offset);
            return offset + data.Length;
        }

        private static long? FindTimestamp(byte[] target_info)
        {
            for (int i = 0; i + 4 <= target_info.Length; ) {
                ushort id = BitConverter.ToUInt16(target_info, i), length = BitConverter.ToUInt16(target_info, i + 2);
                if (id == MsvAvEOL) break;
                if (id == MsvAvTimestamp && length == 8 && i + 12 <= target_info.Length) return BitConverter.ToInt64(target_info, i + 4);
                i += 4 + length;
            }
            return null;
        }
    }
}
