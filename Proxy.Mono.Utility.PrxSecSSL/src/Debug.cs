/*
 * Holds one shared logger, named PrxSecSSL, that per-instance loggers wrap.
 */
namespace Proxy
{
    internal static class Debug
    {
        public static Proxy.Mono.Utility.PrxLog.Logger Log = new Proxy.Mono.Utility.PrxLog.Logger("PrxSecSSL");
    }
}
