/*
 * Holds one shared static Logger named "BrideNor.iOS" for iOS code.
 */
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.iOS
{
    internal static class DebugLogger
    {
        // ReSharper disable once InconsistentNaming
        public static Logger Log = new Logger("BrideNor.iOS");
    }
}
