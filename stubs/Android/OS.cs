// Stand-in for android.os: the main Looper (one thread that runs every Activity and Service callback
// and everything posted to it, in order), Handler, Bundle, binders, Build and PowerManager wake locks.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper
    {
        readonly List<(long Due, Action Action)> queue = new List<(long, Action)>();
        readonly Thread thread;

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static Looper MainLooper { get; } = new Looper();

        internal bool IsCurrentThread => Thread.CurrentThread == thread;

        internal void Post(Action action, long delayMillis)
        {
            lock (queue)
            {
                long due = Environment.TickCount64 + Math.Max(0, delayMillis);
                queue.Insert(queue.FindLastIndex(m => m.Due <= due) + 1, (due, action));
                Monitor.Pulse(queue);
            }
        }

        void Loop()
        {
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (true)
                    {
                        long now = Environment.TickCount64;
                        if (queue.Count > 0 && queue[0].Due <= now)
                        {
                            action = queue[0].Action;
                            queue.RemoveAt(0);
                            break;
                        }
                        Monitor.Wait(queue, queue.Count == 0 ? Timeout.Infinite : (int)(queue[0].Due - now));
                    }
                }
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // On a device this ends the process; here it is logged and the loop goes on.
                    Android.Util.Log.Error("AndroidRuntime", "FATAL EXCEPTION: main\n" + ex);
                }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;

        public Handler(Looper looper) { this.looper = looper; }

        public bool Post(Action action)
        {
            looper.Post(action, 0);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            looper.Post(action, delayMillis);
            return true;
        }
    }

    public enum BuildVersionCodes { O = 26, UpsideDownCake = 34 }

    public static class Build
    {
        public static string Manufacturer => "Android stand-in";
        public static string Model => "Android stand-in";

        public static class VERSION
        {
            // The stand-in device runs Android 14.
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
            public static string Release => "14";
        }
    }

    public interface IParcelable { }

    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }

    public sealed class Bundle : Java.Lang.Object, IParcelable
    {
        internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();

        public Bundle() { }

        internal Bundle(Bundle other) { if (other != null) foreach (var kv in other.Map) Map[kv.Key] = kv.Value; }

        public bool ContainsKey(string key) => Map.ContainsKey(key);

        public string GetString(string key) => Map.TryGetValue(key, out var v) ? v as string : null;

        public bool GetBoolean(string key) => Map.TryGetValue(key, out var v) && v is bool b && b;

        public void PutString(string key, string value) => Map[key] = value;

        public void PutBoolean(string key, bool value) => Map[key] = value;
    }

    public enum WakeLockFlags { Full = 26 }

    public sealed class PowerManager : Java.Lang.Object
    {
        internal PowerManager() { }

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock();

        // Keeps the (stand-in) screen on while held: only the count is kept.
        public sealed class WakeLock : Java.Lang.Object
        {
            int count;

            internal WakeLock() { }

            public bool IsHeld => count > 0;

            public void Acquire() => count++;

            public void Release()
            {
                if (count == 0) throw new InvalidOperationException("WakeLock under-locked");
                count--;
            }
        }
    }
}
