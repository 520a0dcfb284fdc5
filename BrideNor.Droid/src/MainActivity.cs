/*
 * Serves as the app's single Android activity: it records the link that launched it and relays
 * Android lifecycle and result callbacks to the shared ScreenSharingMgr.Current. It registers
 * itself with the manager on creation and clears that registration on destroy, so the manager's
 * reference follows the live activity. Links that arrive while the activity is running are checked
 * and forwarded to the manager. The answer from the system's screen-capture consent dialog either
 * starts the sharing service with the returned intent or reports a refusal. All logging goes
 * through a per-instance logger that is created on first use.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media.Projection;
using Android.OS;
using Android.Runtime;
using Java.Interop;
using Microsoft.Maui;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.Droid
{
    [Activity(Label = "@string/app_name", Icon = "@mipmap/icon", Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "proxyremotehost")]

    public class MainActivity : MauiAppCompatActivity
    {
        // Request code that tags the capture-consent request, so OnActivityResult can recognize
        // its answer and ignore results for any other request code.
        private const int REQUEST_SCREEN_SHARING = 29522;
        public string UrlInvocationString { get; private set; }
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // A non-null bundle means the activity is being recreated from saved state, so the
            // launch intent's link is not treated as a new invocation and the property is cleared.
            if (null == savedInstanceState)
            {
                UrlInvocationString = Intent?.DataString;
            }
            else
            {
                UrlInvocationString = null;
            }

            if (false == string.IsNullOrEmpty(UrlInvocationString))
            {
                Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnCreate Called from URL " + UrlInvocationString);
            }
            else
            {
                Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnCreate Called");
            }

            // Hands this instance to the shared manager; OnDestroy sets it back to null.
            ScreenSharingMgr.Current.SetMainActivity(this);
            base.OnCreate(savedInstanceState);
        }

        protected override void OnNewIntent(Intent intent)
        {
            // Because of SingleTop, a link opened while this activity is already on top arrives
            // here instead of creating a new activity.
            base.OnNewIntent(intent);

            if (intent?.Data is not null)
            {
                string data = intent.Data.ToString();
                Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnNewIntent Called from URL " + data);

                if (data.Length > 0)
                {
                    // Only text that starts with the custom scheme, compared without regard to
                    // case, replaces UrlInvocationString and is passed to the manager; other data
                    // is only logged.
                    if (data.StartsWith("proxyremotehost", System.StringComparison.OrdinalIgnoreCase))
                    {
                        UrlInvocationString = intent.Data.ToString();
                        ScreenSharingMgr.Current.SetUrlInvocationString(UrlInvocationString);
                    }
                }
            }
        }

        protected override void OnDestroy()
        {
            Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnDestroy Called");
            ScreenSharingMgr.Current.SetMainActivity(null);
            base.OnDestroy();
        }

        protected override void OnStart()
        {
            Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnStart Called");
            // Notification posting became a runtime permission only at API level 33, so older
            // versions skip the check; the request uses code 0 and its answer comes back through
            // OnRequestPermissionsResult.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 33)
            {
                string[] permissions = new string[]
                {
            Android.Manifest.Permission.PostNotifications
                };

                if (this.CheckSelfPermission(Android.Manifest.Permission.PostNotifications) != Permission.Granted)
                {
                    RequestPermissions(permissions, 0);
                }
            }
            base.OnStart();
        }

        protected override void OnStop()
        {
            Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnStop Called");
            // Flushes the manager's logs each time the activity stops being visible.
            ScreenSharingMgr.Current.FlushLogs();
            base.OnStop();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            // Passes the result to MAUI's permission helper first, so permission requests made
            // through MAUI can complete, and then to the base class.
            Microsoft.Maui.ApplicationModel.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        int ResultCode { get; set; }
        Intent ResultData { get; set; }

        // Opens the system dialog that asks the user to allow screen capture; the answer comes
        // back later in OnActivityResult under REQUEST_SCREEN_SHARING.
        public void RequestScreenSharingIntentAndStartService()
        {
            Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "RequestScreenSharingIntentAndStartService Called");
            MediaProjectionManager mediaProjectionManager = (MediaProjectionManager)GetSystemService(Context.MediaProjectionService);
            Intent captureIntent = mediaProjectionManager.CreateScreenCaptureIntent();
            StartActivityForResult(captureIntent, REQUEST_SCREEN_SHARING);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if (requestCode == REQUEST_SCREEN_SHARING)
            {
                Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnActivityResult Got REQUEST_SCREEN_SHARING Result: {0}", resultCode);

                // Any result other than Ok, including a cancelled dialog, is treated as a refusal;
                // on consent, the returned intent is given to the manager to start the service.
                if (resultCode != Result.Ok)
                {
                    Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnActivityResult User didn't allow Screen Sharing");
                    ScreenSharingMgr.Current.OnUserDidntAllowScreenSharing();
                }
                else
                {
                    ResultCode = (int)resultCode;
                    ResultData = data;
                    ScreenSharingMgr.Current.StartServiceFromSharingIntent(ResultData);
                }
            }
        }

        private Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger;
        // Created on first access and then reused; it wraps DebugLogger.Log with this activity as
        // the instance.
        private Proxy.Mono.Utility.PrxLog.InstanceLogger Log
        {
            get
            {
                if (null == instanceLogger)
                {
                    instanceLogger = new Proxy.Mono.Utility.PrxLog.InstanceLogger(DebugLogger.Log, this);
                }

                return instanceLogger;
            }
        }
    }
}
