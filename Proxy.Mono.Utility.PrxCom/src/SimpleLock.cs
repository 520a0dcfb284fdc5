/*
 * Wraps Monitor locking on a shared PrxCriticalSection for use in a using block: Lock enters the
 * monitor and records the holder thread and entry count on the shared object, Unlock reverses
 * that, and Dispose calls Unlock.
 */
using System;
using System.Threading;

namespace Proxy.Mono.Utility.PrxCom
{
    public class SimpleLock : IDisposable
    {
        bool disposed = false;
        bool acquiredLock;
        private PrxCriticalSection criticalSection;

        /// <summary>
        /// With Lock true, the monitor is already held when the constructor returns.
        /// </summary>
        public SimpleLock(ref PrxCriticalSection critsec, bool Lock = false)
        {
            criticalSection = critsec;
            acquiredLock = false;

            if (Lock)
            {
                this.Lock();
            }
        }

        public void Lock()
        {
            Monitor.Enter(criticalSection);
            acquiredLock = true;
            criticalSection.acquiredLock = true;
            // enterCount is kept on the shared section, so nested entries by the holding thread
            // accumulate, and the holder fields clear only when it drops back to zero.
            criticalSection.enterCount++;
            criticalSection.threadId = Thread.CurrentThread.ManagedThreadId;
        }

        public void Unlock()
        {
            if (acquiredLock)
            {
                acquiredLock = false;

                if (--criticalSection.enterCount == 0)
                {
                    criticalSection.acquiredLock = false;
                    criticalSection.threadId = 0;
                }

                // give a chance for other waiting tasks
                Monitor.Pulse(criticalSection);
                // Exit must follow Pulse, because Pulse throws unless the calling thread owns the
                // monitor.
                Monitor.Exit(criticalSection);
            }
        }

        public bool IsLocked()
        {
            return acquiredLock;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Unlock();
                }

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SimpleLock()
        {
            // Passing false means the finalizer never unlocks.
            Dispose(false);
        }
    }
}
