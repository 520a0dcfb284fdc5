/*
 * Provides one shared logger, labelled "PrxTransportSSL", for Proxy code through Debug.Log.
 */
using static Proxy.Mono.Utility.PrxLog.Logger;
using static Proxy.Mono.Utility.PrxLog.InstanceLogger;
using Proxy.Mono.Utility.PrxLog;
using Logger = Proxy.Mono.Utility.PrxLog.Logger;

namespace Proxy
{
  internal static class Debug
  {
    /// <summary>
    /// Created on first use of Debug and shared by every caller.
    /// </summary>
    public static Logger Log = new Logger("PrxTransportSSL");
  }
}
