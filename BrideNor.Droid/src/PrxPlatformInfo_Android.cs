/*
 * The platform information the host reports to the gateway, for Android (modelled on
 * PrxPlatformInfoIOS). Android hands the app no proxy list: every URL is reached directly.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Android.OS;
using BrideNor.Droid;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;

namespace Proxy.Mono.Android.PrxPlatformInfo;

public class PrxPlatformInfo_Android : IPrxPlatformInfoHandler
{
    readonly IPrxConfigHandler configHandler;

    string clientUniqueCodeCached;
    readonly object clientUniqueCodeCachedSync = new object();

    readonly InstanceLogger Log;

    public PrxPlatformInfo_Android(IPrxConfigHandler config = null)
    {
        Log = new InstanceLogger(DebugLogger.Log, this);
        configHandler = config ?? new PrxConfig.PrxConfig_Android();
        PlatformVersionAsString = Build.VERSION.Release;
        SessionId = 1;
    }

    public string CurrentUsername => Environment.UserName;
    public string MachineName => Build.Model;
    public string FullyQualifiedDomainName => string.Join(".", new[] { IPGlobalProperties.GetIPGlobalProperties().HostName, IPGlobalProperties.GetIPGlobalProperties().DomainName }.Where(s => !string.IsNullOrEmpty(s)));
    public string MACAddresses => string.Join(",", NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(n => n.GetPhysicalAddress().ToString()).Where(a => a.Length > 0));
    public int SessionId { get; }
    public bool IsDCReachable => false;
    public IWebProxyConfiguration WebProxyConfiguration => null;
    public string IPv4Address => NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).SelectMany(n => n.GetIPProperties().UnicastAddresses).FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? "";
    public string PlatformName => "Android";
    public Version PlatformVersion => Version.TryParse(Build.VERSION.Release, out Version v) ? v : int.TryParse(Build.VERSION.Release, out int major) ? new Version(major, 0) : new Version();
    public string PlatformVersionAsString { get; set; }
    public string PlatformVersionName => $"Android {Build.VERSION.Release}";
    public ushort PlatformID => 3; /* HostServerPlatform.Android */

    public void GetConnectionNegotiatorEncryptionKeyLengths(out uint Min, out uint Max, out uint Desired)
    {
        Min = 64;
        Max = 1024;
        Desired = 512;
    }

    public string ClientUniqueCode
    {
        get
        {
            lock (clientUniqueCodeCachedSync)
            {
                if (string.IsNullOrWhiteSpace(clientUniqueCodeCached))
                {
                    byte[] result = MD5.HashData(Encoding.Unicode.GetBytes($"{MACAddresses}|{FullyQualifiedDomainName}|ANDROID"));
                    clientUniqueCodeCached = Convert.ToHexString(result);
                    // Send the MAC-Address from the client to the server
                    // This will be used to verify that the tunnel is authenticated to a traffic session
                    Log.WriteInfo("Client is sending MAC Addresses \"{0}\" to the gateway for authentication. Unique code = '{1}'", MACAddresses, clientUniqueCodeCached);
                }
                return clientUniqueCodeCached;
            }
        }
    }

    public string SystemUserName
    {
        get
        {
            configHandler.GetValue("SystemUserName", out string value);
            return value;
        }
    }
}
