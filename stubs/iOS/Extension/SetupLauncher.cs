// Not an iOS API: the launcher of a broadcast setup UI extension, compiled into it as its Main (on
// iOS, ReplayKit loads and shows it before a broadcast starts). It creates the extension's principal
// class (the UIViewController registered as "BroadcastViewController") with its extension context
// and shows it: the user finishes or cancels the setup with the line "finish" or "cancel" on the
// input, which the controller's actions userDidFinishSetup and userDidCancelSetup answer. It prints
// the request's outcome; a finished setup starts the broadcast as the broadcast picker does
// (IOSSystem.BroadcastExtensionLauncher: the program IOS_BROADCAST_EXTENSION names).
// IOS_DEVICE_HOME is the device directory it shares with the app.
using System;
using System.Linq;
using System.Reflection;
using Foundation;
using UIKit;

namespace IOSStandIn
{
    static class SetupLauncher
    {
        static int Main()
        {
            Type principal = typeof(SetupLauncher).Assembly.GetTypes().First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == "BroadcastViewController");
            var screen = (UIViewController)Activator.CreateInstance(principal);
            screen.ExtensionContext = new NSExtensionContext();
            bool answered = false;
            screen.ExtensionContext.Answered += (error, configuration, setupInfo) =>
            {
                answered = true;
                if (error != null)
                {
                    Console.WriteLine($"Broadcast setup cancelled: {error.Domain} {error.Code}");
                    return;
                }
                Console.WriteLine($"Broadcast setup finished: {configuration?.GetType().Name ?? "no configuration"}, setup info: {setupInfo?.ToString() ?? "none"}");
                IOSSystem.BroadcastExtensionLauncher?.Invoke(null);
            };
            Console.WriteLine($"{principal.Name}: finish or cancel?");
            for (string line; !answered && (line = Console.ReadLine()) != null;)
            {
                string action = line.Trim() switch { "finish" => "userDidFinishSetup", "cancel" => "userDidCancelSetup", _ => null };
                principal.GetMethods().FirstOrDefault(m => action != null && m.GetCustomAttribute<ExportAttribute>()?.Selector == action)?.Invoke(screen, null);
            }
            return 0;
        }
    }
}
