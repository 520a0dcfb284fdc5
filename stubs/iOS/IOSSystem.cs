// The system's side of the iOS stand-in, which the launchers drive: where the device keeps the
// apps' files, the managed configuration an MDM server pushes, the URL the app is opened with, the
// broadcast extension that the broadcast picker starts, whether its encoder runs, the user's answer
// to alerts, and the user closing the app.
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using Foundation;

namespace IOSStandIn
{
    public static class IOSSystem
    {
        internal static readonly ManualResetEventSlim Closed = new ManualResetEventSlim();

        // The device's directory (Library/Preferences holds the NSUserDefaults suites).
        public static string Home { get; set; } = Environment.GetEnvironmentVariable("IOS_DEVICE_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ios-device");

        // Stores a JSON object as the app's managed configuration, as an MDM push does; the
        // standard defaults then post their change notification.
        public static void SetManagedConfiguration(string json) =>
            NSUserDefaults.StandardUserDefaults.SetValueForKey(NSUserDefaults.FromJson(JsonNode.Parse(json)), new NSString("com.apple.configuration.managed"));

        // When set, UIApplication.Main opens the app with this URL once it has launched.
        public static string LaunchUrl { get; set; }

        // Starts the broadcast extension named by the picker (its preferred extension, or null).
        public static Action<string> BroadcastExtensionLauncher { get; set; } = BroadcastExtension.StartProcess;

        // The user's answer to the app's alerts: true taps the accept button, false the cancel one.
        public static bool AcceptAlerts { get; set; }

        // Whether the device's video encoder has a compression session open.
        public static bool Compressing => VideoToolbox.VTCompressionSession.Open > 0;

        // The user closes the app: UIApplication.Main ends its lifecycle and returns.
        public static void CloseApp() => Closed.Set();
    }
}
