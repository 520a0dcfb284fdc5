/*
 * Holds one shared Logger that the instance loggers in the download classes wrap.
 */
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor
{
    internal static class DebugLogger
    {
        public static Logger Log = new Logger(nameof(BrideNor) + ".Forms");
    }
}
