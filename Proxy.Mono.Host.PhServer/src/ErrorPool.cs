namespace Proxy.Mono.Host.PhServer
{
    /// <summary>
    /// Error codes the host sends its peers (IHostApplication.SendError).
    /// </summary>
    public static class ErrorPool
    {
        /// <summary>
        /// Why a gateway's request ended a connection (HostRpcServer TerminateConnection). The code
        /// names no value; it is chosen here among the host's 0xC004Cxxx codes.
        /// </summary>
        public enum GatewayConnectionTerminatedErrorCode
        {
            RebootOnExit = unchecked((int)0xC004C100)
        }
    }
}
