using Proxy.Mono.Utility.PrxLog;

// Debug class - defines debugging behavior for the host settings.

namespace Proxy
{
    internal static class Debug
    {
        public static Logger Log = new Logger("PhSettings");

        /// <summary>
        /// Debug flags of the settings' features, as LogManager.DebugFlags filters them.
        /// </summary>
        public enum LoggingProgramFeature : ulong
        {
            GatewayConfiguration = DBG.HOSTSETTINGS
        }

        public enum LoggingProgram : ulong
        {
            General = DBG.HOSTSETTINGS
        }
    }
}
