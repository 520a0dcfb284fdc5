using System;

namespace Proxy.Mono.Utility.PrxCom
{
    /// <summary>
    /// The monitor object that SimpleLock enters; it records who holds it and how often.
    /// </summary>
    public class PrxCriticalSection
    {
        internal bool acquiredLock;
        internal int enterCount;
        internal int threadId;
    }
}
