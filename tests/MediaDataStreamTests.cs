using System.Collections.Generic;
using System.IO;
using Proxy.Mono.Common.MediaDataStream;
using Xunit;

namespace Tests
{
public class MediaDataStreamTests
{
    private static PacketVideoData Frame(PacketVideoData.MediaFlags flags, long pts) =>
        new PacketVideoData(0, flags, pts, 2, new byte[] { 9, 9, 1, 2, 3 });

    public static IEnumerable<object[]> Packets()
    {
        yield return new object[] { new PacketVideoDescriptor(MediaType.Video, 0, 0, 0, 0, 720, 1280, VideoOrientation.Landscape, 30, CodecID.H264, new byte[] { 1, 2 }, new byte[] { 3 }) };
        yield return new object[] { Frame(PacketVideoData.MediaFlags.KeyFrame, 33) };
        PacketVideoDataBatch batch = new PacketVideoDataBatch(Frame(PacketVideoData.MediaFlags.CodecConfig, 1));
        batch.Add(Frame(PacketVideoData.MediaFlags.EndOfStream, 2));
        yield return new object[] { batch };
        yield return new object[] { new PacketMediaError(-1073430526) };
    }

    private static byte[] Bytes(MediaPacket pkt)
    {
        MemoryStream ms = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(ms))
            pkt.Serialize(writer);
        return ms.ToArray();
    }

    [Theory]
    [MemberData(nameof(Packets))]
    public void PacketRoundTrips(MediaPacket pkt)
    {
        byte[] bytes = Bytes(pkt);
        Assert.Equal(pkt.Size, bytes.Length);
        Assert.Equal(0, MediaPacket.GetPacketSizeFromHeader(bytes, 0, MediaPacket.HeaderSize - 1));
        Assert.Equal(pkt.Size - MediaPacket.HeaderSize, MediaPacket.GetPacketSizeFromHeader(bytes, 0, bytes.Length));

        // A following packet in the same stream stays unread.
        MemoryStream ms = new MemoryStream();
        ms.Write(bytes);
        ms.Write(bytes);
        ms.Position = 0;
        MediaPacket parsed = MediaPacket.Parse(ms, 3);

        Assert.IsType(pkt.GetType(), parsed);
        Assert.Equal(pkt.PacketType, parsed.PacketType);
        Assert.Equal(bytes.Length, ms.Position);
        Assert.Equal(bytes, Bytes(parsed));
    }

    [Fact]
    public void ViewerPacketKeepsItsBodyAndTruncatedPacketThrows()
    {
        byte[] fyi = { 3, 0, 0, 0, (byte)MediaPacketType.ControlFyiCommand, 0, 7, 8, 9 };
        MediaPacket pkt = MediaPacket.Parse(new MemoryStream(fyi), 3);

        Assert.Equal(MediaPacketType.ControlFyiCommand, pkt.PacketType);
        Assert.Equal(fyi, Bytes(pkt));
        Assert.Throws<EndOfStreamException>(() => MediaPacket.Parse(new MemoryStream(fyi, 0, 8), 3));
    }
}
}
