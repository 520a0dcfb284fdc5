/*
 * The app's start, which Program hands the launch arguments to: UIApplication.Main with the app's
 * delegate. It lives in the iOS head rather than in 011 BrideNor.Host because it names UIKit and the
 * head's AppDelegate, which 011 (shared with Android) does not reference.
 */
using BrideNor.iOS;
using UIKit;

namespace BrideNor.Host;

public static class RootStartUp
{
    public static void Run(string[] args)
    {
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
