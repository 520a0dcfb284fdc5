using System.Net.Security;

namespace Proxy.Mono.Transport.TransportSSL
{
  /// <summary>
  /// Describes the security a TLS connection negotiated.
  /// </summary>
  public static class SSLSecurityProperties
  {
    /// <summary>
    /// The negotiated protocol and cipher suite, e.g. "Tls12 TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384"; null before authentication.
    /// </summary>
    public static string GetSecurityLevelString(SslStream sslStream)
    {
      if (sslStream == null || !sslStream.IsAuthenticated)
        return null;
      return string.Format("{0} {1}", sslStream.SslProtocol, sslStream.NegotiatedCipherSuite);
    }
  }
}
