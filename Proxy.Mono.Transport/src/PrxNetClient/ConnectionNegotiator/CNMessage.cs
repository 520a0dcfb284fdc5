/*
 * Carries one negotiation message as ConnectionNegotiatorDataParser read it from the stream: its
 * type prefix, the payload length (the size field minus its own four bytes), the payload bytes and
 * a signature slot. The parser builds one instance for each message it dispatches, and the On*
 * helpers hand it to event-argument constructors, which read it through the public getters.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
    public sealed class CNMessage {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CNMessage(int size, AUTHMESSAGETYPE type, byte[] message, byte[] signature) {
            Type         = type;
            messageType  = type;
            messageSize  = size;
            messageBytes = message;

            Size    = size;
            Message = message;

            Signature = signature;
        }

        public AUTHMESSAGETYPE Type              { get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }
        private AUTHMESSAGETYPE messageType;

        private int Size                             { [MethodImpl(MethodImplOptions.NoInlining)]          set { messageSize = value; } }
        private int messageSize                     ;

        public byte[] Message                    { get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }
        public BinaryReader MessageReader        { get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }
        private byte[] messageBytes;
        private BinaryReader messageReader;

        public byte[] Signature                  { get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }
        private byte[] signatureBytes;
    }
} // namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
