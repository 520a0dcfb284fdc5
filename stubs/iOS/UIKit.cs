// Stand-in for UIKit (the application, its delegate and lifecycle, views, buttons, the device) and
// the CoreGraphics/CoreAnimation values views carry. There is no screen: views keep their frame,
// layer and subviews, and a button's actions run when it is sent its control events.
// UIApplication.Main reads the launch arguments (Launcher.cs), then runs the app's delegate on the main queue in iOS's order: will/did finish
// launching, open the launch URL (IOSStandIn.IOSSystem.LaunchUrl), become active; and when the user
// closes the app (IOSStandIn.IOSSystem.CloseApp): resign active, enter background, terminate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CoreAnimation;
using CoreFoundation;
using CoreGraphics;
using Foundation;
using IOSStandIn;

namespace CoreGraphics
{
    public struct CGSize
    {
        public CGSize(double width, double height) { Width = width; Height = height; }
        public double Width, Height;
    }

    public struct CGRect
    {
        public CGRect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X, Y, Width, Height;
        public CGSize Size => new CGSize(Width, Height);
    }

    public class CGColor
    {
        public CGColor(double red, double green, double blue, double alpha) { Components = new[] { red, green, blue, alpha }; }
        public double[] Components { get; }
    }
}

namespace CoreAnimation
{
    public class CALayer : NSObject
    {
        public double CornerRadius { get; set; }
        public CGColor BackgroundColor { get; set; }
    }
}

namespace UIKit
{
    public class UIKitThreadAccessException : Exception
    {
        public UIKitThreadAccessException() : base("UIKit Consistency error: you are calling a UIKit method that can only be invoked from the UI thread.") { }
    }

    public class UIResponder : NSObject
    {
    }

    public class UIColor : NSObject
    {
        public UIColor(double red, double green, double blue, double alpha) { CGColor = new CGColor(red, green, blue, alpha); }
        public static UIColor Blue => new UIColor(0, 0, 1, 1);
        public CGColor CGColor { get; }
    }

    public class UIView : UIResponder
    {
        readonly List<UIView> subviews = new List<UIView>();

        public UIView() { }
        public UIView(CGRect frame) { Frame = frame; }

        public CGRect Frame { get; set; }
        public CALayer Layer { get; } = new CALayer();
        public UIView[] Subviews => subviews.ToArray();

        public void AddSubview(UIView view) => subviews.Add(view);

        public virtual CGSize SizeThatFits(CGSize size) => Frame.Size;
    }

    [Flags]
    public enum UIControlEvent : ulong { TouchUpInside = 1 << 6 }

    public class UIControl : UIView
    {
        internal Action<UIControlEvent> Actions;

        public void SendActionForControlEvents(UIControlEvent events) => Actions?.Invoke(events);
    }

    public class UIButton : UIControl
    {
    }

    public class UIViewController : UIResponder
    {
        // Set by the system when the controller serves an extension request.
        public NSExtensionContext ExtensionContext { get; set; }
    }

    public class UIDevice : NSObject
    {
        public static UIDevice CurrentDevice { get; } = new UIDevice();
        public string Name => Environment.MachineName;
        // The stand-in device runs iOS 17.5.
        public string SystemVersion => "17.5";
    }

    public class UIApplicationDelegate : UIResponder
    {
        public virtual bool WillFinishLaunching(UIApplication application, NSDictionary launchOptions) => true;
        public virtual bool FinishedLaunching(UIApplication application, NSDictionary launchOptions) => true;
        public virtual bool OpenUrl(UIApplication app, NSUrl url, NSDictionary options) => false;
        public virtual void OnActivated(UIApplication application) { }
        public virtual void OnResignActivation(UIApplication application) { }
        public virtual void DidEnterBackground(UIApplication application) { }
        public virtual void WillTerminate(UIApplication application) { }
    }

    public class UIApplication : UIResponder
    {
        public static UIApplication SharedApplication { get; private set; }

        public UIApplicationDelegate Delegate { get; private set; }

        public static void Main(string[] args, string principalClassName, string delegateClassName) =>
            Main(args, (Type)null, AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
            {
                try { return a.GetTypes(); } catch (ReflectionTypeLoadException) { return Type.EmptyTypes; }
            }).First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == delegateClassName));

        public static void Main(string[] args, Type principalClass, Type delegateClass)
        {
            IOSSystem.Closed.Reset();
            Launcher.Apply(args);
            var app = SharedApplication = new UIApplication();
            DispatchQueue.MainQueue.DispatchSync(() =>
            {
                UIApplicationDelegate d = app.Delegate = (UIApplicationDelegate)Activator.CreateInstance(delegateClass);
                if (d.WillFinishLaunching(app, null) & d.FinishedLaunching(app, null) && IOSSystem.LaunchUrl != null)
                    d.OpenUrl(app, new NSUrl(IOSSystem.LaunchUrl), new NSDictionary());
                d.OnActivated(app);
            });
            IOSSystem.Closed.Wait();
            DispatchQueue.MainQueue.DispatchSync(() =>
            {
                app.Delegate.OnResignActivation(app);
                app.Delegate.DidEnterBackground(app);
                app.Delegate.WillTerminate(app);
            });
        }
    }
}
