using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Proxy.Mono.Common.MediaDataStream
{
    /// <summary>
    /// One packet of the media data stream that RCApplication sends on the outgoing medium and
    /// reads from the incoming one. Layout (little-endian, as BinaryWriter writes it): a header of
    /// HeaderSize bytes, the int32 body size (bytes after the header) then the uint16
    /// MediaPacketType, followed by the body. Each packet class writes its own body; a type with no
    /// class here (the viewer's ControlFyi* packets) keeps its body as raw bytes.
    /// </summary>
    public class MediaPacket
    {
        public const int HeaderSize = 6;

        private byte[] body;

        protected MediaPacket(MediaPacketType packetType)
        {
            PacketType = packetType;
        }

        public MediaPacketType PacketType { get; private set; }

        /// <summary>
        /// Header plus body: the bytes Serialize writes and Parse reads.
        /// </summary>
        public int Size { get { return HeaderSize + BodySize; } }

        protected virtual int BodySize { get { return body.Length; } }

        protected virtual void SerializeBody(BinaryWriter writer)
        {
            writer.Write(body);
        }

        protected virtual void ParseBody(BinaryReader reader, int bodySize, int version)
        {
            body = ReadBytes(reader, bodySize);
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(BodySize);
            writer.Write((ushort)PacketType);
            SerializeBody(writer);
        }

        /// <summary>
        /// Returns the body size held in the header at offset, or 0 while fewer than HeaderSize of
        /// the count bytes there are buffered.
        /// </summary>
        public static int GetPacketSizeFromHeader(byte[] buffer, int offset, int count)
        {
            if (count < HeaderSize)
                return 0;

            return BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(buffer, offset, 4));
        }

        /// <summary>
        /// Reads one whole packet. The layout is the same for every protocol version RCApplication
        /// accepts, so version is only handed on to the bodies.
        /// </summary>
        public static MediaPacket Parse(Stream stream, int version)
        {
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                return Parse(reader, version);
            }
        }

        internal static MediaPacket Parse(BinaryReader reader, int version)
        {
            int bodySize = reader.ReadInt32();
            MediaPacketType packetType = (MediaPacketType)reader.ReadUInt16();
            MediaPacket pkt;

            switch (packetType)
            {
                case MediaPacketType.VideoDescriptor:
                    pkt = new PacketVideoDescriptor();
                    break;
                case MediaPacketType.VideoData:
                    pkt = new PacketVideoData();
                    break;
                case MediaPacketType.VideoDataBatch:
                    pkt = new PacketVideoDataBatch();
                    break;
                case MediaPacketType.MediaError:
                    pkt = new PacketMediaError();
                    break;
                default:
                    pkt = new MediaPacket(packetType);
                    break;
            }

            pkt.ParseBody(reader, bodySize, version);
            return pkt;
        }

        protected static byte[] ReadBytes(BinaryReader reader, int count)
        {
            byte[] data = reader.ReadBytes(count);
            if (data.Length != count)
                throw new EndOfStreamException();
            return data;
        }
    }
}
