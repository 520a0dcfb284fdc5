using Foundation;
using UIKit;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using BrideNor;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.iOS
{
    // The UIApplicationDelegate for the application. This class is responsible for launching the 
	// User Interface of the application, as well as listening (and optionally responding) to 
	// application events from iOS.
	[Register ("AppDelegate")]
    public sealed class AppDelegate : MauiUIApplicationDelegate
    {
        private InstanceLogger Log { get; } = new InstanceLogger(DebugLogger.Log, nameof(AppDelegate));

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

        public override bool WillFinishLaunching(UIApplication application, NSDictionary launchOptions)
        {
            ServicesInstanceManager.Instance.PlatformServices.Initialize(false);
            return base.WillFinishLaunching(application, launchOptions);
        }

        // The app is opened with a proxyremotehost:// URL.
        public override bool OpenUrl(UIApplication app, NSUrl url, NSDictionary options)
        {
            ServicesInstanceManager.Instance.PlatformServices.SetUrlInvocationString(url.AbsoluteString);
            return true;
        }

        public sealed override void DidEnterBackground(UIApplication application)
        {
            Log.WriteInfo($"Application entering background");
            base.DidEnterBackground(application);
        }
    }
}
