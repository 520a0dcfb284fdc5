using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxPlatformInfo;
using System;

namespace Proxy.Mono.Transport.TransportWebSockets
{
    /// <summary>
    /// exception connecting to a websocket
    /// </summary>
    public class WebsocketConnectionException : Exception
    {
        /// <summary>
        /// exception connecting to a websocket
        /// </summary>
        /// <param name="exception">exception encountered</param>
        /// <param name="certError">certificate error encountered</param>
        /// <param name="webProxy">web proxy used</param>
        public WebsocketConnectionException(Exception exception, ProxyCertError certError, ProxyServerDef webProxy)
        {
            Exception = exception;
            CertError = certError;
            WebProxy = webProxy;
        }

        /// <summary>
        /// exception encountered
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// certificate error encountered
        /// </summary>
        public ProxyCertError CertError { get; private set; }

        /// <summary>
        /// web proxy used
        /// </summary>
        public ProxyServerDef WebProxy { get; private set; }
    }
}
