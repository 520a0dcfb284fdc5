/*
 * Static holder for one shared logger, Log, which no code in this class assigns.
 */
using System.Runtime.CompilerServices;
using Prx = Proxy.Mono.Utility.PrxLog;

namespace Proxy
{
    static class Debug
    {

        public static Prx.Logger Log;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static Debug()
        {
        }

    }
}
