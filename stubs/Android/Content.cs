// Stand-in for android.content (Context, Intent and its extras, service binding, broadcast
// receivers, RestrictionsManager, SharedPreferences kept in a file), android.content.res.Resources
// (the app's strings) and android.content.pm (package info, permissions, manifest enums).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Android.Content.PM;
using Android.OS;
using AndroidStandIn;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string MediaProjectionService = "media_projection";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string RestrictionsService = "restrictions";
        public const string WindowService = "window";

        public string PackageName => AndroidSystem.PackageName;

        public PackageManager PackageManager => new PackageManager();

        public Android.Content.Res.Resources Resources => new Android.Content.Res.Resources();

        public string GetText(int resId) => Resources.GetString(resId);

        public Java.Lang.Object GetSystemService(string name) => AndroidSystem.GetSystemService(name);

        public Permission CheckSelfPermission(string permission) => AndroidSystem.IsGranted(permission) ? Permission.Granted : Permission.Denied;

        public void StartActivity(Intent intent) => AndroidSystem.StartActivity(intent);

        public ComponentName StartService(Intent service) => AndroidSystem.StartService(service);

        public ComponentName StartForegroundService(Intent service) => AndroidSystem.StartService(service);

        public bool BindService(Intent service, IServiceConnection conn, Bind flags) => AndroidSystem.BindService(service, conn, flags);

        public void UnbindService(IServiceConnection conn) => AndroidSystem.UnbindService(conn);

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            AndroidSystem.RegisterReceiver(receiver, filter);
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver) => AndroidSystem.UnregisterReceiver(receiver);

        public void SendBroadcast(Intent intent) => AndroidSystem.SendBroadcast(intent);

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);
    }

    [Flags]
    public enum ActivityFlags { ClearTask = 0x8000, NewTask = 0x10000000, SingleTop = 0x20000000 }

    [Flags]
    public enum Bind { AutoCreate = 1 }

    public enum FileCreationMode { Private = 0 }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }

        public string PackageName { get; }
        public string ClassName { get; }
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionApplicationRestrictionsChanged = "android.intent.action.APPLICATION_RESTRICTIONS_CHANGED";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        readonly Bundle extras = new Bundle();
        internal Type ComponentType;
        internal bool CaptureConsentGranted;   // set by the system on the intent that answers a capture request

        public Intent(string action) { Action = action; }

        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }

        public Intent(Context packageContext, Type type) { ComponentType = type; Component = new ComponentName(packageContext.PackageName, type.FullName); }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string DataString => Data?.ToString();
        public ComponentName Component { get; }
        public ActivityFlags Flags { get; set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent PutExtra(string name, int value)
        {
            extras.Map[name] = value;
            return this;
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            extras.Map[name] = value;
            return this;
        }

        public int GetIntExtra(string name, int defaultValue) => extras.Map.TryGetValue(name, out var v) && v is int i ? i : defaultValue;

        public Java.Lang.Object GetParcelableExtra(string name) => extras.Map.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly string Action;

        public IntentFilter(string action) { Action = action; }
    }

    public sealed class RestrictionsManager : Java.Lang.Object
    {
        internal RestrictionsManager() { }

        // The managed configuration the device's MDM set for this app (empty when none).
        public Bundle ApplicationRestrictions => new Bundle(AndroidSystem.Restrictions);
    }

    public interface ISharedPreferences
    {
        bool Contains(string key);
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        bool Commit();
        void Apply();
    }

    // One preferences file per name, kept as JSON in <ApplicationData>/shared_prefs/<name>.json
    // (ApplicationData stands for the app's private data directory).
    sealed class SharedPreferences : ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();
        readonly string path;
        readonly Dictionary<string, string> values;

        SharedPreferences(string path)
        {
            this.path = path;
            values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        internal static SharedPreferences Open(string name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "shared_prefs");
            string path = Path.Combine(dir, name + ".json");
            lock (open)
            {
                if (!open.TryGetValue(path, out var prefs)) open[path] = prefs = new SharedPreferences(path);
                return prefs;
            }
        }

        public bool Contains(string key) { lock (values) return values.ContainsKey(key); }

        public string GetString(string key, string defValue) { lock (values) return values.TryGetValue(key, out var v) ? v : defValue; }

        public ISharedPreferencesEditor Edit() => new Editor(this);

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, string> changes = new Dictionary<string, string>();
            bool clear;

            internal Editor(SharedPreferences prefs) { this.prefs = prefs; }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                changes[key] = value;
                return this;
            }

            public ISharedPreferencesEditor Remove(string key)
            {
                changes[key] = null;
                return this;
            }

            public ISharedPreferencesEditor Clear()
            {
                clear = true;
                return this;
            }

            public bool Commit()
            {
                lock (prefs.values)
                {
                    if (clear) prefs.values.Clear();
                    foreach (var kv in changes)
                    {
                        if (kv.Value == null) prefs.values.Remove(kv.Key);
                        else prefs.values[kv.Key] = kv.Value;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(prefs.path));
                    File.WriteAllText(prefs.path, JsonSerializer.Serialize(prefs.values));
                }
                changes.Clear();
                clear = false;
                return true;
            }

            public void Apply() => Commit();
        }
    }
}

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        internal Resources() { }

        // The id is looked up by name in the app's generated Resource.String class, and its text in
        // the Android strings.xml (<resources><string name="...">) embedded in the app's assembly.
        public string GetString(int id)
        {
            Assembly app = AndroidSystem.AppAssembly;
            string name = app?.GetTypes().Where(t => t.Name == "String" && t.DeclaringType?.Name == "Resource")
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id)?.Name;
            string file = app?.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("strings.xml", StringComparison.OrdinalIgnoreCase));
            if (name != null && file != null)
            {
                using Stream s = app.GetManifestResourceStream(file);
                string text = XDocument.Load(s).Root.Elements("string").FirstOrDefault(e => (string)e.Attribute("name") == name)?.Value;
                if (text != null) return text;
            }
            throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1 }

    [Flags]
    public enum ForegroundService { TypeMediaProjection = 0x20 }

    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, ReverseLandscape = 8, ReversePortrait = 9 }

    [Flags]
    public enum PackageInfoFlags { MetaData = 0x80 }

    public sealed class PackageInfo : Java.Lang.Object
    {
        internal PackageInfo() { }

        public string VersionName { get; internal set; }
    }

    public sealed class PackageManager : Java.Lang.Object
    {
        internal PackageManager() { }

        // Only the app itself is installed; its versionName is the app assembly's version.
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != AndroidSystem.PackageName) throw new NameNotFoundException(packageName);
            Assembly app = AndroidSystem.AppAssembly;
            string version = app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
                ?? app.GetName().Version.ToString(3);
            return new PackageInfo { VersionName = version };
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        internal string Scheme => text.IndexOf(':') > 0 ? text.Substring(0, text.IndexOf(':')) : null;

        public override string ToString() => text;
    }
}
