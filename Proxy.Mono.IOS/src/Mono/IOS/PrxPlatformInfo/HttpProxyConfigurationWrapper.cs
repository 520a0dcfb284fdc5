/*
 * Implements the iOS side of the web proxy configuration contract, where connect-method caching
 * and background proxy-list collection are not supported. Each of those calls only writes a
 * warning to the log and returns. SetLastConnectMethodForUrl still checks its arguments first.
 */
using Proxy.Mono.Utility.Extensions;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;
using System;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.IOS.PrxPlatformInfo
{
	public partial class HttpProxyConfigurationWrapper : IWebProxyConfiguration
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public HttpProxyConfigurationWrapper()
		{
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLastConnectMethodForUrl(Uri TargetUrl, ProxyServerDef ProxyServer)
        {
            // The null checks run before the warning, so a null argument throws
            // ArgumentNullException even though neither value is used afterwards.
            if (TargetUrl == null)
                throw new ArgumentNullException(nameof(TargetUrl));

            if (ProxyServer == null)
                throw new ArgumentNullException(nameof(ProxyServer));

            Log.w("Not Supported. Ignored.", Severity.Warning);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearConnectMethodCache()
        {
            Log.w("Not Supported. Ignored.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectProxyListInBackground(object UrlObj)
        {
            Log.w(nameof(CollectProxyListInBackground) + ": Not Supported.");
        }

        /// <summary>
        /// Bundles a target URL with its completion callback into one object, a shape that an
        /// object-typed parameter such as UrlObj can carry.
        /// </summary>
        private class TaskParams
        {
            public Uri TargetUrl;
            public ProxyListCompleteHandler Callback;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public TaskParams(Uri TargetUrl, ProxyListCompleteHandler Callback)
            {
                this.TargetUrl = TargetUrl;
                this.Callback = Callback;
            }
        }
    }
}
