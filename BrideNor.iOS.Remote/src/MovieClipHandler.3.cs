using System.Runtime.CompilerServices;
using Foundation;
using ReplayKit;

namespace BrideNor.iOS.Remote
{
    [Register("MovieClipHandler")]
    public class MovieClipHandler : RPBroadcastMP4ClipHandler
    {
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProcessMP4Clip(NSUrl mp4ClipURL, NSDictionary<NSString, NSObject> setupInfo, bool finished)
        {
            return;
        }
    }
}
