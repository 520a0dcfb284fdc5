using System;
using System.IO;

namespace Proxy.Mono.Common.MediaDataStream
{
    /// <summary>
    /// One encoded frame. Body: int32 StreamId, int16 Flags, int64 PresentationTimeUs, then the
    /// frame bytes up to the end of the body.
    /// </summary>
    public class PacketVideoData : MediaPacket
    {
        /// <summary>
        /// The values of Android's MediaCodec buffer flags, which 013 passes on unchanged.
        /// </summary>
        [Flags]
        public enum MediaFlags : short
        {
            KeyFrame = 1,
            CodecConfig = 2,
            EndOfStream = 4,
        }

        internal PacketVideoData() : base(MediaPacketType.VideoData)
        {
        }

        /// <summary>
        /// The frame is data from offset to its end.
        /// </summary>
        public PacketVideoData(int streamId, MediaFlags flags, long presentationTimeUs, int offset, byte[] data)
            : base(MediaPacketType.VideoData)
        {
            StreamId = streamId;
            Flags = flags;
            PresentationTimeUs = presentationTimeUs;
            Data = new ArraySegment<byte>(data, offset, data.Length - offset);
        }

        public int StreamId { get; private set; }
        public MediaFlags Flags { get; private set; }
        public long PresentationTimeUs { get; private set; }
        public ArraySegment<byte> Data { get; private set; }

        protected override int BodySize { get { return 14 + Data.Count; } }

        protected override void SerializeBody(BinaryWriter writer)
        {
            writer.Write(StreamId);
            writer.Write((short)Flags);
            writer.Write(PresentationTimeUs);
            writer.Write(Data.Array, Data.Offset, Data.Count);
        }

        protected override void ParseBody(BinaryReader reader, int bodySize, int version)
        {
            StreamId = reader.ReadInt32();
            Flags = (MediaFlags)reader.ReadInt16();
            PresentationTimeUs = reader.ReadInt64();
            Data = new ArraySegment<byte>(ReadBytes(reader, bodySize - 14));
        }
    }
}
