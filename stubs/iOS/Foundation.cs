// Stand-in for Apple's Foundation framework as .NET for iOS binds it: the object types the app and
// the broadcast extension pass around (strings, numbers, dictionaries, arrays, errors, URLs), the
// main bundle, the notification center, the extension context and the registration attributes.
// Values are plain managed objects; NSObject's main-thread calls go to the main queue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CoreFoundation;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public RegisterAttribute(string name, Type type) { Name = name; }
        public string Name { get; }
        public bool SkipRegistration { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector) { Selector = selector; }
        public string Selector { get; }
    }

    public class NSObject : IDisposable
    {
        public void BeginInvokeOnMainThread(Action action) => DispatchQueue.MainQueue.DispatchAsync(action);

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

        protected virtual void Dispose(bool disposing) { }
    }

    public class NSString : NSObject
    {
        readonly string value;

        public NSString(string str) { value = str ?? throw new ArgumentNullException(nameof(str)); }

        public static explicit operator NSString(string str) => str == null ? null : new NSString(str);
        public static implicit operator string(NSString str) => str?.value;

        public override string ToString() => value;
        public override bool Equals(object obj) => obj is NSString s && s.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    // Holds an integer, a real or a boolean; ToString answers as Objective-C's description does.
    public class NSNumber : NSObject
    {
        readonly object value;

        public NSNumber(long value) { this.value = value; }
        public NSNumber(double value) { this.value = value; }
        public NSNumber(bool value) { this.value = value; }

        public double DoubleValue => Convert.ToDouble(value);
        public bool BoolValue => Convert.ToBoolean(value);
        internal object Value => value;

        public override string ToString() => value is bool b ? (b ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is NSNumber n && n.value.Equals(value);
        public override int GetHashCode() => value.GetHashCode();
    }

    public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
    {
        internal readonly Dictionary<NSObject, NSObject> Items = new Dictionary<NSObject, NSObject>();

        public NSDictionary() { }

        public NSDictionary(NSDictionary other)
        {
            foreach (var kv in other) Items[kv.Key] = kv.Value;
        }

        public static NSDictionary FromObjectAndKey(NSObject obj, NSObject key)
        {
            var d = new NSDictionary();
            d.Items[key] = obj;
            return d;
        }

        public nuint Count => (nuint)Items.Count;

        public NSObject this[NSObject key] => key != null && Items.TryGetValue(key, out NSObject v) ? v : null;
        public NSObject this[NSString key] => this[(NSObject)key];
        public NSObject this[string key] => this[(NSObject)new NSString(key)];

        public NSObject ValueForKey(NSString key) => this[(NSObject)key];

        public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NSDictionary<TKey, TValue> : NSDictionary where TKey : NSObject where TValue : NSObject
    {
    }

    public class NSMutableDictionary : NSDictionary
    {
        public void SetValueForKey(NSObject value, NSString key)
        {
            if (value == null) Items.Remove(key);
            else Items[key] = value;
        }
    }

    public class NSArray : NSObject
    {
        internal NSObject[] Items = Array.Empty<NSObject>();

        public static NSArray FromNSObjects(params NSObject[] items) => new NSArray { Items = (NSObject[])items.Clone() };

        public nuint Count => (nuint)Items.Length;

        public T GetItem<T>(nuint index) where T : class => Items[(int)index] as T;
    }

    public class NSError : NSObject
    {
        public static readonly NSString LocalizedDescriptionKey = new NSString("NSLocalizedDescription");

        public NSError(NSString domain, nint code, NSDictionary userInfo)
        {
            Domain = domain;
            Code = code;
            UserInfo = userInfo;
        }

        public string Domain { get; }
        public nint Code { get; }
        public NSDictionary UserInfo { get; }

        public string LocalizedDescription =>
            UserInfo?[LocalizedDescriptionKey]?.ToString() ?? $"The operation couldn't be completed. ({Domain} error {Code}.)";

        public override string ToString() => LocalizedDescription;
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string urlString) { AbsoluteString = urlString; }

        public string AbsoluteString { get; }

        public override string ToString() => AbsoluteString;
    }

    public class NSData : NSObject
    {
    }

    public class NSUrlResponse : NSObject
    {
    }

    // The running app's (or extension's) bundle: the entry assembly stands for it.
    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        public NSDictionary InfoDictionary
        {
            get
            {
                AssemblyName name = (Assembly.GetEntryAssembly() ?? typeof(NSBundle).Assembly).GetName();
                var info = new NSMutableDictionary();
                info.SetValueForKey(new NSString(name.Name), new NSString("CFBundleIdentifier"));
                info.SetValueForKey(new NSString(name.Version.ToString()), new NSString("CFBundleVersion"));
                info.SetValueForKey(new NSString(name.Version.ToString(3)), new NSString("CFBundleShortVersionString"));
                return info;
            }
        }
    }

    public class NSNotification : NSObject
    {
        internal NSNotification(string name, NSObject obj) { Name = name; Object = obj; }

        public string Name { get; }
        public NSObject Object { get; }
    }

    // Observers are called on the posting thread, in the order they were added.
    public class NSNotificationCenter : NSObject
    {
        sealed class Observer : NSObject
        {
            public string Name;
            public Action<NSNotification> Notify;
        }

        readonly List<Observer> observers = new List<Observer>();

        public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

        public NSObject AddObserver(NSString aName, Action<NSNotification> notify)
        {
            var observer = new Observer { Name = aName, Notify = notify };
            lock (observers) observers.Add(observer);
            return observer;
        }

        public void RemoveObserver(NSObject observer)
        {
            lock (observers) observers.Remove(observer as Observer);
        }

        internal void Post(string name, NSObject obj)
        {
            Observer[] list;
            lock (observers) list = observers.Where(o => o.Name == null || o.Name == name).ToArray();
            var notification = new NSNotification(name, obj);
            foreach (Observer o in list) o.Notify(notification);
        }
    }

    // The extension's request from its host. Answered is the host's side: it gets the error (null
    // when the request completed) and, for a broadcast setup, the broadcast configuration and its setup info.
    public class NSExtensionContext : NSObject
    {
        public event Action<NSError, NSObject, NSDictionary> Answered;

        public void CancelRequest(NSError error) => Answer(error, null, null);

        internal void Answer(NSError error, NSObject result, NSDictionary setupInfo) => Answered?.Invoke(error, result, setupInfo);
    }
}

namespace Foundation
{
    public enum NSSearchPathDirectory : ulong { DocumentDirectory = 9 }

    public enum NSSearchPathDomain : ulong { User = 1 }

    // The app's standard directories, under the device's directory (IOSStandIn.IOSSystem.Home).
    public static class NSSearchPath
    {
        public static string[] GetDirectories(NSSearchPathDirectory directory, NSSearchPathDomain domainMask) =>
            new[] { System.IO.Path.Combine(IOSStandIn.IOSSystem.Home, "Documents") };
    }
}
