using UIKit;
using ReplayKit;
using Foundation;
using CoreGraphics;

namespace BrideNor.iOS.RemoteUI
{
    [Register("BroadcastViewController")]
    public partial class BroadcastViewController : UIViewController
    {
        [Export("userDidFinishSetup")]
        public void UserDidFinishSetup()
        {
            // when the user finished configuration in his user interface we call this method
            // we need to call the completionhandler with no error to signal the Broadcasting Extension to start the broadcast
            // we should also pass a ReplayKit.RPBroadcastConfiguration to signal the Extension some info like UI update frequency etc (our Broadcasting extension does not provide any config options)
            var broadcastConfiguration = new RPBroadcastConfiguration();

            ExtensionContext.CompleteRequest(null, broadcastConfiguration, null);
        }

        [Export("userDidCancelSetup")]
        public void UserDidCancelSetup()
        {
            // when the user cancelled configuration in his user interface we call this method
            // we need to call the completionhandler with a NSError to signal the Broadcasting Extension to cancel
            NSError error = new NSError(new NSString("BroadcastSetupCancelDomain"), -1, null);
            ExtensionContext.CancelRequest(error);
        }
    }
}
