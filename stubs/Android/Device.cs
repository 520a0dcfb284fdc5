// Not an Android API: the system's side of the Android stand-in (what system_server, the launcher
// app, the consent dialog and the device's MDM do). It starts the app, resolves intents, runs
// Activity and Service lifecycles on the main Looper in Android's order, answers the
// screen-capture consent dialog, the app's alerts and permission requests, holds the MDM
// restrictions Bundle and the posted notifications. A launcher or test drives it; the app only
// reaches it through Android APIs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media.Projection;
using Android.OS;
using Android.Runtime;

namespace AndroidStandIn
{
    public static class AndroidSystem
    {
        sealed class ServiceRecord
        {
            public Service Service;
            public bool Started;
            public int StartId;
            public Intent BindIntent;
            public IBinder Binder;
            public int ForegroundId = -1;
            public readonly List<IServiceConnection> Connections = new List<IServiceConnection>();
        }

        // Main-thread state.
        static readonly List<Activity> activities = new List<Activity>();
        static readonly Dictionary<Type, ServiceRecord> services = new Dictionary<Type, ServiceRecord>();
        // Any-thread state.
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        static readonly HashSet<string> granted = new HashSet<string>();
        static readonly ConcurrentDictionary<int, Notification> notifications = new ConcurrentDictionary<int, Notification>();
        static Bundle restrictions = new Bundle();

        internal static Assembly AppAssembly { get; private set; }
        internal static string PackageName => AppAssembly?.GetName().Name;
        internal static ConcurrentDictionary<string, NotificationChannel> Channels { get; } = new ConcurrentDictionary<string, NotificationChannel>();

        // The user's answer to the app's alerts: true taps the accept button, false the cancel one.
        public static bool AcceptAlerts { get; set; }

        // The user's answer in the screen-capture consent dialog.
        public static Result CaptureConsent { get; set; } = Result.Canceled;

        // The managed configuration (MDM) for the app; setting it while the app runs broadcasts
        // ACTION_APPLICATION_RESTRICTIONS_CHANGED to registered receivers, as Android does.
        public static Bundle Restrictions
        {
            get => restrictions;
            set
            {
                restrictions = new Bundle(value);
                if (Application.Context != null) SendBroadcast(new Intent(Intent.ActionApplicationRestrictionsChanged));
            }
        }

        // Whether the screen is captured: a virtual display shows it on a surface (an encoder's).
        public static bool Capturing { get { lock (Android.Hardware.Display.VirtualDisplay.Showing) return Android.Hardware.Display.VirtualDisplay.Showing.Count > 0; } }

        // Posted notifications by id (the notification shade).
        public static IReadOnlyDictionary<int, Notification> Notifications => notifications;

        internal static void CancelNotification(int id) => notifications.TryRemove(id, out _);

        // What MAUI's Android layer gives the process: DeviceInfo (an Android phone), the share
        // sheet and the named font sizes (stubs/Maui PlatformLayer). MauiApplication sets it up as
        // it builds the app; a MAUI head without it (the tests' front-end harness) calls this.
        public static void SetUpMaui() => Microsoft.Maui.AndroidPlatform.SetUp();

        // Creates the app's [Application] class and calls its OnCreate on the main thread.
        public static Application StartApplication(Assembly app)
        {
            Type type = app.GetTypes().Single(t => typeof(Application).IsAssignableFrom(t) && t.IsDefined(typeof(ApplicationAttribute)));
            AppAssembly = app;
            return Run(() =>
            {
                var application = (Application)Activator.CreateInstance(type, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                Application.Context = application;
                application.OnCreate();
                return application;
            });
        }

        // Delivers an activity intent (ACTION_MAIN for the launcher icon, ACTION_VIEW for a link)
        // and returns the activity that received it, once its callbacks have run.
        public static Activity Launch(Intent intent)
        {
            Type type = ResolveActivity(intent);
            return Run(() => DeliverActivity(intent, type));
        }

        // Runs on the main thread and waits for the result; Run(() => { }) waits until what was
        // posted before it has run.
        public static T Run<T>(Func<T> func)
        {
            if (Looper.MainLooper.IsCurrentThread) return func();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public static void Run(Action action) => Run(() => { action(); return 0; });

        static void Post(Action action) => Looper.MainLooper.Post(action, 0);

        // ---- activities ----

        static Type ResolveActivity(Intent intent)
        {
            Type found = intent.ComponentType ?? AppAssembly?.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) &&
                (intent.Action == Intent.ActionMain && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true ||
                 t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action) && f.DataScheme == intent.Data?.Scheme)));
            return found ?? throw new ActivityNotFoundException("No Activity found to handle Intent { act=" + intent.Action + " dat=" + intent.DataString + " }");
        }

        internal static void StartActivity(Intent intent)
        {
            Type type = ResolveActivity(intent);
            Post(() => DeliverActivity(intent, type));
        }

        static Activity DeliverActivity(Intent intent, Type type)
        {
            Activity top = activities.LastOrDefault();
            bool singleTop = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop);
            if (top != null && top.GetType() == type && singleTop)
            {
                Dialog(top, () => top.OnNewIntent(intent));
                return top;
            }
            var activity = (Activity)Activator.CreateInstance(type, true);
            activity.Intent = intent;
            activities.Add(activity);
            activity.OnCreate(null);
            activity.State = 1;
            activity.OnStart();
            activity.State = 2;
            activity.OnResume();
            activity.State = 3;
            return activity;
        }

        // Something covers the activity for a moment (a dialog, or a new intent arriving):
        // OnPause, the answer, OnResume.
        static void Dialog(Activity activity, Action answer)
        {
            if (activity.State < 1) return;
            bool resumed = activity.State == 3;
            if (resumed)
            {
                activity.OnPause();
                activity.State = 2;
            }
            answer();
            if (resumed)
            {
                activity.OnResume();
                activity.State = 3;
            }
        }

        internal static void StartActivityForResult(Activity activity, Intent intent, int requestCode)
        {
            if (intent.Action != MediaProjectionManager.CaptureAction)
            {
                StartActivity(intent);
                return;
            }
            Post(() => Dialog(activity, () =>
            {
                Result answer = CaptureConsent;
                Intent data = answer == Result.Ok ? new Intent(MediaProjectionManager.CaptureAction) { CaptureConsentGranted = true } : null;
                activity.OnActivityResult(requestCode, answer, data);
            }));
        }

        // The permission dialog: the user allows what is asked.
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Post(() => Dialog(activity, () =>
            {
                lock (granted) granted.UnionWith(permissions);
                activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray());
            }));
        }

        internal static bool IsGranted(string permission) { lock (granted) return granted.Contains(permission); }

        internal static void Finish(Activity activity)
        {
            Post(() =>
            {
                if (activity.State < 1) return;
                if (activity.State == 3) activity.OnPause();
                if (activity.State >= 2) activity.OnStop();
                activity.OnDestroy();
                activity.State = -1;
                activities.Remove(activity);
            });
        }

        // ---- services ----

        static Type ServiceType(Intent intent)
        {
            return intent.ComponentType != null && typeof(Service).IsAssignableFrom(intent.ComponentType)
                ? intent.ComponentType
                : throw new ArgumentException("Service Intent must be explicit: " + intent.Action);
        }

        static ServiceRecord Create(Type type)
        {
            if (services.TryGetValue(type, out var record)) return record;
            record = new ServiceRecord { Service = (Service)Activator.CreateInstance(type, true) };
            services[type] = record;
            record.Service.OnCreate();
            return record;
        }

        static ServiceRecord Record(Service service) => services.TryGetValue(service.GetType(), out var r) && r.Service == service ? r : null;

        static void DestroyIfUnused(ServiceRecord record)
        {
            if (record.Started || record.Connections.Count > 0) return;
            services.Remove(record.Service.GetType());
            if (record.ForegroundId >= 0) notifications.TryRemove(record.ForegroundId, out _);
            record.Service.OnDestroy();
        }

        internal static ComponentName StartService(Intent intent)
        {
            Type type = ServiceType(intent);
            Post(() =>
            {
                ServiceRecord record = Create(type);
                record.Started = true;
                record.Service.OnStartCommand(intent, 0, ++record.StartId);
            });
            return intent.Component;
        }

        // The first binding calls OnBind; every new connection then gets OnServiceConnected with
        // that binder, after whatever was posted before (such as OnStartCommand).
        internal static bool BindService(Intent intent, IServiceConnection conn, Bind flags)
        {
            Type type = ServiceType(intent);
            Post(() =>
            {
                if (!services.TryGetValue(type, out var record))
                {
                    if (!flags.HasFlag(Bind.AutoCreate)) return;
                    record = Create(type);
                }
                if (record.Connections.Contains(conn)) return;
                if (record.BindIntent == null)
                {
                    record.BindIntent = intent;
                    record.Binder = record.Service.OnBind(intent);
                }
                record.Connections.Add(conn);
                if (record.Binder != null) conn.OnServiceConnected(intent.Component, record.Binder);
            });
            return true;
        }

        internal static void UnbindService(IServiceConnection conn)
        {
            Post(() =>
            {
                ServiceRecord record = services.Values.FirstOrDefault(r => r.Connections.Contains(conn));
                if (record == null || !record.Connections.Remove(conn) || record.Connections.Count > 0) return;
                record.Service.OnUnbind(record.BindIntent);
                DestroyIfUnused(record);
            });
        }

        internal static void StopSelf(Service service)
        {
            Post(() =>
            {
                ServiceRecord record = Record(service);
                if (record == null) return;
                record.Started = false;
                DestroyIfUnused(record);
            });
        }

        internal static void StartForeground(Service service, int id, Notification notification)
        {
            Run(() => { if (Record(service) is ServiceRecord r) r.ForegroundId = id; });
            notifications[id] = notification;
        }

        internal static void StopForeground(Service service, bool removeNotification)
        {
            Run(() =>
            {
                if (!(Record(service) is ServiceRecord r) || r.ForegroundId < 0) return;
                if (removeNotification) notifications.TryRemove(r.ForegroundId, out _);
                r.ForegroundId = -1;
            });
        }

        // ---- broadcasts and system services ----

        internal static void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { lock (receivers) receivers.Add((receiver, filter)); }

        internal static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
            {
                if (receivers.RemoveAll(r => r.Receiver == receiver) == 0) throw new ArgumentException("Receiver not registered: " + receiver);
            }
        }

        internal static void SendBroadcast(Intent intent)
        {
            Post(() =>
            {
                List<BroadcastReceiver> targets;
                lock (receivers) targets = receivers.Where(r => r.Filter.Action == intent.Action).Select(r => r.Receiver).ToList();
                foreach (BroadcastReceiver receiver in targets) receiver.OnReceive(Application.Context, intent);
            });
        }

        internal static Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case Context.MediaProjectionService: return new MediaProjectionManager();
                case Context.NotificationService: return new NotificationManager();
                case Context.PowerService: return new PowerManager();
                case Context.RestrictionsService: return new RestrictionsManager();
                case Context.WindowService: return new Android.Views.WindowManager();
                default: return null;
            }
        }
    }
}
