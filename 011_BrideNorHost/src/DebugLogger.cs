using Proxy.Mono.Utility.PrxLog;
using BrideNor.Interfaces;

namespace BrideNor.Host
{
    /// <summary>
    /// Holds one process-wide logger tagged "MobileHost"; MobileHost wraps it in an InstanceLogger
    /// so its entries also carry the instance.
    /// </summary>
    internal static class DebugLogger
    {
        public static Logger Log = new Logger("MobileHost");
    }
}
