using System.Runtime.CompilerServices;

using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility;

// Debug class - defines debugging behavior for the mono data transport layer.

namespace Proxy {
    internal static class Debug {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Debug () { }

        internal static Mono.Utility.PrxLog.Logger Log = new Mono.Utility.PrxLog.Logger("PrxNetClient");
    }
}
