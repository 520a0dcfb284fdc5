namespace BrideNor.iOS.Remote
{
  using System.Runtime.CompilerServices;
  using Foundation;
  using ReplayKit;

  /// <summary>
  /// Movie clip handler.
  /// </summary>
  [Register("MovieClipHandler")]
  public sealed class MovieClipHandler : RPBroadcastMP4ClipHandler
  {
    /// <summary>
    /// Processes the MP4 clip.
    /// </summary>
    /// <param name="mp4ClipUrl">The clip URL.</param>
    /// <param name="setupInfo">The setup info.</param>
    /// <param name="finished">Whether the broadcast finished.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public sealed override void ProcessMP4Clip(NSUrl mp4ClipUrl, NSDictionary<NSString, NSObject> setupInfo, bool finished)
    {
    }

    /// <summary>
    /// Handles the received response.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="response">The response.</param>
    /// <param name="error">The error.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnResponseReceived(NSData data, NSUrlResponse response, NSError error)
    {
    }
  }
}
