/*
 * Supplies iOS host and platform facts: device identity, network addresses, platform version,
 * fixed values and a hashed client code. The constructor stores a config handler, creates the
 * proxy wrapper and subscribes to its LogToUser event, so proxy credential events end up in the
 * log. Most getters query the device or network on every read. Only ClientUniqueCode is cached,
 * under a lock. SystemUserName reads the stored config.
 */
using CoreFoundation;
using Foundation;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Proxy.Mono.Utility.Extensions;

namespace Proxy.Mono.IOS.PrxPlatformInfo
{
	public class PrxPlatformInfoIOS : IPrxPlatformInfoHandler
	{
		HttpProxyConfigurationWrapper httpProxyConfig;
		IPrxConfigHandler configHandler;

        /// <summary>
        /// Holds the hex hash that ClientUniqueCode computes on its first read. It is guarded by
        /// clientUniqueCodeCachedSync, so concurrent first reads compute it only once.
        /// </summary>
        string clientUniqueCodeCached;
        object clientUniqueCodeCachedSync = new object();

        InstanceLogger instanceLogger;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public PrxPlatformInfoIOS(IPrxConfigHandler config = null)
		{
            // The logger is set first because the Log property returns this field, and it stays
            // null until this assignment.
            instanceLogger = new InstanceLogger(Debug.Log, this);
			// A null config falls back to PrxConfigIOS, and SystemUserName reads from whichever
			// handler is stored here.
			Config = config ?? new PrxConfig.PrxConfigIOS();
            HttpProxyConfig = new HttpProxyConfigurationWrapper();

            // Turns each credential event into a warning. None and unrecognised reasons log
            // nothing, and user names pass through MaskString before they are written.
            httpProxyConfig.LogToUser += (ProxyUserPassLogArgs e) =>
            {
                var proxyYieldType = e.TargetUrl.Port == 443 ? ProxyYieldType.Https : ProxyYieldType.Http;
                switch (e.Reason)
                {
                    case ProxyUserPassLogReason.None:
                        break;
                    case ProxyUserPassLogReason.NtlmSilentLoginSuccessful:
                        Log.w($"Successfully retrieved the user '{ PrxLog.MaskString(e.NewUserName) }' from the system and pass it to the platform for proxy server '{ e.ProxyServer.Address}:{ e.ProxyServer.Port}'. The configuration 'SystemUserName' was updated with those values for future reference.");
                        break;
                    case ProxyUserPassLogReason.NtlmExplicitLogin:
                        Log.w($"arget URL '{e.TargetUrl}' passed on proxy declaration retrieval ('{ proxyYieldType }') and require NTLM explicit login. The user '{ PrxLog.MaskString(e.NewUserName)}' will replace '{ PrxLog.MaskString(e.OldUserName)}' for proxy server '{ e.ProxyServer.Address}:{ e.ProxyServer.Port}'.The configuration 'SystemUserName' was updated with the new values for future reference.");
                        break;
                    case ProxyUserPassLogReason.ProxyDetectedUserValueDiffer:
                        Log.w($"arget URL '{ e.TargetUrl}' passed on proxy declaration retrieval ('{ proxyYieldType }') and the proxy server reported different user value. The user '{ PrxLog.MaskString(e.NewUserName)}' will replace '{ PrxLog.MaskString(e.OldUserName)}' for proxy server '{ e.ProxyServer.Address}:{ e.ProxyServer.Port}'.The configuration 'SystemUserName' was updated with the new values for future reference.");
                        break;
                    case ProxyUserPassLogReason.ProxyDetectedUserValueSame:
                        Log.w($"Target URL '{ e.TargetUrl}' passed on proxy declaration retrieval ('{ proxyYieldType }') and the proxy server reported the same user '{ PrxLog.MaskString(e.NewUserName)}' as stored in the system for proxy server '{ e.ProxyServer.Address}:{ e.ProxyServer.Port}'");
                        break;
                    default:
                        break;
                }
            };

            // The value is captured once here, while PlatformVersion and PlatformVersionName read
            // the device version on every access. The setter can overwrite it later.
            PlatformVersionAsString = iOSVersionAsString;

            SessionId = 1;
		}


        public string CurrentUsername { [MethodImpl(MethodImplOptions.NoInlining)] get => Environment.UserName; }
        public string MachineName { [MethodImpl(MethodImplOptions.NoInlining)] get => UIKit.UIDevice.CurrentDevice.Name; }
        /// <summary>
        /// Joins the host name and domain name with a dot and drops empty parts. A host "phone"
        /// with an empty domain gives "phone", and with "corp.local" it gives "phone.corp.local".
        /// </summary>
        public string FullyQualifiedDomainName { [MethodImpl(MethodImplOptions.NoInlining)] get => string.Join(".", new[] { IPGlobalProperties.GetIPGlobalProperties().HostName, IPGlobalProperties.GetIPGlobalProperties().DomainName }.Where(s => !string.IsNullOrEmpty(s))); }
        /// <summary>
        /// Gives a comma-separated list of the hex addresses of all non-loopback interfaces,
        /// skipping interfaces whose physical address string is empty.
        /// </summary>
        public string MACAddresses { [MethodImpl(MethodImplOptions.NoInlining)] get => string.Join(",", NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(n => n.GetPhysicalAddress().ToString()).Where(a => a.Length > 0)); }
        public int SessionId { [MethodImpl(MethodImplOptions.NoInlining)] get; }
        public bool IsDCReachable { [MethodImpl(MethodImplOptions.NoInlining)] get => false; }
        public IWebProxyConfiguration WebProxyConfiguration { [MethodImpl(MethodImplOptions.NoInlining)] get => httpProxyConfig; }
        /// <summary>
        /// Returns the first IPv4 unicast address on an up, non-loopback interface, in enumeration
        /// order, or an empty string when there is none.
        /// </summary>
        public string IPv4Address { [MethodImpl(MethodImplOptions.NoInlining)] get => NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).SelectMany(n => n.GetIPProperties().UnicastAddresses).FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? ""; }
        public string PlatformName { [MethodImpl(MethodImplOptions.NoInlining)] get => "iOS"; }
        /// <summary>
        /// Falls back to version 0.0 when the system version text does not parse.
        /// </summary>
        public Version PlatformVersion { [MethodImpl(MethodImplOptions.NoInlining)] get => Version.TryParse(iOSVersionAsString, out Version v) ? v : new Version(); }
        public string PlatformVersionAsString { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public string PlatformVersionName { [MethodImpl(MethodImplOptions.NoInlining)] get => $"iOS {iOSVersionAsString}"; }
        public ushort PlatformID { [MethodImpl(MethodImplOptions.NoInlining)] get => 2; /* HostServerPlatform.IOS */ }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetConnectionNegotiatorEncryptionKeyLengths(out UInt32 Min, out UInt32 Max, out UInt32 Desired)
        {
            // These are fixed values, with Desired 512 lying between Min 64 and Max 1024.
            Min = 64;
            Max = 1024;
            Desired = 512;
        }

        /// <summary>
        /// These write-only setters are used only by the constructor, and reads go straight to the
        /// backing fields.
        /// </summary>
        private HttpProxyConfigurationWrapper HttpProxyConfig { [MethodImpl(MethodImplOptions.NoInlining)] set => httpProxyConfig = value; }
        private IPrxConfigHandler Config { [MethodImpl(MethodImplOptions.NoInlining)] set => configHandler = value; }


        public string ClientUniqueCode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (clientUniqueCodeCachedSync)
                {
                    // A null or blank cache counts as missing. Once set, the 32-character hex
                    // string is never blank, so later reads return it without hashing again.
                    if (string.IsNullOrWhiteSpace(clientUniqueCodeCached))
                    {
                        // The input is the MAC list, the FQDN and the literal IOS joined by "|"
                        // and encoded as UTF-16. The code reflects the interfaces and host name at
                        // first read and then stays fixed for this instance.
                        var data = Encoding.Unicode.GetBytes($"{ MACAddresses }|{ FullyQualifiedDomainName }|IOS");
                        byte[] result = MD5.Create().ComputeHash(data);

                        // step 2, convert byte array to hex string
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < result.Length; i++)
                        {
                            // The "X2" format gives two uppercase hex digits per byte, so the
                            // 16-byte MD5 digest becomes 32 characters.
                            sb.Append(result[i].ToString("X2"));
                        }

                        clientUniqueCodeCached = sb.ToString();
                        // Send the MAC-Address from the client to the server
                        // This will be used to verify that the tunnel is authenticated to a traffic session
                        Log.w("Client is sending MAC Addresses \"" + MACAddresses + "\"  to the gateway for authentication. Unique code = '" + clientUniqueCodeCached + "'");
                    }

                    return clientUniqueCodeCached;
                }
            }
        }

        public string SystemUserName
        {
            // The value is looked up in the config handler on every access and is never cached
            // here.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => configHandler.GetValue<string>("SystemUserName");
        }

        /// <summary>
        /// This is the source for PlatformVersion, PlatformVersionName and the
        /// PlatformVersionAsString value set in the constructor.
        /// </summary>
        string iOSVersionAsString { [MethodImpl(MethodImplOptions.NoInlining)] get => UIKit.UIDevice.CurrentDevice.SystemVersion; }

        /// <summary>
        /// Every Log.w call in this class, including those in the constructor's event handler,
        /// resolves to this per-instance logger.
        /// </summary>
        private Proxy.Mono.Utility.PrxLog.InstanceLogger Log
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => instanceLogger;
        }
	}
}
