/*
 * Holds the proxy server address type, the interfaces for platform details and web proxy lookup,
 * and a process-wide slot that holds the active platform handler. Global starts with
 * EmptyPlatformInfoHandler, and code that needs machine, user or proxy details reads them through
 * Global.Handler. Until another implementation is assigned, almost every member of that default
 * throws NotImplementedException. A platform-specific handler is expected to be assigned before
 * any of those values are read.
 */
using System;

namespace Proxy.Mono.Utility.PrxPlatformInfo
{
  /// <summary>
  /// A plain address and port pair; the parameterless constructor leaves Address null and Port 0,
  /// so an unset entry can be recognized by those values.
  /// </summary>
  public class ProxyServerDef
  {
    public ProxyServerDef(string Address, int Port)
    { this.Address = Address;
      this.Port = Port;
    }

    public ProxyServerDef()
    { Address = null; 
      Port = 0;
    }
    public string Address;
    public int Port;
  }



  public class Global
  {
    
    /// <summary>
    /// Starting with the empty handler means Handler returns a usable object from the start, even
    /// before any assignment, though most of its members throw.
    /// </summary>
    private static IPrxPlatformInfoHandler platform = new EmptyPlatformInfoHandler();

    public static IPrxPlatformInfoHandler Handler
    {
      get { return platform; }
      // The value is stored exactly as given and replaces the handler for every later caller in
      // the process.
      set 
      {
        platform = value; 
      }
    }
  }

  /// <summary>
  /// This is the callback type passed to IWebProxyConfiguration.GetWebProxiesForUrl, which hands
  /// the proxies over as an array.
  /// </summary>
  public delegate void ProxyListCompleteHandler(object Sender, ProxyServerDef[] Proxies);

  /// <summary>
  /// Default placeholder whose members throw NotImplementedException, apart from
  /// WebProxyConfiguration.
  /// </summary>
  public class EmptyPlatformInfoHandler : IPrxPlatformInfoHandler
  {
        public string CurrentUsername { get { throw new NotImplementedException("No platform information handler defined"); } }
    public string MachineName { get { throw new NotImplementedException("No platform information handler defined"); } }
    public string PlatformName { get { throw new NotImplementedException("No platform information handler defined"); } }
    public Version PlatformVersion { get { throw new NotImplementedException("No platform information handler defined"); } }
    /// <summary>
    /// Both the getter and the setter throw, so even assigning a version string fails until a real
    /// handler is installed.
    /// </summary>
    public string PlatformVersionAsString { get { throw new NotImplementedException("No platform information handler defined"); } set { throw new NotImplementedException("No platform information handler defined"); } }
    public ushort PlatformID { get { throw new NotImplementedException("No platform information handler defined"); } }
    public string PlatformVersionName { get { throw new NotImplementedException("No platform information handler defined"); } }
    public string FullyQualifiedDomainName { get { throw new NotImplementedException("No platform information handler defined"); } }
    public string MACAddresses { get { throw new NotImplementedException("No platform information handler defined"); } }
    public int SessionId { get { throw new NotImplementedException("No platform information handler defined"); } }
    public bool IsDCReachable { get { throw new NotImplementedException("No platform information handler defined"); } }
    /// <summary>
    /// This is the only member that does not throw; it returns null, so callers must check for null
    /// before requesting proxies.
    /// </summary>
    public IWebProxyConfiguration WebProxyConfiguration { get { return null; } }
    public string IPv4Address { get { throw new NotImplementedException("No platform information handler defined"); } }

    /// <summary>
    /// Because the method throws, the caller never receives Min, Max or Desired.
    /// </summary>
    public void GetConnectionNegotiatorEncryptionKeyLengths(out uint Min, out uint Max, out uint Desired)
    {  throw new NotImplementedException("No platform information handler defined");
    }
    public string ClientUniqueCode { get { throw new NotImplementedException("No platform information handler defined"); } }
    public string SystemUserName { get { throw new NotImplementedException("No platform information handler defined"); } }
  }

  public interface IPrxPlatformInfoHandler
  {
    string CurrentUsername { get; }
    string MachineName { get; }
    string PlatformName { get; }
    Version PlatformVersion { get; }
    string PlatformVersionAsString { get; set; }
    ushort PlatformID { get; }
    string PlatformVersionName { get; }
    string FullyQualifiedDomainName { get; }
    string MACAddresses { get; }
    int SessionId { get; }
    bool IsDCReachable { get; }
    IWebProxyConfiguration WebProxyConfiguration { get; }
    string IPv4Address { get; }
    void GetConnectionNegotiatorEncryptionKeyLengths(out uint Min, out uint Max, out uint Desired);
    string ClientUniqueCode { get; }
    string SystemUserName { get; }
  }

  public interface IWebProxyConfiguration
  {
    ProxyServerDef[] GetWebProxiesForUrl(Uri Url, ProxyListCompleteHandler Callback);
    /// <summary>
    /// Set and Get store and read one ProxyServerDef for each target Uri; ClearConnectMethodCache
    /// is the matching reset for those stored entries.
    /// </summary>
    void SetLastConnectMethodForUrl(Uri TargetUrl, ProxyServerDef ProxyServer);
    ProxyServerDef GetLastConnectMethodForUrl(Uri TargetUrl);
    void ClearConnectMethodCache();
  }

}
