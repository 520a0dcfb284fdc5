using System;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public sealed class ProtocolUtilities
    {
        private static string[] ProtocolNames_ = new string[] { "?", "HTTPS", "HTTP", "SSL", "UDP", };

        /// <summary>The protocol's name as settings and gateway configurations spell it ("TCP", "SSL", "WS", "WSS").</summary>
        public static string ProtocolToString(TransportProtocols protocol)
        {
            return protocol.ToString();
        }

        /// <summary>The protocol a name stands for, in any case; NONE for an unknown name.</summary>
        public static TransportProtocols ParseProtocolString(string protocol)
        {
            TransportProtocols result;
            return Enum.TryParse(protocol, true, out result) && Enum.IsDefined(typeof(TransportProtocols), result) ? result : TransportProtocols.NONE;
        }
    }
}
