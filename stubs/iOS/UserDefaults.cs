// Stand-in for Foundation's NSUserDefaults. Each suite is kept in a JSON file under the device's
// Library/Preferences (IOSStandIn.IOSSystem.Home), so the app and its broadcast extension, in one
// process or two, share the app group's suite. StandardUserDefaults is the app's own suite; it
// holds the managed configuration (MDM) under "com.apple.configuration.managed". A change made
// through an instance posts NSUserDefaults.DidChangeNotification, as iOS does; setting a value
// a key already holds changes nothing and posts nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Foundation
{
    public enum NSUserDefaultsType { UserName, SuiteName }

    public class NSUserDefaults : NSObject
    {
        public static readonly NSString DidChangeNotification = new NSString("NSUserDefaultsDidChangeNotification");

        readonly string name;
        // The device's home is read at each use, as a suite's file always lies in the running device's home.
        string path => Path.Combine(IOSStandIn.IOSSystem.Home, "Library", "Preferences", name + ".json");
        Dictionary<NSObject, NSObject> values = new Dictionary<NSObject, NSObject>();
        DateTime loadedWriteTime;

        public static NSUserDefaults StandardUserDefaults => new NSUserDefaults(NSBundle.MainBundle.InfoDictionary["CFBundleIdentifier"].ToString(), NSUserDefaultsType.SuiteName);

        public NSUserDefaults(string name, NSUserDefaultsType type)
        {
            this.name = name;
        }

        public string StringForKey(string defaultName) => (Get(defaultName) is NSString or NSNumber) ? Get(defaultName).ToString() : null;

        public NSDictionary DictionaryForKey(string defaultName) => Get(defaultName) as NSDictionary;

        public NSObject ValueForKey(NSString key) => Get(key);

        public void SetString(string value, string defaultName) => Set(defaultName, value == null ? null : new NSString(value));

        public void SetValueForKey(NSObject value, NSString key) => Set(key, value);

        public void RemoveObject(string defaultName) => Set(defaultName, null);

        public bool Synchronize()
        {
            lock (this) Load();
            return true;
        }

        NSObject Get(string key)
        {
            lock (this)
            {
                Load();
                return values.TryGetValue(new NSString(key), out NSObject v) ? v : null;
            }
        }

        void Set(string key, NSObject value)
        {
            lock (this)
            {
                Load();
                if ((values.TryGetValue(new NSString(key), out NSObject was) ? ToJson(was).ToJsonString() : null) == (value == null ? null : ToJson(value).ToJsonString()))
                    return; // unchanged: nothing written, nothing posted
                if (value == null) values.Remove(new NSString(key));
                else values[new NSString(key)] = value;
                var root = new NSDictionary();
                foreach (var kv in values) root.Items[kv.Key] = kv.Value;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, ToJson(root).ToJsonString());
                File.Move(tmp, path, true);
                loadedWriteTime = File.GetLastWriteTimeUtc(path);
            }
            NSNotificationCenter.DefaultCenter.Post(DidChangeNotification, this);
        }

        // Reads the suite's file again when another instance or process has written it.
        void Load()
        {
            DateTime written = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (written == loadedWriteTime) return;
            values = written == DateTime.MinValue ? new Dictionary<NSObject, NSObject>()
                : new Dictionary<NSObject, NSObject>(((NSDictionary)FromJson(JsonNode.Parse(File.ReadAllText(path)))).Items);
            loadedWriteTime = written;
        }

        internal static JsonNode ToJson(NSObject value) => value switch
        {
            NSString s => JsonValue.Create(s.ToString()),
            NSNumber n => n.Value switch { bool b => JsonValue.Create(b), long l => JsonValue.Create(l), _ => JsonValue.Create(n.DoubleValue) },
            NSDictionary d => new JsonObject(d.Select(kv => KeyValuePair.Create(kv.Key.ToString(), ToJson(kv.Value)))),
            NSArray a => new JsonArray(a.Items.Select(ToJson).ToArray()),
            _ => throw new ArgumentException($"NSUserDefaults can't hold {value?.GetType().Name ?? "null"}"),
        };

        internal static NSObject FromJson(JsonNode node)
        {
            switch (node)
            {
                case JsonObject o:
                    var d = new NSDictionary();
                    foreach (var kv in o) d.Items[new NSString(kv.Key)] = FromJson(kv.Value);
                    return d;
                case JsonArray a:
                    return NSArray.FromNSObjects(a.Select(FromJson).ToArray());
            }
            JsonElement e = node.GetValue<JsonElement>();
            return e.ValueKind switch
            {
                JsonValueKind.String => new NSString(e.GetString()),
                JsonValueKind.True or JsonValueKind.False => new NSNumber(e.GetBoolean()),
                JsonValueKind.Number when e.TryGetInt64(out long l) => new NSNumber(l),
                JsonValueKind.Number => new NSNumber(e.GetDouble()),
                _ => throw new FormatException($"NSUserDefaults can't hold {e.ValueKind}"),
            };
        }
    }
}
