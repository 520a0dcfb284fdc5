/*
 * Thrown by the session crypto (CryptoV6, NTLMv2) when a call comes in the wrong state or with
 * values it cannot use.
 */
using System;

namespace Proxy.Mono.Utility.PrxException
{
    public class ProxySecurityException : Exception
    {
        public ProxySecurityException(string message) : base(message) { }
    }
}
