// Not an iOS API: the launcher of a broadcast upload extension, compiled into the extension as its
// Main (on iOS the system starts it). It creates the extension's principal class (the
// RPBroadcastSampleHandler registered as "SampleHandler") and runs the broadcast
// (IOSStandIn.BroadcastExtension.Run) until the handler finishes it or the user stops it: Ctrl+C,
// the line "stop" or the end of the input, or a tap of the app's broadcast picker. Started by the
// picker (--picker), it runs on its own as a broadcast does on iOS: it reads no input and
// ignores Ctrl+C. While it runs, its process id is in the device directory's record
// (BroadcastExtension.Record), where the picker finds it; a tap deletes the record. IOS_DEVICE_HOME
// is the device directory it shares with the app.
using System;
using System.IO;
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
            bool picker = args.Contains("--picker");
            using var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; if (!picker) stop.Set(); };
            if (!picker)
                new Thread(() => { for (string line; (line = Console.ReadLine()) != null && line.Trim() != "stop";) { } stop.Set(); }) { IsBackground = true }.Start();
            NSError error;
            using (var tap = new FileSystemWatcher(Directory.CreateDirectory(IOSSystem.Home).FullName, Path.GetFileName(BroadcastExtension.Record)) { EnableRaisingEvents = true })
            {
                tap.Deleted += (s, e) => stop.Set();
                File.WriteAllText(BroadcastExtension.Record, Environment.ProcessId.ToString());
                error = BroadcastExtension.Run((RPBroadcastSampleHandler)Activator.CreateInstance(principal), stop);
            }
            File.Delete(BroadcastExtension.Record);
            Console.Error.WriteLine(error == null ? "Broadcast stopped." : $"Broadcast finished: {error.LocalizedDescription}");
            return 0;
        }
    }
}
