// Not an iOS API: the launcher, the system's part of starting the app (what the home screen, a
// tapped link and the device's MDM do). UIApplication.Main reads the app's launch arguments here:
//   BrideNor.iOS [URL] [--mdm FILE]
// URL: the link the app is opened with (proxyremotehost://...), delivered to the delegate's OpenUrl.
// --mdm: a JSON object, the app's managed configuration, as an MDM server pushes it.
using System;
using System.IO;

namespace IOSStandIn
{
    static class Launcher
    {
        internal static void Apply(string[] args)
        {
            string url = null;
            for (int i = 0; i < (args?.Length ?? 0); i++)
            {
                if (args[i] == "--mdm" && i + 1 < args.Length)
                    IOSSystem.SetManagedConfiguration(File.ReadAllText(args[++i]));
                else if (url == null && !args[i].StartsWith("--"))
                    url = args[i];
                else
                    throw new ArgumentException("usage: [URL] [--mdm FILE]");
            }
            if (url != null)
                IOSSystem.LaunchUrl = url;
        }
    }
}
