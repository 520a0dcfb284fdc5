// Stand-in for the device's screen and encoder: android.media.projection (MediaProjectionManager,
// MediaProjection), android.hardware.display.VirtualDisplay, android.media (MediaCodec, MediaFormat,
// MediaCodecInfo), android.view (window manager, display, surface) and DisplayMetrics. Plain: the
// stand-in screen is 1080x2340, 440 dpi, portrait. A started encoder puts out what an H.264 encoder
// does, without encoding anything: the output format change (csd-0 SPS with width and height as
// 16-bit big-endian, csd-1 PPS, each after a start code), a codec-config buffer, then frames at the
// configured frame rate as time passes, each one NAL unit after a start code (type 5 for a key
// frame, every i-frame-interval seconds from the first, else 1) of bitrate / 8 / frame rate bytes;
// it ends its stream when the input is signalled to end, as a real encoder does.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Hardware.Display;
using Android.OS;
using Android.Views;

namespace Android.Media.Projection
{
    public sealed class MediaProjectionManager : Java.Lang.Object
    {
        // The action of the system's consent dialog (answered by AndroidStandIn.AndroidSystem).
        internal const string CaptureAction = "android.media.projection.action.REQUEST_CAPTURE";

        internal MediaProjectionManager() { }

        public Intent CreateScreenCaptureIntent() => new Intent(CaptureAction);

        // A projection only for the intent that the consent dialog returned with Ok.
        public MediaProjection GetMediaProjection(int resultCode, Intent resultData)
        {
            return resultCode == (int)Result.Ok && resultData != null && resultData.CaptureConsentGranted ? new MediaProjection() : null;
        }
    }

    public sealed class MediaProjection : Java.Lang.Object
    {
        readonly List<(Callback Callback, Handler Handler)> callbacks = new List<(Callback, Handler)>();
        bool stopped;

        internal MediaProjection() { }

        public void RegisterCallback(Callback callback, Handler handler) { callbacks.Add((callback, handler ?? new Handler(Looper.MainLooper))); }

        public VirtualDisplay CreateVirtualDisplay(string name, int width, int height, int dpi, DisplayFlags flags, Surface surface, object callback, Handler handler)
        {
            if (stopped) throw new Java.Lang.IllegalStateException("MediaProjection has been stopped");
            return new VirtualDisplay { Surface = surface };
        }

        // Ends the capture; registered callbacks get OnStop.
        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            foreach (var (callback, handler) in callbacks) handler.Post(callback.OnStop);
        }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual void OnStop() { }
        }
    }
}

namespace Android.Hardware.Display
{
    [Flags]
    public enum DisplayFlags { None = 0 }

    public sealed class VirtualDisplay : Java.Lang.Object
    {
        // The displays whose screen goes to a surface (AndroidSystem.Capturing).
        internal static readonly HashSet<VirtualDisplay> Showing = new HashSet<VirtualDisplay>();
        Surface surface;

        internal VirtualDisplay() { }

        public Surface Surface
        {
            get => surface;
            set { surface = value; lock (Showing) { if (value != null) Showing.Add(this); else Showing.Remove(this); } }
        }

        public void Resize(int width, int height, int densityDpi) { }

        public void Release() => Surface = null;
    }
}

namespace Android.Views
{
    public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }

    public interface IWindowManager : IDisposable
    {
        Display DefaultDisplay { get; }
    }

    sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public sealed class Display : Java.Lang.Object
    {
        internal Display() { }

        public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;

        public void GetMetrics(Android.Util.DisplayMetrics outMetrics) { outMetrics.WidthPixels = 1080; outMetrics.HeightPixels = 2340; outMetrics.DensityDpi = 440; }
    }

    public sealed class Surface : Java.Lang.Object
    {
        internal Surface() { }

        public void Release() { }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public int DensityDpi { get; set; }
    }
}

namespace Android.Media
{
    public enum MediaCodecConfigFlags { None = 0, Encode = 1 }

    [Flags]
    public enum MediaCodecBufferFlags { None = 0, KeyFrame = 1, CodecConfig = 2, EndOfStream = 4 }

    public enum MediaCodecInfoState { OutputFormatChanged = -2, TryAgainLater = -1 }

    public enum MediaCodecCapabilities { Formatsurface = 0x7F000789 }

    public sealed class MediaFormat : Java.Lang.Object
    {
        public const string MimetypeVideoAvc = "video/avc";
        public const string KeyBitRate = "bitrate";
        public const string KeyColorFormat = "color-format";
        public const string KeyFrameRate = "frame-rate";
        public const string KeyIFrameInterval = "i-frame-interval";

        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static MediaFormat CreateVideoFormat(string mime, int width, int height)
        {
            var format = new MediaFormat();
            format.values["mime"] = mime;
            format.values["width"] = width;
            format.values["height"] = height;
            return format;
        }

        public void SetInteger(string name, int value) => values[name] = value;

        public void SetLong(string name, long value) => values[name] = value;

        internal int Integer(string name) => values.TryGetValue(name, out var v) && v is int i ? i : 0;

        internal void SetBytes(string name, byte[] value) => values[name] = value;

        public Java.Nio.ByteBuffer GetByteBuffer(string name) => values.TryGetValue(name, out var v) && v is byte[] b ? new Java.Nio.ByteBuffer(b) : null;
    }

    public sealed class MediaCodecInfo : Java.Lang.Object
    {
        readonly string mime;

        internal MediaCodecInfo(string mime) { this.mime = mime; }

        public string[] GetSupportedTypes() => new[] { mime };

        public CodecCapabilities GetCapabilitiesForType(string type) => new CodecCapabilities { MimeType = type };

        public sealed class CodecCapabilities : Java.Lang.Object
        {
            public string MimeType { get; internal set; }
            public CodecProfileLevel[] ProfileLevels { get; } = new CodecProfileLevel[0];
        }

        public sealed class CodecProfileLevel : Java.Lang.Object
        {
            public int Profile { get; set; }
            public int Level { get; set; }
        }
    }

    public sealed class MediaCodec : Java.Lang.Object
    {
        readonly string mime;
        MediaFormat format;
        bool configured, started, endSignalled, endSent, formatSent, configSent;
        long framesOut;
        byte[] output = new byte[0];
        System.Diagnostics.Stopwatch clock;

        MediaCodec(string mime) { this.mime = mime; }

        public static MediaCodec CreateEncoderByType(string type) => new MediaCodec(type);

        public MediaFormat OutputFormat => format;

        public MediaCodecInfo CodecInfo => new MediaCodecInfo(mime);

        public void Configure(MediaFormat format, Surface surface, object crypto, MediaCodecConfigFlags flags)
        {
            if (started) throw new Java.Lang.IllegalStateException("configure in Executing state");
            this.format = format;
            configured = true;
        }

        public Surface CreateInputSurface()
        {
            if (!configured || started) throw new Java.Lang.IllegalStateException("createInputSurface must follow configure");
            return new Surface();
        }

        public void Start()
        {
            if (!configured) throw new Java.Lang.IllegalStateException("start before configure");
            started = true;
            endSignalled = endSent = formatSent = configSent = false;
            framesOut = 0;
            clock = System.Diagnostics.Stopwatch.StartNew();
        }

        public void Stop() => started = configured = false;

        public void Release() => started = configured = false;

        public void SignalEndOfInputStream()
        {
            CheckStarted();
            endSignalled = true;
        }

        public int DequeueOutputBuffer(BufferInfo info, long timeoutUs)
        {
            CheckStarted();
            int width = format.Integer("width"), height = format.Integer("height"), rate = Math.Max(1, format.Integer(MediaFormat.KeyFrameRate));
            byte[] sps = { 0, 0, 0, 1, 0x67, 0x42, 0x00, 0x1F, (byte)(width >> 8), (byte)width, (byte)(height >> 8), (byte)height }, pps = { 0, 0, 0, 1, 0x68, 0xCE, 0x3C, 0x80 };
            if (!formatSent && !endSignalled)
            {
                formatSent = true;
                format.SetBytes("csd-0", sps);
                format.SetBytes("csd-1", pps);
                return (int)MediaCodecInfoState.OutputFormatChanged;
            }
            MediaCodecBufferFlags flags;
            if (endSignalled)
            {
                if (endSent) return (int)MediaCodecInfoState.TryAgainLater;
                endSent = true;
                (output, flags) = (new byte[0], MediaCodecBufferFlags.EndOfStream);
            }
            else if (!configSent)
            {
                configSent = true;
                (output, flags) = ([.. sps, .. pps], MediaCodecBufferFlags.CodecConfig);
            }
            else
            {
                if (framesOut > clock.ElapsedMilliseconds * rate / 1000) return (int)MediaCodecInfoState.TryAgainLater;
                bool key = framesOut % (rate * Math.Max(1, format.Integer(MediaFormat.KeyIFrameInterval))) == 0;
                output = new byte[Math.Max(5, format.Integer(MediaFormat.KeyBitRate) / 8 / rate)];
                output[3] = 1;
                output[4] = (byte)(key ? 0x65 : 0x41);
                flags = key ? MediaCodecBufferFlags.KeyFrame : MediaCodecBufferFlags.None;
                framesOut++;
            }
            info.Offset = 0;
            info.Size = output.Length;
            info.PresentationTimeUs = Math.Max(0, framesOut - 1) * 1000000 / rate;
            info.Flags = flags;
            return 0;
        }

        public Java.Nio.ByteBuffer GetOutputBuffer(int index)
        {
            CheckStarted();
            return new Java.Nio.ByteBuffer(output);
        }

        public void ReleaseOutputBuffer(int index, bool render) => CheckStarted();

        void CheckStarted() { if (!started) throw new Java.Lang.IllegalStateException("MediaCodec is not executing"); }

        public sealed class BufferInfo : Java.Lang.Object
        {
            public int Offset { get; set; }
            public int Size { get; set; }
            public long PresentationTimeUs { get; set; }
            public MediaCodecBufferFlags Flags { get; set; }
        }
    }
}
