using System.Collections.Generic;
using System.IO;

namespace Proxy.Mono.Common.MediaDataStream
{
    /// <summary>
    /// Several frames sent as one packet. Body: the whole PacketVideoData packets (header and
    /// body each) one after another.
    /// </summary>
    public class PacketVideoDataBatch : MediaPacket
    {
        private readonly List<PacketVideoData> packets = new List<PacketVideoData>();

        internal PacketVideoDataBatch() : base(MediaPacketType.VideoDataBatch)
        {
        }

        public PacketVideoDataBatch(PacketVideoData first) : base(MediaPacketType.VideoDataBatch)
        {
            packets.Add(first);
        }

        public void Add(PacketVideoData pkt)
        {
            packets.Add(pkt);
        }

        public IReadOnlyList<PacketVideoData> Packets { get { return packets; } }

        protected override int BodySize
        {
            get
            {
                int size = 0;
                foreach (PacketVideoData pkt in packets)
                    size += pkt.Size;
                return size;
            }
        }

        protected override void SerializeBody(BinaryWriter writer)
        {
            foreach (PacketVideoData pkt in packets)
                pkt.Serialize(writer);
        }

        protected override void ParseBody(BinaryReader reader, int bodySize, int version)
        {
            for (int read = 0; read < bodySize; )
            {
                PacketVideoData pkt = (PacketVideoData)Parse(reader, version);
                packets.Add(pkt);
                read += pkt.Size;
            }
        }
    }
}
