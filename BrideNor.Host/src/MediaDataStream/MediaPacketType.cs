namespace Proxy.Mono.Common.MediaDataStream
{
    /// <summary>
    /// The packet types of the media data stream: the host sends the video and error packets, the
    /// viewer sends the ControlFyi* ones.
    /// </summary>
    public enum MediaPacketType : ushort
    {
        VideoDescriptor = 1,
        VideoData = 2,
        VideoDataBatch = 3,
        MediaError = 4,
        ControlFyiDisplaySize = 16,
        ControlFyiEmulatePress = 17,
        ControlFyiCommand = 18,
        ControlFyiReportHostContentOrientation = 19,
    }
}
