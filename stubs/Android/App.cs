// Stand-in for android.app (Application, Activity, Service, notifications and their channels,
// PendingIntent, the manifest attributes) and AndroidX.Core's NotificationCompat. Lifecycle
// callbacks are called by the system (AndroidStandIn.AndroidSystem) on the main Looper.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using AndroidStandIn;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public class Application : Context
    {
        protected Application(IntPtr javaReference, JniHandleOwnership transfer) { }

        public static Context Context { get; internal set; }

        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        internal int State;   // 0 new, 1 created or stopped, 2 started (paused), 3 resumed, -1 destroyed

        public Intent Intent { get; set; }

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnStart() { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnStop() { }
        protected internal virtual void OnDestroy() { }
        protected internal virtual void OnNewIntent(Intent intent) { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        public void RequestPermissions(string[] permissions, int requestCode) => AndroidSystem.RequestPermissions(this, permissions, requestCode);

        public void StartActivityForResult(Intent intent, int requestCode) => AndroidSystem.StartActivityForResult(this, intent, requestCode);

        public void Finish() => AndroidSystem.Finish(this);
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public abstract IBinder OnBind(Intent intent);

        public virtual bool OnUnbind(Intent intent) => false;

        public virtual void OnDestroy() { }

        public void StartForeground(int id, Notification notification) => AndroidSystem.StartForeground(this, id, notification);

        public void StopForeground(bool removeNotification) => AndroidSystem.StopForeground(this, removeNotification);

        public void StopSelf() => AndroidSystem.StopSelf(this);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public ForegroundService ForegroundServiceType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
    }

    public enum NotificationImportance { Min = 1 }

    public sealed class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
    }

    // What the user sees in the shade: the launcher and tests read it through AndroidSystem.Notifications.
    public sealed class Notification : Java.Lang.Object
    {
        internal Notification() { }

        public string ChannelId { get; internal set; }
        public string ContentTitle { get; internal set; }
        public string ContentText { get; internal set; }
        public int SmallIcon { get; internal set; }
        public bool Ongoing { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public IList<AndroidX.Core.App.NotificationCompat.Action> Actions { get; } = new List<AndroidX.Core.App.NotificationCompat.Action>();
    }

    public sealed class NotificationManager : Java.Lang.Object
    {
        internal NotificationManager() { }

        public void CreateNotificationChannel(NotificationChannel channel) => AndroidSystem.Channels[channel.Id] = channel;

        public void Cancel(int id) => AndroidSystem.CancelNotification(id);
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000 }

    public sealed class PendingIntent : Java.Lang.Object
    {
        readonly Intent intent;
        readonly bool activity;

        PendingIntent(Intent intent, bool activity)
        {
            this.intent = intent;
            this.activity = activity;
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, true);

        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, false);

        // Performs the operation as the user's tap on the notification (or its action) does.
        public void Send()
        {
            if (activity) AndroidSystem.StartActivity(intent);
            else AndroidSystem.StartService(intent);
        }
    }
}

namespace AndroidX.Core.App
{
    using Android.App;

    public class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();

            public Builder(Context context, string channelId) { notification.ChannelId = channelId; }

            public Builder SetContentTitle(string title) { notification.ContentTitle = title; return this; }
            public Builder SetContentText(string text) { notification.ContentText = text; return this; }
            public Builder SetSmallIcon(int icon) { notification.SmallIcon = icon; return this; }
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Builder SetOngoing(bool ongoing) { notification.Ongoing = ongoing; return this; }
            public Builder AddAction(Action action) { notification.Actions.Add(action); return this; }

            public Notification Build() => notification;
        }

        public class Action : Java.Lang.Object
        {
            public Action(int icon, string title, PendingIntent intent) { Icon = icon; Title = title; ActionIntent = intent; }

            public int Icon { get; }
            public string Title { get; }
            public PendingIntent ActionIntent { get; }

            public class Builder : Java.Lang.Object
            {
                readonly Action action;

                public Builder(int icon, string title, PendingIntent intent) { action = new Action(icon, title, intent); }

                public Action Build() => action;
            }
        }
    }
}
