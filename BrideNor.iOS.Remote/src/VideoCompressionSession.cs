namespace BrideNor.iOS.Remote
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using CoreFoundation;
  using CoreMedia;
  using CoreVideo;
  using Foundation;
  using BrideNor.Host;
  using Proxy.Mono.Common;
  using Proxy.Mono.Common.MediaDataStream;
  using Proxy.Mono.Utility.PrxLog;
  using VideoToolbox;

  /// <summary>
  /// Video descriptor event arguments.
  /// </summary>
  public sealed class VideoDescriptorEventArgs : EventArgs
  {
    /// <summary>
    /// The video descriptor.
    /// </summary>
    private PacketVideoDescriptor videoDescriptor;

    /// <summary>
    /// Initializes a new instance of the <see cref="BrideNor.iOS.Remote.VideoDescriptorEventArgs"/> class.
    /// </summary>
    /// <param name="descriptor">The video descriptor.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public VideoDescriptorEventArgs(PacketVideoDescriptor descriptor)
    {
      VideoDescriptor = descriptor;
    }

    /// <summary>
    /// Sets the video descriptor.
    /// </summary>
    /// <value>The video descriptor.</value>
    public PacketVideoDescriptor VideoDescriptor
    {
      get => videoDescriptor;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set
      {
        // Private setter, so the descriptor can only be assigned from inside this class.
        videoDescriptor = value;
      }
    }
  }

  /// <summary>
  /// Video data event args.
  /// </summary>
  public sealed class VideoDataEventArgs : EventArgs
  {
    /// <summary>
    /// The video data.
    /// </summary>
    private PacketVideoData videoData;

    /// <summary>
    /// Sets the video data.
    /// </summary>
    /// <value>The video data.</value>
    public PacketVideoData VideoData
    {
      get => videoData;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        videoData = value;
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BrideNor.iOS.Remote.VideoDataEventArgs"/> class.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public VideoDataEventArgs()
    {
    }
  }

  /// <summary>
  /// Video compression session.
  /// </summary>
  internal sealed class VideoCompressionSession
  {
    /// <summary>
    /// The video descriptor handlers.
    /// </summary>
    private EventHandler<VideoDescriptorEventArgs> gotVideoDescriptor;

    /// <summary>
    /// The video data handlers.
    /// </summary>
    private EventHandler<VideoDataEventArgs> gotVideoData;

    /// <summary>
    /// The frame data.
    /// </summary>
    private byte[] frameData;

    /// <summary>
    /// The instance logger.
    /// </summary>
    private InstanceLogger instanceLogger;

    /// <summary>
    /// The NAL header.
    /// </summary>
    private readonly byte[] NALHeader;

    /// <summary>
    /// The video settings.
    /// </summary>
    private VideoSettings videoSettings;

    /// <summary>
    /// Whether to wait for a key frame.
    /// </summary>
    private bool waitForKeyFrame;

    /// <summary>
    /// Whether to send the video descriptor.
    /// </summary>
    private bool sendVideoDescriptor;

    /// <summary>
    /// The video session.
    /// </summary>
    private VTCompressionSession videoSession;

    /// <summary>
    /// The current video descriptor.
    /// </summary>
    private PacketVideoDescriptor currentVideoDescriptor;

    /// <summary>
    /// The cached video data event arguments.
    /// </summary>
    private VideoDataEventArgs cachedVideoDataEventArgs;

    /// <summary>
    /// Gets the got video descriptor.
    /// </summary>
    public event EventHandler<VideoDescriptorEventArgs> GotVideoDescriptor
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      add
      {
        // The handler is combined in only when it differs from the current delegate, so adding the
        // same lone handler twice is a no-op rather than a double subscription. A successful add
        // re-arms the descriptor send so a new subscriber first receives the stream description.
        if ((gotVideoDescriptor != value) && (gotVideoDescriptor += value) != null)
        {
          SendVideoDescriptor = true;
        }
      }
      [MethodImpl(MethodImplOptions.NoInlining)]
      remove
      {
        // Removing any handler clears the send flag even if other handlers remain subscribed, so
        // they receive no new descriptor until another add sets it again.
        gotVideoDescriptor -= value;
        SendVideoDescriptor = false;
      }
    }

    /// <summary>
    /// Gets the got video data.
    /// </summary>
    public event EventHandler<VideoDataEventArgs> GotVideoData
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      add
      {
        // Reference equality on the whole delegate only catches a repeat of the sole current
        // subscriber; adding a handler already present inside a multicast list still combines it a
        // second time.
        if (gotVideoData == value)
        {
          return;
        }

        gotVideoData += value;
        if (gotVideoData != null)
        {
          // A new data subscriber is made to wait for a key frame, since encoded frames that
          // depend on earlier frames cannot be decoded by a receiver that joins mid-stream.
          WaitForKeyFrame = true;
        }
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      remove
      {
        // Removal leaves the key-frame wait flag untouched; only an add sets it.
        gotVideoData -= value;
      }
    }

    /// <summary>
    /// Sets the video settings.
    /// </summary>
    /// <value>The video settings.</value>
    private VideoSettings VideoSettings
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        // Plain setter with no validation; null is stored as given.
        videoSettings = value;
      }
    }

    /// <summary>
    /// Sets a value indicating whether this <see cref="BrideNor.iOS.Remote.VideoCompressionSession"/> waits for key frame.
    /// </summary>
    /// <value><c>true</c> if wait for key frame; otherwise, <c>false</c>.</value>
    private bool WaitForKeyFrame
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        waitForKeyFrame = value;
      }
    }

    /// <summary>
    /// Sets a value indicating whether this <see cref="BrideNor.iOS.Remote.VideoCompressionSession"/> sends video descriptor.
    /// </summary>
    /// <value><c>true</c> if send video descriptor; otherwise, <c>false</c>.</value>
    private bool SendVideoDescriptor
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        sendVideoDescriptor = value;
      }
    }

    /// <summary>
    /// Sets the video session.
    /// </summary>
    /// <value>The video session.</value>
    private VTCompressionSession VideoSession
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        // Storing a new session only replaces the reference and does not invalidate or release the
        // previous one.
        videoSession = value;
      }
    }

    /// <summary>
    /// Sets the current video descriptor.
    /// </summary>
    /// <value>The current video descriptor.</value>
    private PacketVideoDescriptor CurrentVideoDescriptor
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        // Overwrites the stored descriptor with no comparison to the previous value.
        currentVideoDescriptor = value;
      }
    }

    /// <summary>
    /// Sets the cached video event arguments.
    /// </summary>
    /// <value>The cached video event arguments.</value>
    private VideoDataEventArgs CachedVideoDataEventArgs
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        // Holds one argument object that can be reused across data events instead of allocating
        // one per frame.
        cachedVideoDataEventArgs = value;
      }
    }

    /// <summary>
    /// Retains a Core Foundation object.
    /// </summary>
    /// <returns>The retained object.</returns>
    /// <param name="p0">The object handle.</param>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRetain")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static extern nint CFRetain(nint p0);
    
    /// <summary>
    /// Initializes a new instance of the <see cref="BrideNor.iOS.Remote.VideoCompressionSession"/> class.
    /// </summary>
    /// <param name="settings">The video settings.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public VideoCompressionSession(VideoSettings settings)
    {
      NALHeader = new byte[] { 0, 0, 0, 1 };
      VideoSettings = settings;
      Reset(true);
    }

    /// <summary>
    /// Resets the session.
    /// </summary>
    /// <param name="force">The reset flag.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset(bool force)
    {
      // The next frame is a key frame with the stream's descriptor; a forced reset also starts a
      // new encoder session.
      if (force)
      {
        CompleteCurrentSession(true);
      }

      WaitForKeyFrame = true;
      SendVideoDescriptor = true;
    }

    /// <summary>
    /// Processes the video buffer.
    /// </summary>
    /// <param name="sampleBuffer">The sample buffer.</param>
    /// <param name="orientation">The video orientation.</param>
    /// <param name="presentationTime">The presentation time.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessVideoBuffer(CMSampleBuffer sampleBuffer, VideoOrientation orientation, CMTime presentationTime)
    {
      if (sampleBuffer?.GetImageBuffer() is not CVPixelBuffer pixels)
      {
        return;
      }

      // A new screen size needs a new session, whose descriptor is then sent.
      if (currentVideoDescriptor != null && (currentVideoDescriptor.Width != (int)pixels.Width || currentVideoDescriptor.Height != (int)pixels.Height))
      {
        Reset(true);
      }

      if (videoSession == null)
      {
        VideoSession = VTCompressionSession.Create((int)pixels.Width, (int)pixels.Height, CMVideoCodecType.H264, VideoOutputCallback);
        if (videoSession == null)
        {
          Log.WriteError(DBG.BRIDENOR, "ProcessVideoBuffer Can't create a compression session for {0}x{1}", pixels.Width, pixels.Height);
          return;
        }

        videoSession.SetCompressionProperties(new VTCompressionProperties
        {
          AverageBitRate = VideoSettingsConversions.VideoBitrateToValue(videoSettings.Bitrate),
          ExpectedFrameRate = videoSettings.FrameRate,
          MaxKeyFrameInterval = videoSettings.FrameRate * 10,
          RealTime = true,
        });
        videoSession.PrepareToEncodeFrames();
      }

      // The orientation travels with the frame to the output callback.
      var options = new VTEncodeFrameOptions { ForceKeyFrame = waitForKeyFrame };
      VTStatus status = videoSession.EncodeFrame(pixels, presentationTime, sampleBuffer.Duration, options.Dictionary, (nint)orientation, out VTEncodeInfoFlags flags);
      if (status != VTStatus.Ok)
      {
        Log.WriteError(DBG.BRIDENOR, "ProcessVideoBuffer EncodeFrame failed: {0}", status);
      }
    }

    /// <summary>
    /// Completes the current session.
    /// </summary>
    /// <param name="invalidate">The completion flag.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CompleteCurrentSession(bool invalidate)
    {
      if (videoSession == null)
      {
        return;
      }

      videoSession.CompleteFrames(CMTime.Invalid);
      if (invalidate)
      {
        videoSession.Invalidate();
        videoSession.Dispose();
        VideoSession = null;
        CurrentVideoDescriptor = null;
      }
    }

    /// <summary>
    /// Video output callback.
    /// </summary>
    /// <param name="sourceFrame">The source frame.</param>
    /// <param name="status">The status.</param>
    /// <param name="flags">The encode info flags.</param>
    /// <param name="buffer">The encoded sample buffer.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void VideoOutputCallback(nint sourceFrame, VTStatus status, VTEncodeInfoFlags flags, CMSampleBuffer buffer)
    {
      if (status != VTStatus.Ok || buffer == null || (flags & VTEncodeInfoFlags.FrameDropped) != 0)
      {
        Log.WriteError(DBG.BRIDENOR, "VideoOutputCallback No frame: {0} {1}", status, flags);
        return;
      }

      bool keyFrame = buffer.GetSampleAttachments(false)?[0]?.NotSync != true;
      if (waitForKeyFrame && !keyFrame)
      {
        return;
      }

      if (keyFrame && (sendVideoDescriptor || currentVideoDescriptor == null))
      {
        // The parameter sets go out as the Android encoder gives them: with a start code.
        CMVideoFormatDescription format = buffer.GetVideoFormatDescription();
        byte[] sps = format.GetH264ParameterSet(0, out nuint count, out int headerLength, out CMFormatDescriptionError error);
        byte[] pps = format.GetH264ParameterSet(1, out count, out headerLength, out error);
        if (sps == null || pps == null)
        {
          Log.WriteError(DBG.BRIDENOR, "VideoOutputCallback No parameter sets: {0}", error);
          return;
        }

        CurrentVideoDescriptor = new PacketVideoDescriptor(MediaType.Video, 0, CodecPixelFormat.YUV420p, 0, 0,
          format.Dimensions.Width, format.Dimensions.Height, (VideoOrientation)sourceFrame, videoSettings.FrameRate, CodecID.H264,
          [.. NALHeader, .. sps], [.. NALHeader, .. pps]);
        SendVideoDescriptor = false;
        gotVideoDescriptor?.Invoke(this, new VideoDescriptorEventArgs(currentVideoDescriptor));
      }

      WaitForKeyFrame = false;
      ProcessFrame(buffer);
    }

    /// <summary>
    /// Processes the frame.
    /// </summary>
    /// <param name="buffer">The encoded sample buffer.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessFrame(CMSampleBuffer buffer)
    {
      CMBlockBuffer block = buffer.GetDataBuffer();
      frameData = new byte[(int)block.DataLength];
      if (block.CopyDataBytes(0, block.DataLength, frameData) != CMBlockBufferError.None)
      {
        return;
      }

      // The encoder's NAL units carry 4-byte lengths; the stream carries start codes instead.
      for (int offset = 0; offset + 4 <= frameData.Length;)
      {
        int length = (frameData[offset] << 24) | (frameData[offset + 1] << 16) | (frameData[offset + 2] << 8) | frameData[offset + 3];
        NALHeader.CopyTo(frameData, offset);
        offset += 4 + length;
      }

      bool keyFrame = buffer.GetSampleAttachments(false)?[0]?.NotSync != true;
      CMTime time = buffer.PresentationTimeStamp;
      long presentationTimeUs = time.IsInvalid ? 0 : time.Value * 1000000 / time.TimeScale;
      CachedVideoDataEventArgs = cachedVideoDataEventArgs ?? new VideoDataEventArgs();
      cachedVideoDataEventArgs.VideoData = new PacketVideoData(0, keyFrame ? PacketVideoData.MediaFlags.KeyFrame : 0, presentationTimeUs, 0, frameData);
      gotVideoData?.Invoke(this, cachedVideoDataEventArgs);
    }

    /// <summary>
    /// Gets the log.
    /// </summary>
    /// <value>The log.</value>
    private InstanceLogger Log
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        // The logger is built lazily on first use and then cached, so it captures whatever
        // DebugLogger.Log holds at that moment; a later change to DebugLogger.Log does not reach
        // an instance that has already logged.
        return instanceLogger ?? (instanceLogger = new InstanceLogger(DebugLogger.Log, this));
      }
    }
  }
}
