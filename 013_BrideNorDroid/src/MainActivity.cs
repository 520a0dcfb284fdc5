/*
 * Android entry activity that starts Xamarin.Forms, captures the URL of a proxyremotehost link
 * that launched it, and registers itself with ScreenSharingMgr for its lifetime. Screen capture is
 * a two-step round trip: RequestScreenSharingIntentAndStartService shows the system consent
 * screen, and OnActivityResult either reports a refusal or hands the granted intent to
 * ScreenSharingMgr. On Android 13 and later it also asks for notification permission each time it
 * starts without it.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media.Projection;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using AndroidX.AppCompat.App;
using BrideNor.Interfaces;
using Proxy.Mono.Utility.PrxLog;
using Xamarin.Essentials;
using static Android.Provider.MediaStore;
using Result = Android.App.Result;

namespace BrideNor.Droid
{
    /// <summary>
    /// Orientation and screen-size changes are handled in place, so rotating the device does not
    /// recreate the activity and rerun OnCreate. The filter lets browsable VIEW links with the
    /// proxyremotehost scheme open this activity.
    /// </summary>
    [Activity(Label = "@string/app_name", Icon = "@mipmap/icon", Theme = "@style/MainTheme", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, MainLauncher = true)]
    [IntentFilter(new string[] { "android.intent.action.VIEW" }, Categories = new string[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" }, DataScheme = "proxyremotehost")]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        // Request code that ties the consent result in OnActivityResult to
        // RequestScreenSharingIntentAndStartService.
        private const int REQUEST_SCREEN_SHARING = 29522;
        public string UrlInvocationString
        {
            get;
            private set;
        }
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Initialize tabs
            global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;
            // Initialize toolbar
            global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;
            // The link is taken only on a fresh launch. When the activity is rebuilt from saved
            // state the link is cleared, so the same link is not reported again.
            if (savedInstanceState == null)
            {
                UrlInvocationString = Intent?.DataString;
            }
            else
            {
                UrlInvocationString = null;
            }

            if (!string.IsNullOrEmpty(UrlInvocationString))
            {
                Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "OnCreate Called from URL " + UrlInvocationString);
            }
            else
            {
                Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "OnCreate Called");
            }

            // Registered before base.OnCreate and LoadApplication, so ScreenSharingMgr already
            // holds this activity when the Forms App is created.
            ScreenSharingMgr.Current.SetMainActivity(this);
            base.OnCreate(savedInstanceState);

			Xamarin.Essentials.Platform.Init(this, savedInstanceState);
			global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }

        protected override void OnDestroy()
        {
            Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "OnDestroy Called");
            // Cleared so that ScreenSharingMgr keeps no reference to a destroyed activity.
            ScreenSharingMgr.Current.SetMainActivity(null);
            base.OnDestroy();
        }

        protected override void OnStart()
        {
            Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "OnStart Called");
            // POST_NOTIFICATIONS is a runtime permission only from API 33. The request uses code
            // 0, and its answer comes back through OnRequestPermissionsResult.
            if ((int)Build.VERSION.SdkInt >= 33)
            {
                var permissions = new[] { "android.permission.POST_NOTIFICATIONS" };
                if (CheckSelfPermission("android.permission.POST_NOTIFICATIONS") != Permission.Granted)
                {
                    base.RequestPermissions(permissions, 0);
                }
            }
            base.OnStart();
        }

        protected override void OnStop()
        {
            Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "OnStop Called");
            // Flushed whenever the activity leaves the screen, so pending log lines are written
            // out even if the process is then killed.
            ScreenSharingMgr.Current.FlushLogs();
            base.OnStop();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Forwarded so that Xamarin.Essentials can complete its own pending permission
            // requests.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        // Kept from the last granted consent; only ResultData is passed on.
        private int ResultCode { get; set; }
        private Intent ResultData { get; set; }

        public void RequestScreenSharingIntentAndStartService()
        {
            Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "RequestScreenSharingIntentAndStartService Called");
            var mediaProjectionManager = (MediaProjectionManager)GetSystemService(Context.MediaProjectionService);
            Intent screenCaptureIntent = mediaProjectionManager.CreateScreenCaptureIntent();
            StartActivityForResult(screenCaptureIntent, REQUEST_SCREEN_SHARING /* onActivityResultCode */);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            // Results for any other request code are ignored.
            if (requestCode == REQUEST_SCREEN_SHARING)
            {
                Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "OnActivityResult Got REQUEST_SCREEN_SHARING Result: {0}", resultCode);
                // A cancelled or denied dialog returns a result other than Ok, and no service is
                // started.
                if (resultCode != Result.Ok)
                {
                    Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "OnActivityResult User didn't allow Screen Sharing");
                    ScreenSharingMgr.Current.OnUserDidntAllowScreenSharing();
                    return;
                }

                ResultCode = (int)resultCode;
                ResultData = data;
                ScreenSharingMgr.Current.StartServiceFromSharingIntent(ResultData);
            }
        }

        // =============== Logger ===============
        private InstanceLogger Log
        {
            get
            {
                // Created on first use and then reused.
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(DebugLogger.Log, this);
                }
                return instanceLogger;
            }
        }
        private InstanceLogger instanceLogger;
    }
}
