/*
 * Holds one shared logger, named for the Android app, for this assembly.
 */
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.Droid;
internal static class DebugLogger
{
    public static Logger     Log    = new Logger("BrideNor.Android");
}
