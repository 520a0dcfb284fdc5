using System;
using System.IO;

namespace Proxy.Mono.Common.MediaDataStream
{
    /// <summary>
    /// Describes the video stream that the following PacketVideoData packets carry. Body: uint16
    /// MediaType, int32 StreamId, uint16 PixelFormat, int32 Left, Top, Width, Height, uint16
    /// Orientation, int32 FrameRate, uint16 CodecId, then Sps and Pps each as int32 length and bytes.
    /// </summary>
    public class PacketVideoDescriptor : MediaPacket
    {
        internal PacketVideoDescriptor() : base(MediaPacketType.VideoDescriptor)
        {
        }

        /// <summary>
        /// sps and pps are the codec's parameter sets (Android's csd-0 and csd-1).
        /// </summary>
        public PacketVideoDescriptor(MediaType mediaType, int streamId, CodecPixelFormat pixelFormat, int left, int top,
            int width, int height, VideoOrientation orientation, int frameRate, CodecID codecId, byte[] sps, byte[] pps)
            : base(MediaPacketType.VideoDescriptor)
        {
            MediaType = mediaType;
            StreamId = streamId;
            PixelFormat = pixelFormat;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            Orientation = orientation;
            FrameRate = frameRate;
            CodecId = codecId;
            Sps = sps ?? Array.Empty<byte>();
            Pps = pps ?? Array.Empty<byte>();
        }

        public MediaType MediaType { get; private set; }
        public int StreamId { get; private set; }
        public CodecPixelFormat PixelFormat { get; private set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public VideoOrientation Orientation { get; private set; }
        public int FrameRate { get; private set; }
        public CodecID CodecId { get; private set; }
        public byte[] Sps { get; private set; }
        public byte[] Pps { get; private set; }

        protected override int BodySize { get { return 40 + Sps.Length + Pps.Length; } }

        protected override void SerializeBody(BinaryWriter writer)
        {
            writer.Write((ushort)MediaType);
            writer.Write(StreamId);
            writer.Write((ushort)PixelFormat);
            writer.Write(Left);
            writer.Write(Top);
            writer.Write(Width);
            writer.Write(Height);
            writer.Write((ushort)Orientation);
            writer.Write(FrameRate);
            writer.Write((ushort)CodecId);
            writer.Write(Sps.Length);
            writer.Write(Sps);
            writer.Write(Pps.Length);
            writer.Write(Pps);
        }

        protected override void ParseBody(BinaryReader reader, int bodySize, int version)
        {
            MediaType = (MediaType)reader.ReadUInt16();
            StreamId = reader.ReadInt32();
            PixelFormat = (CodecPixelFormat)reader.ReadUInt16();
            Left = reader.ReadInt32();
            Top = reader.ReadInt32();
            Width = reader.ReadInt32();
            Height = reader.ReadInt32();
            Orientation = (VideoOrientation)reader.ReadUInt16();
            FrameRate = reader.ReadInt32();
            CodecId = (CodecID)reader.ReadUInt16();
            Sps = ReadBytes(reader, reader.ReadInt32());
            Pps = ReadBytes(reader, reader.ReadInt32());
        }
    }
}
