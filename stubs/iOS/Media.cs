// Stand-in for CoreVideo, CoreMedia and VideoToolbox: the device's capture buffers and its video
// encoder, plain. A CVPixelBuffer is unmanaged memory laid out per plane (32BGRA: one plane of
// width*4 bytes a row; 420YpCbCr8BiPlanar: a luma plane and a half-height interleaved chroma plane,
// width bytes a row). VTCompressionSession "encodes" H.264-shaped output without compressing: each
// frame becomes one AVCC-framed NAL unit (4-byte big-endian length, type 5 for a key frame and 1
// otherwise) carrying the frame's plane bytes; the format description's parameter sets are an SPS
// (0x67, baseline profile, level 3.1, then width and height as 16-bit big-endian) and a PPS.
// Key frames: the first frame, every MaxKeyFrameInterval-th frame and forced ones. The output
// handler is called on the encoding thread before EncodeFrame returns. IOSSystem.Compressing tells
// whether a session is open (created and not yet invalidated).
using System;
using System.IO;
using System.Runtime.InteropServices;
using CoreMedia;
using CoreVideo;
using Foundation;

namespace CoreVideo
{
    public enum CVPixelFormatType : uint { CV32BGRA = 0x42475241, CV420YpCbCr8BiPlanarFullRange = 0x34323066 }

    [Flags]
    public enum CVPixelBufferLock : ulong { None = 0, ReadOnly = 1 }

    public enum CVReturn { Success = 0 }

    public class CVImageBuffer : NSObject
    {
    }

    public unsafe class CVPixelBuffer : CVImageBuffer
    {
        readonly IntPtr[] planes;
        readonly nint[] rowBytes, rows;

        public CVPixelBuffer(nint width, nint height, CVPixelFormatType pixelFormatType)
        {
            Width = width;
            Height = height;
            PixelFormatType = pixelFormatType;
            bool bgra = pixelFormatType == CVPixelFormatType.CV32BGRA;
            rowBytes = bgra ? new[] { width * 4 } : new[] { width, (width + 1) / 2 * 2 };
            rows = bgra ? new[] { height } : new[] { height, (height + 1) / 2 };
            planes = new IntPtr[rows.Length];
            for (int i = 0; i < planes.Length; i++)
                planes[i] = (IntPtr)NativeMemory.AllocZeroed((nuint)(rowBytes[i] * rows[i]));
        }

        ~CVPixelBuffer() { Dispose(false); }

        public nint Width { get; }
        public nint Height { get; }
        public CVPixelFormatType PixelFormatType { get; }
        public bool IsPlanar => planes.Length > 1;
        public nint PlaneCount => IsPlanar ? planes.Length : 0;
        public IntPtr BaseAddress => planes[0];
        public nint BytesPerRow => rowBytes[0];

        public IntPtr GetBaseAddress(nint planeIndex) => planes[planeIndex];
        public nint GetBytesPerRowOfPlane(nint planeIndex) => rowBytes[planeIndex];
        public nint GetHeightOfPlane(nint planeIndex) => rows[planeIndex];

        public CVReturn Lock(CVPixelBufferLock lockFlags) => CVReturn.Success;
        public CVReturn Unlock(CVPixelBufferLock unlockFlags) => CVReturn.Success;

        protected override void Dispose(bool disposing)
        {
            for (int i = 0; i < planes.Length; i++)
            {
                NativeMemory.Free((void*)planes[i]);
                planes[i] = IntPtr.Zero;
            }
        }

        internal byte[] PlaneBytes()
        {
            var all = new MemoryStream();
            for (int i = 0; i < planes.Length; i++)
                all.Write(new ReadOnlySpan<byte>((void*)planes[i], (int)(rowBytes[i] * rows[i])));
            return all.ToArray();
        }
    }
}

namespace CoreMedia
{
    public enum CMVideoCodecType : uint { H264 = 0x61766331 }
    public enum CMSampleBufferError { None = 0 }
    public enum CMFormatDescriptionError { None = 0, InvalidParameter = -12710 }
    public enum CMBlockBufferError { None = 0, BadLengthParameter = -12704 }

    public struct CMTime
    {
        public static readonly CMTime Invalid = default;
        public static readonly CMTime Zero = new CMTime(0, 1);

        public CMTime(long value, int timescale) { Value = value; TimeScale = timescale; }

        public long Value;
        public int TimeScale;
        public bool IsInvalid => TimeScale == 0;
        public double Seconds => IsInvalid ? double.NaN : (double)Value / TimeScale;
    }

    public struct CMSampleTimingInfo
    {
        public CMTime Duration;
        public CMTime PresentationTimeStamp;
        public CMTime DecodeTimeStamp;
    }

    public struct CMVideoDimensions
    {
        public int Width;
        public int Height;
    }

    public class CMFormatDescription : NSObject
    {
    }

    public class CMVideoFormatDescription : CMFormatDescription
    {
        internal byte[][] ParameterSets = Array.Empty<byte[]>();

        public CMVideoDimensions Dimensions { get; internal set; }

        public static CMVideoFormatDescription CreateForImageBuffer(CVImageBuffer imageBuffer, out CMFormatDescriptionError error)
        {
            error = imageBuffer is CVPixelBuffer ? CMFormatDescriptionError.None : CMFormatDescriptionError.InvalidParameter;
            return imageBuffer is CVPixelBuffer p ? new CMVideoFormatDescription { Dimensions = new CMVideoDimensions { Width = (int)p.Width, Height = (int)p.Height } } : null;
        }

        public byte[] GetH264ParameterSet(nuint index, out nuint parameterSetCount, out int nalUnitHeaderLength, out CMFormatDescriptionError error)
        {
            parameterSetCount = (nuint)ParameterSets.Length;
            nalUnitHeaderLength = 4;
            error = index < parameterSetCount ? CMFormatDescriptionError.None : CMFormatDescriptionError.InvalidParameter;
            return index < parameterSetCount ? (byte[])ParameterSets[index].Clone() : null;
        }
    }

    public class CMBlockBuffer : NSObject
    {
        internal byte[] Data;

        public nuint DataLength => (nuint)Data.Length;

        public CMBlockBufferError CopyDataBytes(nuint offset, nuint dataLength, byte[] destination)
        {
            if (offset + dataLength > DataLength || dataLength > (nuint)destination.Length) return CMBlockBufferError.BadLengthParameter;
            Array.Copy(Data, (long)offset, destination, 0, (long)dataLength);
            return CMBlockBufferError.None;
        }
    }

    public class CMSampleBufferAttachmentSettings
    {
        public bool? NotSync { get; set; }
    }

    public class CMSampleBuffer : NSObject
    {
        internal CVImageBuffer ImageBuffer;
        internal CMBlockBuffer DataBuffer;
        internal CMVideoFormatDescription Format;
        internal CMSampleTimingInfo Timing;
        internal bool? NotSync;

        public static CMSampleBuffer CreateForImageBuffer(CVImageBuffer imageBuffer, bool dataReady, CMVideoFormatDescription formatDescription, CMSampleTimingInfo sampleTiming, out CMSampleBufferError error)
        {
            error = CMSampleBufferError.None;
            return new CMSampleBuffer { ImageBuffer = imageBuffer, Format = formatDescription, Timing = sampleTiming };
        }

        public CMTime PresentationTimeStamp => Timing.PresentationTimeStamp;
        public CMTime Duration => Timing.Duration;

        public CVImageBuffer GetImageBuffer() => ImageBuffer;
        public CMBlockBuffer GetDataBuffer() => DataBuffer;
        public CMVideoFormatDescription GetVideoFormatDescription() => Format;

        public CMSampleBufferAttachmentSettings[] GetSampleAttachments(bool createIfNecessary) =>
            new[] { new CMSampleBufferAttachmentSettings { NotSync = NotSync } };
    }
}

namespace VideoToolbox
{
    public enum VTStatus { Ok = 0, Parameter = -12902 }

    [Flags]
    public enum VTEncodeInfoFlags : uint { Asynchronous = 1, FrameDropped = 2 }

    public class VTCompressionProperties
    {
        public int? AverageBitRate { get; set; }
        public double? ExpectedFrameRate { get; set; }
        public int? MaxKeyFrameInterval { get; set; }
        public bool? RealTime { get; set; }
    }

    public class VTEncodeFrameOptions
    {
        internal static readonly NSString ForceKeyFrameKey = new NSString("ForceKeyFrame");

        public bool? ForceKeyFrame { get; set; }

        public NSDictionary Dictionary => ForceKeyFrame == null ? new NSDictionary() : NSDictionary.FromObjectAndKey(new NSNumber(ForceKeyFrame.Value), ForceKeyFrameKey);
    }

    public class VTCompressionSession : NSObject
    {
        public delegate void VTCompressionOutputHandler(IntPtr sourceFrame, VTStatus status, VTEncodeInfoFlags flags, CMSampleBuffer buffer);

        readonly int width, height;
        readonly VTCompressionOutputHandler output;
        VTCompressionProperties properties = new VTCompressionProperties();
        long frameCount;
        bool invalid;
        internal static int Open;

        VTCompressionSession(int width, int height, VTCompressionOutputHandler output)
        {
            this.width = width;
            this.height = height;
            this.output = output;
            System.Threading.Interlocked.Increment(ref Open);
        }

        public static VTCompressionSession Create(int width, int height, CMVideoCodecType codecType, VTCompressionOutputHandler compressionOutputHandler) =>
            width > 0 && height > 0 && codecType == CMVideoCodecType.H264 ? new VTCompressionSession(width, height, compressionOutputHandler) : null;

        public VTStatus SetCompressionProperties(VTCompressionProperties options)
        {
            properties = options ?? throw new ArgumentNullException(nameof(options));
            return invalid ? VTStatus.Parameter : VTStatus.Ok;
        }

        public VTStatus PrepareToEncodeFrames() => invalid ? VTStatus.Parameter : VTStatus.Ok;

        public VTStatus EncodeFrame(CVImageBuffer imageBuffer, CMTime presentationTimestamp, CMTime duration, NSDictionary frameProperties, IntPtr sourceFrame, out VTEncodeInfoFlags infoFlags)
        {
            infoFlags = 0;
            if (invalid || imageBuffer is not CVPixelBuffer pixels) return VTStatus.Parameter;
            int interval = properties.MaxKeyFrameInterval ?? 0;
            bool key = frameCount == 0 || (interval > 0 && frameCount % interval == 0)
                || (frameProperties?[VTEncodeFrameOptions.ForceKeyFrameKey] as NSNumber)?.BoolValue == true;
            frameCount++;

            byte[] body = pixels.PlaneBytes();
            var nal = new byte[5 + body.Length];
            int length = body.Length + 1;
            nal[0] = (byte)(length >> 24); nal[1] = (byte)(length >> 16); nal[2] = (byte)(length >> 8); nal[3] = (byte)length;
            nal[4] = (byte)(key ? 0x65 : 0x41);
            body.CopyTo(nal, 5);
            var format = new CMVideoFormatDescription
            {
                Dimensions = new CMVideoDimensions { Width = width, Height = height },
                ParameterSets = new[]
                {
                    new byte[] { 0x67, 0x42, 0x00, 0x1F, (byte)(width >> 8), (byte)width, (byte)(height >> 8), (byte)height },
                    new byte[] { 0x68, 0xCE, 0x3C, 0x80 },
                },
            };
            var sample = new CMSampleBuffer
            {
                DataBuffer = new CMBlockBuffer { Data = nal },
                Format = format,
                Timing = new CMSampleTimingInfo { PresentationTimeStamp = presentationTimestamp, Duration = duration, DecodeTimeStamp = presentationTimestamp },
                NotSync = key ? null : true,
            };
            output(sourceFrame, VTStatus.Ok, 0, sample);
            return VTStatus.Ok;
        }

        public VTStatus CompleteFrames(CMTime completeUntilPresentationTimeStamp) => invalid ? VTStatus.Parameter : VTStatus.Ok;

        public void Invalidate()
        {
            if (!invalid) System.Threading.Interlocked.Decrement(ref Open);
            invalid = true;
        }

        protected override void Dispose(bool disposing) => Invalidate();
    }
}
