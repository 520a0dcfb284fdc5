namespace Proxy.Mono.Transport.TransportTCP
{
    public static class LogDefs
    {
        /// <summary>Log flags of the TCP transport (the transports' management bit, as TransportSSL logs with).</summary>
        public enum LogMask : ulong
        {
            LOG_PRXTRANSPORT_TCP_MANAGEMENT = 0x100
        }
    }
}
