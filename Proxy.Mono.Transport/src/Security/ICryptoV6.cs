using System;

namespace Proxy.Mono.Transport.Security
{
    public interface ICryptoV6
    {
        UInt32 MinCnVersion { get; }
        UInt32 MaxCnVersion { get; }

        void InitializeServerSession(out dhInitiate_V6 serverInitiateMsg, out UInt16[] protocols);

        void FinalizeServerSession(dhRespond_V6 respondMsg, dhCredentials_V6 credentials, UInt16 protocol, string uniqueCode, 
                                   out Boolean connectionAccepted);

        void InitializeClientSession(dhInitiate_V6 serverInitiateMsg, Byte[] uniqueCode, out dhRespond_V6 respondMsg, out UInt16 protocol);

        void InitializeClientSessionWithCredentials(dhInitiate_V6 serverInitiateMsg, Byte[] uniqueCode, string password, 
                                                    out dhRespond_V6 respondMsg, out dhCredentials_V6 credentials, out UInt16 protocol);

        void FinalizeClientSession(Boolean connectionAccepted);

        void Encrypt(Byte[] inBuffer, Int32 start, Int32 count, Byte[] outbuffer, Int32 outstart);

        void Decrypt(Byte[] inBuffer, Byte[] outbuffer);

        void Decrypt(Byte[] inBuffer, Int32 start, Int32 count, Byte[] outbuffer, Int32 outstart);

        void NTLMv2Initialize(String username, String domain, String password);

        Byte[] NTLMv2GetType1Message();

        Byte[] NTLMv2GetType3Message(Byte[] type2msg);

        Byte[] NTLMv2Sign(Byte[] buf);

        Boolean NTLMv2CheckSign(Byte[] buf, Byte[] mac);
    }
}
