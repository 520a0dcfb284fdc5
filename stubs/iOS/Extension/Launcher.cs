// Not an iOS API: the launcher of a broadcast upload extension, compiled into the extension as its
// Main (on iOS the system starts it). It creates the extension's principal class (the
// RPBroadcastSampleHandler registered as "SampleHandler") and runs the broadcast
// (IOSStandIn.BroadcastExtension.Run) until the handler finishes it or the user stops it: Ctrl+C,
// the line "stop" or the end of the input. IOS_DEVICE_HOME is the device directory it shares with
// the app.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Foundation;
using ReplayKit;

namespace IOSStandIn
{
    static class ExtensionLauncher
    {
        static int Main(string[] args)
        {
            Type principal = typeof(ExtensionLauncher).Assembly.GetTypes().First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == "SampleHandler");
            using var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { for (string line; (line = Console.ReadLine()) != null && line.Trim() != "stop";) { } stop.Set(); }) { IsBackground = true }.Start();
            NSError error = BroadcastExtension.Run((RPBroadcastSampleHandler)Activator.CreateInstance(principal), stop);
            Console.Error.WriteLine(error == null ? "Broadcast stopped." : $"Broadcast finished: {error.LocalizedDescription}");
            return 0;
        }
    }
}
