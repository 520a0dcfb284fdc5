/*
 * Supplies iOS platform details to the proxy layer through IPrxPlatformInfoHandler. The
 * constructor builds an HttpProxyConfigurationWrapper and a config handler, defaulting to the
 * NSUserDefaults-backed PrxConfigIOS. It keeps both in private fields that are reachable only
 * through write-only properties. The encryption key lengths are fixed constants.
 * HttpProxyConfigurationWrapper is the IWebProxyConfiguration type, with a nested class that pairs
 * a URL with a completion callback.
 */
using System;
using System.Runtime.CompilerServices;

using ObjCRuntime;
using Foundation;

using Proxy.Mono.Utility.PrxPlatformInfo;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.IOS.PrxConfig;

namespace Proxy.Mono.IOS.PrxPlatformInfo
{
    public sealed class PrxPlatformInfoIOS : IPrxPlatformInfoHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PrxPlatformInfoIOS(IPrxConfigHandler config = null)
        {
            this.HttpProxyConfig = new HttpProxyConfigurationWrapper();
            // When no handler is passed, a PrxConfigIOS over the standard user defaults is used.
            // The inner assignment sets the same field as the outer one.
            this.Config = config ?? (Config = new PrxConfigIOS());
            // Paired by name with clientUniqueCodeCached and created here, so it is non-null from
            // construction on.
            clientUniqueCodeCachedSync = new object();
        }

        private HttpProxyConfigurationWrapper HttpProxyConfig
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                httpProxyConfig = value;
            }
        }

        private IPrxConfigHandler Config
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                config = value;
            }
        }
        
        
        /// <summary>
        /// The result is the same on every call: Min 64, Max 1024, Desired 512, so Desired lies
        /// inside the Min to Max range.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetConnectionNegotiatorEncryptionKeyLengths(out uint Min, out uint Max, out uint Desired)
        {
            Min = 64;
            Max = 1024;
            Desired = 512;
        }

        /// <summary>
        /// These auto-properties have no setter, so only a constructor of this class could assign
        /// them.
        /// </summary>
        public string CurrentUsername { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        public string MachineName { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        public string FullyQualifiedDomainName { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        public string MACAddresses { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        public int SessionId { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        public bool IsDCReachable { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        public IWebProxyConfiguration WebProxyConfiguration { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        public string IPv4Address { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        public string ClientUniqueCode { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        public string PlatformName { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        private string PlatformVersionAsString { [MethodImpl(MethodImplOptions.NoInlining)]get; }

        private HttpProxyConfigurationWrapper httpProxyConfig;
        private IPrxConfigHandler config;
        private string clientUniqueCodeCached;
        private object clientUniqueCodeCachedSync;
    }

    /// <summary>
    /// One instance is created per PrxPlatformInfoIOS and stored in its httpProxyConfig field. It
    /// declares no fields of its own.
    /// </summary>
    public sealed class HttpProxyConfigurationWrapper : IWebProxyConfiguration
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HttpProxyConfigurationWrapper()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLastConnectMethodForUrl(Uri TargetUrl, ProxyServerDef ProxyServer)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectProxyListInBackground(Object UrlObj)
        {
        }

        /// <summary>
        /// Bundles a target URL with the ProxyListCompleteHandler to call, so both can be passed as
        /// a single object.
        /// </summary>
        private sealed class TaskParams
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public TaskParams(Uri TargetUrl, ProxyListCompleteHandler Callback)
            {
                // Both references are stored as given, null included.
                this.TargetUrl = TargetUrl;
                this.Callback = Callback;
            }

            public Uri TargetUrl;
            public ProxyListCompleteHandler Callback;
        }

    }
}
