/*
 * Runs the client side of an NTLM handshake as a one-way state machine. GetType1Message builds the
 * opening negotiate message, and GetType3Message parses the server's challenge and builds the
 * authenticate message. Only after that do Sign and CheckSign work. GetType3Message also derives a
 * session key and splits it into a client signing subkey and a server signing subkey, each held by
 * its own signer. Every public call checks state_ first and throws ProxySecurityException when
 * called out of order, and Reset returns the instance to its starting state so a new handshake can
 * begin.
 */
using System;

using Proxy.Mono.Utility.PrxException;

using Mono.Security.Protocol.Ntlm;
using Mono.Math;
using Mono.Security.Cryptography;

namespace Proxy.Mono.Transport.Security
{
    public class NTLMv2
    {
        /// <summary>
        /// Sign flag 0x10, which has no member in NtlmFlags, so it is cast when it is added to the
        /// negotiate flags.
        /// </summary>
        public static int NegotiateSign = 16;

        /// <summary>
        /// Handshake progress, which only moves forward except through Reset; message_2 and
        /// message_3 are passed through inside GetType3Message and remain visible afterwards only
        /// if that method throws midway.
        /// </summary>
        private enum State
        {
            none,
            message_1,
            message_2,
            message_3,
            auth_done
        }

        private State state_ = State.none;
        /// <summary>
        /// Signers for outgoing messages (client key) and incoming messages (server key); both are
        /// null until the handshake completes, and both are assigned just before state_ becomes
        /// auth_done.
        /// </summary>
        private NTLM2SigningPrx client_signing = null;
        private NTLM2SigningPrx server_signing = null;

        /// <summary>
        /// Builds the negotiate message; valid only from the none state, so a second call without
        /// Reset throws.
        /// </summary>
        public byte[] GetType1Message()
        {
            if (state_ != State.none)
            {
                throw new ProxySecurityException(string.Format("NTLMv2: wrong state: called GetType1Message() when state is: {0}.", state_));
            }

            Type1Message msg                                                                              = new Type1Message();
            msg.Domain                                                                                    = "";
            msg.Host                                                                                      = "";
            // Starts from zero so that only the flags OR'ed in below are sent; together they give
            // 0x20081217 (0x1, 0x2, 0x10, 0x4, 0x200, 0x1000, 0x80000, 0x20000000).
            msg.Flags                                                                                     =  0;
            msg.Flags                                                                                     |= NtlmFlags.NegotiateUnicode;
            msg.Flags                                                                                     |= NtlmFlags.NegotiateOem;
            msg.Flags                                                                                     |= (NtlmFlags)NegotiateSign;
            msg.Flags                                                                                     |= NtlmFlags.RequestTarget;
            msg.Flags                                                                                     |= NtlmFlags.NegotiateNtlm; // 512
            msg.Flags                                                                                     |= NtlmFlags.NegotiateDomainSupplied; // 4096
            msg.Flags                                                                                     |= NtlmFlags.NegotiateNtlm2Key; // 524288
            msg.Flags                                                                                     |= NtlmFlags.Negotiate128; // 536870912

            // Logs each set bit with its description, which is eight lines for the mask above.
            DebugOutNTLMFlags("Type1Message flags", (UInt32)msg.Flags);

            // Advanced before the bytes are returned so that GetType3Message will accept the
            // server's reply.
            state_ = State.message_1;
            return msg.GetBytes();
        }

        /// <summary>
        /// Consumes the server's challenge bytes and the credentials, returns the authenticate
        /// message and leaves the instance ready to sign; valid only directly after
        /// GetType1Message.
        /// </summary>
        public byte[] GetType3Message(byte[] Type2MessageBytes, string Domain, string Username, string Password)
        {
            if (state_ != State.message_1)
            {
                throw new ProxySecurityException(string.Format("NTLMv2: wrong state: called GetType3Message() when state is: {0}.", state_));
            }

            Type2Message type2_message                                                                      = new Type2Message(Type2MessageBytes);
            DebugOutNTLMFlags("Type2Message flags", (UInt32)type2_message.Flags);

            // Set only once the challenge has parsed, so a parse failure leaves state_ at
            // message_1 and the call can be retried; if a later step throws, state_ stays at
            // message_2 or message_3 and only Reset allows another handshake.
            state_ = State.message_2;

            Type3MessagePrx type3_message                                                                    = new Type3MessagePrx(type2_message);
            // Requests the NTLMv2-only response level for the authenticate message.
            type3_message.Level                                                                              = NtlmAuthLevel.NTLMv2_only;
            type3_message.Domain                                                                             = Domain;
            type3_message.Username                                                                           = Username;
            type3_message.Password                                                                           = Password;

            byte[] session_key        = null;
            // Besides the message bytes, the builder hands back the session key that both signing
            // subkeys are derived from.
            byte[] ntlm_message       = type3_message.GetBytes(out session_key);

            state_ = State.message_3;

            byte[] client_signing_key = null;
            byte[] server_signing_key = null;
            // Derives a separate subkey for each direction from the one session key; the client
            // key signs outgoing data and the server key verifies incoming data.
            ChallengeResponse2Prx.CalculateNTLM2SigningSubkeys(session_key, out client_signing_key, out server_signing_key);

            client_signing = new NTLM2SigningPrx(client_signing_key);
            server_signing = new NTLM2SigningPrx(server_signing_key);

            // Reached only when every step above succeeded, so Sign and CheckSign never see null
            // signers.
            state_ = State.auth_done;
            return ntlm_message;
        }

        /// <summary>
        /// Drops both signers and returns to none; this is required before a new handshake on the
        /// same instance, including after a failed one.
        /// </summary>
        public void Reset()
        {
            state_         = State.none;
            client_signing = null;
            server_signing = null;
        }

        /// <summary>
        /// Signs an outgoing message with the client subkey; throws unless the handshake has
        /// finished.
        /// </summary>
        public byte[] Sign(byte[] message)
        {
            if (state_ != State.auth_done)
            {
                throw new ProxySecurityException(string.Format("NTLMv2: wrong state: called Sign() when state is: {0}.", state_));
            }

            return client_signing.Sign(message);
        }

        /// <summary>
        /// Verifies a signature received from the server using the server subkey and returns that
        /// result; throws unless the handshake has finished.
        /// </summary>
        public bool CheckSign(byte[] message, byte[] signature)
        {
            if (state_ != State.auth_done)
            {
                throw new ProxySecurityException(string.Format("NTLMv2: wrong state: called CheckSign() when state is: {0}.", state_));
            }

            return server_signing.CheckSign(message, signature);
        }

        /// <summary>
        /// Writes one debug line per set bit of a 32-bit flag word, tagged with this instance's
        /// hash code so that log lines from different instances can be told apart.
        /// </summary>
        private void DebugOutNTLMFlags(string name, UInt32 flags)
        {
            Proxy.Debug.Log.WriteDebug("NTLMv2[{0}]: {1}:", GetHashCode(), name);

            for(int i = 0; i < 32; ++i)
            {
                // Walks the single-bit masks 0x1 through 0x80000000; for example, flags 0x12 logs
                // 0x00000002 and 0x00000010.
                UInt32 current_flag = (UInt32)1 << i;
                if((flags & current_flag) != 0)
                {
                    Proxy.Debug.Log.WriteDebug("0x{0:X8} : {1}", current_flag, NTLMFlagName(current_flag));
                }
            }
        }

        /// <summary>
        /// Maps one single-bit flag mask to a readable description.
        /// </summary>
        private string NTLMFlagName(UInt32 flag)
        {
            switch(flag)
            {
                case 0x00000001 : return "Negotiate Unicode: Indicates that Unicode strings are supported for use in security buffer data.";
                case 0x00000002 : return "Negotiate OEM: Indicates that OEM strings are supported for use in security buffer data.";
                case 0x00000004 : return "Request Target: Requests that the server's authentication realm be included in the Type 2 message.";
                case 0x00000008 : return "unknown: This flag's usage has not been identified.";
                case 0x00000010 : return "Negotiate Sign: Specifies that authenticated communication between the client and server should carry a digital signature (message integrity).";
                case 0x00000020 : return "Negotiate Seal: Specifies that authenticated communication between the client and server should be encrypted (message confidentiality).";
                case 0x00000040 : return "Negotiate Datagram Style: Indicates that datagram authentication is being used.";
                case 0x00000080 : return "Negotiate Lan Manager Key: Indicates that the Lan Manager Session Key should be used for signing and sealing authenticated communications.";
                case 0x00000100 : return "Negotiate Netware: This flag's usage has not been identified.";
                case 0x00000200 : return "Negotiate NTLM: Indicates that NTLM authentication is being used.";
                case 0x00000400 : return "unknown: This flag's usage has not been identified.";
                case 0x00000800 : return "Negotiate Anonymous: Sent by the client in the Type 3 message to indicate that an anonymous context has been established.  This also affects the response fields (as detailed in the Anonymous Response section).";
                case 0x00001000 : return "Negotiate Domain Supplied: Sent by the client in the Type 1 message to indicate that the name of the domain in which the client workstation has membership is included in the message.  This is used by the server to determine whether the client is eligible for local authentication.";
                case 0x00002000 : return "Negotiate Workstation Supplied: Sent by the client in the Type 1 message to indicate that the client workstation's name is included in the message.  This is used by the server to determine whether the client is eligible for local authentication.";
                case 0x00004000 : return "Negotiate Local Call: Sent by the server to indicate that the server and client are on the same machine.  Implies that the client may use the established local credentials for authentication instead of calculating a response to the challenge.";
                case 0x00008000 : return "Negotiate Always Sign: Indicates that authenticated communication between the client and server should be signed with a \"dummy\" signature.";
                case 0x00010000 : return "Target Type Domain: Sent by the server in the Type 2 message to indicate that the target authentication realm is a domain.";
                case 0x00020000 : return "Target Type Server: Sent by the server in the Type 2 message to indicate that the target authentication realm is a server.";
                case 0x00040000 : return "Target Type Share: Sent by the server in the Type 2 message to indicate that the  target authentication realm is a share.  Presumably, this is for share-level authentication.  Usage is unclear.";
                case 0x00080000 : return "Negotiate NTLM2 Key: Indicates that the NTLM2 signing and sealing scheme should be used for protecting authenticated communications.  Note that this refers to a particular session security scheme, and is not related to the use of NTLMv2 authentication.  This flag can, however, have an effect on the response calculations (as detailed in the Ntlm2SessionResponse section).";
                case 0x00100000 : return "Request Init Response: This flag's usage has not been identified.";
                case 0x00200000 : return "Request Accept Response: This flag's usage has not been identified.";
                case 0x00400000 : return "Request Non-NT Session Key: This flag's usage has not been identified.";
                case 0x00800000 : return "Negotiate Target Info: Sent by the server in the Type 2 message to indicate that it is including a Target Information block in the message.  The Target Information block is used in the calculation of the NTLMv2 response.";
                case 0x01000000 : return "unknown: This flag's usage has not been identified.";
                case 0x02000000 : return "unknown: This flag's usage has not been identified.";
                case 0x04000000 : return "unknown: This flag's usage has not been identified.";
                case 0x08000000 : return "unknown: This flag's usage has not been identified.";
                case 0x10000000 : return "unknown: This flag's usage has not been identified.";
                case 0x20000000 : return "Negotiate 128: Indicates that 128-bit encryption is supported.";
                case 0x40000000 : return "Negotiate Key Exchange: Indicates that the client will provide an encrypted master key in the Session Key field of the Type 3 message.";
                case 0x80000000 : return "Negotiate 56: Indicates that 56-bit encryption is supported.";
            }

            // Reached only for values that are not exactly one of the 32 single-bit masks, such as
            // zero or combined flags.
            return "Unknown";
        }
    }
}
