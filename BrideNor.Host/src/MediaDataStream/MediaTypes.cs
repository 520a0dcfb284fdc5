namespace Proxy.Mono.Common.MediaDataStream
{
    public enum MediaType : ushort
    {
        Video,
    }

    public enum CodecID : ushort
    {
        H264,
    }

    /// <summary>
    /// 013 passes 0 for the pixel format of its H.264 stream and logs it as YUV420p.
    /// </summary>
    public enum CodecPixelFormat : ushort
    {
        YUV420p = 0,
    }

    public enum VideoOrientation : ushort
    {
        Landscape,
    }
}
