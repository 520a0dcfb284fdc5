// Stand-in for CoreFoundation's main dispatch queue (the main thread's run loop: one thread that
// runs the queued work in order, for the app and for the extension alike) and for the unified
// system log (os_log, which replaced ASL), a plain writer to standard error.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace CoreFoundation
{
    public sealed class DispatchQueue
    {
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly Thread thread;

        DispatchQueue()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static DispatchQueue MainQueue { get; } = new DispatchQueue();

        internal bool IsCurrent => Thread.CurrentThread == thread;

        public void DispatchAsync(Action action) => work.Add(action);

        public void DispatchSync(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
        }

        void Run()
        {
            foreach (Action action in work.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { Console.Error.WriteLine($"Unhandled exception on the main thread: {e}"); }
            }
        }
    }

    public enum OSLogLevel : byte { Default = 0, Info = 1, Debug = 2, Error = 16, Fault = 17 }

    public sealed class OSLog
    {
        public static OSLog Default { get; } = new OSLog();

        public void Log(OSLogLevel level, string message)
        {
            lock (this) Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} <{level}> {message}");
        }
    }
}
