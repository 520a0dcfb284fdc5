using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Host.PhServer
{
    /// <summary>
    /// The credentials of a connection to a gateway, from its gateway config: the security model
    /// decides the mode, and the shared secret is the password the connection negotiator proves.
    /// This host has no simple password of its own (Settings supports none), so the simple
    /// security model uses the gateway's shared secret as well.
    /// </summary>
    public class HostGatewayAuthenticationProxy : IAuthenticationProxy
    {
        private readonly GatewayConfig config;

        public HostGatewayAuthenticationProxy(GatewayConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// The gateway is configured but its identity was never learned from a connection.
        /// </summary>
        public bool IsFirstConnectionToKnownGateway()
        {
            return string.IsNullOrEmpty(config.GatewayGUID);
        }

        public bool IsTLSCertificateSecurityMode()
        {
            return config.SecurityModel == (int)GatewaySecurityModel.securitymodelTLSCertificate;
        }

        public bool IsSimpleSecurityMode()
        {
            return config.SecurityModel == (int)GatewaySecurityModel.securityModelSimple;
        }

        public void SetTLSCertificateSecurityMode()
        {
            config.SecurityModelInternal = (int)GatewaySecurityModel.securitymodelTLSCertificate;
        }

        public string GetSimplePassword()
        {
            return config.SharedSecret;
        }

        public string GetSharedSecret()
        {
            return config.SharedSecret;
        }
    }
}
