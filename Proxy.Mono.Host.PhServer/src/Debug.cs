using Proxy.Mono.Utility.PrxLog;

// Debug class - defines debugging behavior for the host server.

namespace Proxy
{
    internal static class Debug
    {
        public static Logger Log = new Logger("PhServer");
    }
}
