/*
 * Declares an empty sealed class with no members or behavior.
 */
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public sealed class AsyncStreamHelper
    {
    }
}
