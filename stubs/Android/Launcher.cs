// Not an Android API: the launcher, the system's part of starting the app (what the home screen,
// a tapped link and the device's MDM do), compiled into the app head as its Main. It starts the
// app's Application, then delivers the launcher intent (or, with a URL, the link's VIEW intent) to
// its activity, which shows the MAUI window and its page; then it keeps the process running until
// it is stopped (Ctrl+C).
//   BrideNor.Droid [URL] [--consent allow|deny] [--mdm FILE]
// URL: the invocation link (proxyremotehost://...). --consent: the user's answer in the
// screen-capture consent dialog (default deny). --mdm: a JSON object with the app's managed
// configuration (string and true/false values), as the device's MDM sets it.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;

namespace AndroidStandIn
{
    static class Launcher
    {
        static int Main(string[] args)
        {
            string url = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--consent" when i + 1 < args.Length && (args[i + 1] == "allow" || args[i + 1] == "deny"):
                        AndroidSystem.CaptureConsent = args[++i] == "allow" ? Result.Ok : Result.Canceled;
                        break;
                    case "--mdm" when i + 1 < args.Length:
                        AndroidSystem.Restrictions = ReadRestrictions(args[++i]);
                        break;
                    default:
                        if (url != null || args[i].StartsWith("--"))
                        {
                            Console.Error.WriteLine("usage: [URL] [--consent allow|deny] [--mdm FILE]");
                            return 2;
                        }
                        url = args[i];
                        break;
                }
            }

            AndroidSystem.StartApplication(typeof(Launcher).Assembly);
            AndroidSystem.Launch(url == null ? new Intent(Intent.ActionMain) : new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // A JSON object of strings and booleans, as a restrictions Bundle.
        internal static Bundle ReadRestrictions(string file)
        {
            var bundle = new Bundle();
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.True || p.Value.ValueKind == JsonValueKind.False) bundle.PutBoolean(p.Name, p.Value.GetBoolean());
                else bundle.PutString(p.Name, p.Value.ToString());
            }
            return bundle;
        }
    }
}
