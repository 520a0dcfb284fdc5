using Proxy.Mono.Utility.PrxLog;

namespace BrideNor
{
    /// <summary>
    /// Log flags by domain; the app's platform code logs under the top-level-app flag, as the pages do.
    /// </summary>
    internal static class PrxLogDomains
    {
        public const ulong Platform = DBG.TOPLEVELAPP;
    }
}
