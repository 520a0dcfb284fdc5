/*
 * Creates a new TlsUpgradeProvider on every request from the transport manager.
 */
using System.Security.Authentication;

using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.TransportSSL
{
  public class TlsUpgradeProviderFactory : ITlsUpgradeProviderFactory
  {
    public ITlsUpgradeProvider Create()
    {
      return new TlsUpgradeProvider();
    }
  }
}
