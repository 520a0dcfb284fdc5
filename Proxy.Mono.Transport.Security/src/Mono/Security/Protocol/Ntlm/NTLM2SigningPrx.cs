/*
 * Signs and checks messages of one direction with an NTLM2 signing subkey (MS-NLMP 3.4.4.2,
 * extended session security without key exchange): the signature is version 1, the first eight
 * bytes of HMAC_MD5(key, SeqNum + message), then SeqNum. Each Sign or CheckSign takes this
 * direction's next sequence number.
 */
using System;
using System.Security.Cryptography;

namespace Mono.Security.Protocol.Ntlm
{
    public class NTLM2SigningPrx
    {
        private readonly byte[] signing_key_;
        private uint sequence_number_ = 0;

        public NTLM2SigningPrx(byte[] signing_key)
        {
            signing_key_ = (byte[])signing_key.Clone();
        }

        public byte[] Sign(byte[] message)
        {
            byte[] signature = new byte[16];
            signature[0] = 1;
            BitConverter.TryWriteBytes(new Span<byte>(signature, 12, 4), sequence_number_++);

            using (var hmac = new HMACMD5(signing_key_)) {
                hmac.TransformBlock(signature, 12, 4, null, 0);
                hmac.TransformFinalBlock(message, 0, message.Length);
                Array.Copy(hmac.Hash, 0, signature, 4, 8);
            }
            return signature;
        }

        /// <summary>
        /// True when the peer's signature is the one expected at this direction's next sequence
        /// number.
        /// </summary>
        public bool CheckSign(byte[] message, byte[] signature)
        {
            byte[] expected = Sign(message);
            return signature != null && CryptographicOperations.FixedTimeEquals(expected, signature);
        }
    }
}
