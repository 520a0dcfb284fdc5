using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
    /// <summary>
    /// A connection negotiation message as ConnectionNegotiatorDataParser reads it: its type and
    /// size (4 + body length) as 32-bit big-endian values, then the body. Body fields are 32-bit
    /// big-endian integers, and byte strings (UTF-8 for text) as a 32-bit length and the bytes.
    /// </summary>
    public class AuthMsg : CNSerializable
    {
        public AuthMsg(AUTHMESSAGETYPE type)
        {
            Type = type;
        }

        public AUTHMESSAGETYPE Type { get; }

        /// <summary>Writes the body.</summary>
        public virtual void Serialize(BinaryWriter bw)
        {
        }

        public byte[] ToBytes()
        {
            var body = new MemoryStream();
            Serialize(new BinaryWriter(body));
            byte[] frame = new byte[8 + body.Length];
            BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)Type);
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4), (uint)(4 + body.Length));
            body.ToArray().CopyTo(frame, 8);
            return frame;
        }

        protected static void Put(BinaryWriter bw, uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            bw.Write(bytes);
        }

        protected static void Put(BinaryWriter bw, byte[] bytes)
        {
            Put(bw, (uint)(bytes?.Length ?? 0));
            if (bytes != null)
                bw.Write(bytes);
        }

        protected static uint GetUInt(BinaryReader br) => br.BaseStream.Length - br.BaseStream.Position < 4 ? 0 : BinaryPrimitives.ReadUInt32BigEndian(br.ReadBytes(4));

        protected static byte[] GetBytes(BinaryReader br) => br.ReadBytes((int)GetUInt(br));

        protected static BinaryReader Body(CNMessage msg) => new BinaryReader(new MemoryStream(msg.Message ?? new byte[0]));
    }

    /// <summary>The server's first message: the record of fields (authentication methods, ...).</summary>
    public class AuthMsgInitialMessage : AuthMsg
    {
        public AuthMsgInitialMessage(CNMessage msg) : base(msg.Type)
        {
            BinaryReader br = Body(msg);
            for (uint count = GetUInt(br); count > 0; count--)
                Fields[(authMessageRecordField)GetUInt(br)] = Encoding.UTF8.GetString(GetBytes(br));
        }

        protected AuthMsgInitialMessage(AUTHMESSAGETYPE type) : base(type)
        {
        }

        public Dictionary<authMessageRecordField, string> Fields { get; } = new Dictionary<authMessageRecordField, string>();

        public override void Serialize(BinaryWriter bw)
        {
            Put(bw, (uint)Fields.Count);
            foreach (KeyValuePair<authMessageRecordField, string> field in Fields) {
                Put(bw, (uint)field.Key);
                Put(bw, Encoding.UTF8.GetBytes(field.Value ?? ""));
            }
        }
    }

    public sealed class AuthMsgInitialMessage_v9 : AuthMsgInitialMessage
    {
        public AuthMsgInitialMessage_v9(CNMessage msg) : base(msg) { }
    }

    public sealed class AuthMsgInitialMessage_v10 : AuthMsgInitialMessage
    {
        public AuthMsgInitialMessage_v10(CNMessage msg) : base(msg) { }

        public AuthMsgInitialMessage_v10() : base(AUTHMESSAGETYPE.eRESPONSE_INITIAL_MESSAGE_V10) { }
    }

    /// <summary>The server's Diffie-Hellman values and the encryption suites it offers.</summary>
    public sealed class AuthMsgInitiateSimplePassword_V6 : AuthMsg
    {
        public AuthMsgInitiateSimplePassword_V6(CNMessage msg) : base(msg.Type)
        {
            BinaryReader br = Body(msg);
            Initiate = new dhInitiate_V6 { p = GetBytes(br), g = GetBytes(br), public_key = GetBytes(br), random = GetBytes(br) };
            Protocols = new ushort[GetUInt(br)];
            for (int i = 0; i < Protocols.Length; i++)
                Protocols[i] = (ushort)GetUInt(br);
        }

        public AuthMsgInitiateSimplePassword_V6(dhInitiate_V6 initiate, ushort[] protocols) : base(AUTHMESSAGETYPE.eRESPONSE_INITIATE_SIMPLE_PASSWORD_V6)
        {
            Initiate = initiate;
            Protocols = protocols;
        }

        public dhInitiate_V6 Initiate { get; }
        public ushort[] Protocols { get; }

        public override void Serialize(BinaryWriter bw)
        {
            Put(bw, Initiate.p);
            Put(bw, Initiate.g);
            Put(bw, Initiate.public_key);
            Put(bw, Initiate.random);
            Put(bw, (uint)Protocols.Length);
            foreach (ushort protocol in Protocols)
                Put(bw, protocol);
        }
    }

    /// <summary>The client's Diffie-Hellman values, its credentials and the suite it chose.</summary>
    public sealed class AuthMsgSimplePasswordNegotiation_V6 : AuthMsg
    {
        public AuthMsgSimplePasswordNegotiation_V6(CNMessage msg) : base(msg.Type)
        {
            BinaryReader br = Body(msg);
            Respond = new dhRespond_V6 { public_key = GetBytes(br), random = GetBytes(br) };
            Credentials = new dhCredentials_V6 { random = GetBytes(br), hmac = GetBytes(br) };
            Protocol = (ushort)GetUInt(br);
        }

        public AuthMsgSimplePasswordNegotiation_V6(dhRespond_V6 respond, dhCredentials_V6 credentials, ushort protocol) : base(AUTHMESSAGETYPE.eREQUEST_SIMPLE_PASSWORD_NEGOTIATION_V6)
        {
            Respond = respond;
            Credentials = credentials;
            Protocol = protocol;
        }

        public dhRespond_V6 Respond { get; }
        public dhCredentials_V6 Credentials { get; }
        public ushort Protocol { get; }

        public override void Serialize(BinaryWriter bw)
        {
            Put(bw, Respond.public_key);
            Put(bw, Respond.random);
            Put(bw, Credentials.random);
            Put(bw, Credentials.hmac);
            Put(bw, Protocol);
        }
    }

    public sealed class AuthMsgSimplePasswordAccepted_V6 : AuthMsg
    {
        public AuthMsgSimplePasswordAccepted_V6(CNMessage msg) : base(msg.Type)
        {
        }

        public AuthMsgSimplePasswordAccepted_V6() : base(AUTHMESSAGETYPE.eRESPONSE_SIMPLE_PASSWORD_ACCEPTED_V6)
        {
        }
    }

    /// <summary>A failure (or a rejected password) with its HRESULT and text.</summary>
    public sealed class AuthMsgServerFailure : AuthMsg
    {
        public AuthMsgServerFailure(CNMessage msg) : base(msg.Type)
        {
            BinaryReader br = Body(msg);
            ErrorCode = (int)GetUInt(br);
            Message = Encoding.UTF8.GetString(GetBytes(br));
        }

        public AuthMsgServerFailure(AUTHMESSAGETYPE type, int errorCode, string message) : base(type)
        {
            ErrorCode = errorCode;
            Message = message;
        }

        public int ErrorCode { get; }
        public string Message { get; }

        public override void Serialize(BinaryWriter bw)
        {
            Put(bw, (uint)ErrorCode);
            Put(bw, Encoding.UTF8.GetBytes(Message ?? ""));
        }
    }

    public sealed class AuthResponseSSPICredentialChallenge : AuthMsg
    {
        public AuthResponseSSPICredentialChallenge(CNMessage msg) : base(msg.Type)
        {
            Token = GetBytes(Body(msg));
        }

        public byte[] Token { get; }
    }

    public sealed class AuthResponseSSPICredentialAccepted_V6 : AuthMsg
    {
        public AuthResponseSSPICredentialAccepted_V6(CNMessage msg) : base(msg.Type)
        {
            Token = GetBytes(Body(msg));
        }

        public byte[] Token { get; }
    }

    public sealed class AuthMsgCertificateCompletion : AuthMsg
    {
        public AuthMsgCertificateCompletion(CNMessage msg) : base(msg.Type)
        {
            Thumbprint = GetBytes(Body(msg));
        }

        public byte[] Thumbprint { get; }
    }
}
