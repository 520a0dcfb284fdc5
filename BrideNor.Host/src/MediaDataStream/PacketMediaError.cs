using System.IO;

namespace Proxy.Mono.Common.MediaDataStream
{
    /// <summary>
    /// Tells the viewer that the host ends the stream with an error. Body: int32 ErrorCode.
    /// </summary>
    public class PacketMediaError : MediaPacket
    {
        internal PacketMediaError() : base(MediaPacketType.MediaError)
        {
        }

        public PacketMediaError(int errorCode) : base(MediaPacketType.MediaError)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }

        protected override int BodySize { get { return 4; } }

        protected override void SerializeBody(BinaryWriter writer)
        {
            writer.Write(ErrorCode);
        }

        protected override void ParseBody(BinaryReader reader, int bodySize, int version)
        {
            ErrorCode = reader.ReadInt32();
        }
    }
}
