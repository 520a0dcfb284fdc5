using Foundation;
using UIKit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using BrideNor;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.iOS
{
    // The UIApplicationDelegate for the application. This class is responsible for launching the 
	// User Interface of the application, as well as listening (and optionally responding) to 
	// application events from iOS.
	[Register ("AppDelegate")]
    public sealed class AppDelegate : FormsApplicationDelegate
    {
        private InstanceLogger Log { get; } = new InstanceLogger();

        public sealed override void DidEnterBackground(UIApplication application)
        {
            Log.Info($"Application entering background");
        }
    }
}
