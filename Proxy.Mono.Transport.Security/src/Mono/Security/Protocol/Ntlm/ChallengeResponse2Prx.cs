/*
 * NTLMv2 response and key computations of MS-NLMP 3.3.2 and 3.4.5.2: NTOWFv2, the LMv2 and NTLMv2
 * challenge responses with the session base key, and the NTLM2 (extended session security)
 * signing subkeys of each direction.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using Mono.Security.Cryptography;

namespace Mono.Security.Protocol.Ntlm
{
    public static class ChallengeResponse2Prx
    {
        /// <summary>
        /// NTOWFv2 = HMAC_MD5(MD4(UNICODE(Password)), UNICODE(Uppercase(Username) + Domain)); it is
        /// also LMOWFv2.
        /// </summary>
        public static byte[] NTOWFv2(string Domain, string Username, string Password)
        {
            byte[] nt_hash = MD4.Create().ComputeHash(Encoding.Unicode.GetBytes(Password ?? ""));
            using (var hmac = new HMACMD5(nt_hash))
                return hmac.ComputeHash(Encoding.Unicode.GetBytes((Username ?? "").ToUpperInvariant() + (Domain ?? "")));
        }

        /// <summary>
        /// Computes the LMv2 response (HMAC of both challenges, then the client challenge), the
        /// NTLMv2 response (NTProofStr, then the client blob with time, client challenge and the
        /// server's target info) and the session base key HMAC(NTOWFv2, NTProofStr).
        /// </summary>
        public static void GetResponses(Type2Message type2, string Domain, string Username, string Password, byte[] client_challenge, long time,
                                        out byte[] lm_response, out byte[] ntlm_response, out byte[] session_base_key)
        {
            byte[] blob = new byte[28 + type2.TargetInfo.Length + 4];
            blob[0] = 1; // Responserversion
            blob[1] = 1; // HiResponserversion
            BitConverter.TryWriteBytes(new Span<byte>(blob, 8, 8), time);
            client_challenge.CopyTo(blob, 16);
            type2.TargetInfo.CopyTo(blob, 28);

            using (var hmac = new HMACMD5(NTOWFv2(Domain, Username, Password))) {
                byte[] nt_proof = hmac.ComputeHash(Concatenate(type2.Nonce, blob));
                ntlm_response = Concatenate(nt_proof, blob);
                lm_response = Concatenate(hmac.ComputeHash(Concatenate(type2.Nonce, client_challenge)), client_challenge);
                session_base_key = hmac.ComputeHash(nt_proof);
            }
        }

        /// <summary>
        /// SIGNKEY of MS-NLMP 3.4.5.2 for extended session security: MD5 of the session key and
        /// the magic constant of each direction.
        /// </summary>
        public static void CalculateNTLM2SigningSubkeys(byte[] session_key, out byte[] client_signing_key, out byte[] server_signing_key)
        {
            client_signing_key = MD5.HashData(Concatenate(session_key, Encoding.ASCII.GetBytes("session key to client-to-server signing key magic constant\0")));
            server_signing_key = MD5.HashData(Concatenate(session_key, Encoding.ASCII.GetBytes("session key to server-to-client signing key magic constant\0")));
        }

        private static byte[] Concatenate(byte[] a, byte[] b)
        {
            byte[] output = new byte[a.Length + b.Length];
            a.CopyTo(output, 0);
            b.CopyTo(output, a.Length);
            return output;
        }
    }
}
