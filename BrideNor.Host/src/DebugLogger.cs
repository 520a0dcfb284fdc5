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

    /// <summary>
    /// The log flag MobileHost writes under: the host server's.
    /// </summary>
    internal enum DebugConstants : ulong
    {
        DetailedFunctionTrace = DBG.HOSTSERVER
    }

    /// <summary>
    /// The log flag RCApplication writes under: the remote control application's.
    /// </summary>
    internal static class Module
    {
        public const ulong RcHostApp = DBG.REMOTECONTROLAPP;
    }
}
