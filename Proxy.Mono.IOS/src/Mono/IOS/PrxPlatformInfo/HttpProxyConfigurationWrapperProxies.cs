// The half of the partial HttpProxyConfigurationWrapper that HttpProxyConfigurationWrapper.cs
// leaves out, and what both iOS platform-info files call and nothing else holds: the proxy
// user/pass log event with its arguments, user-name masking, the logger's w() and the typed
// configuration read. iOS hands the app no proxy list (collecting one is not supported), so every
// URL is reached directly, no last connect method is kept and no proxy login is ever logged.
using System;
using System.Threading;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;

namespace Proxy.Mono.IOS.PrxPlatformInfo
{
    public enum ProxyYieldType { Http, Https }

    public enum ProxyUserPassLogReason { None, NtlmSilentLoginSuccessful, NtlmExplicitLogin, ProxyDetectedUserValueDiffer, ProxyDetectedUserValueSame }

    public class ProxyUserPassLogArgs
    {
        public Uri TargetUrl;
        public ProxyUserPassLogReason Reason;
        public string NewUserName, OldUserName;
        public ProxyServerDef ProxyServer;
    }

    public partial class HttpProxyConfigurationWrapper
    {
        InstanceLogger log;

        public event Action<ProxyUserPassLogArgs> LogToUser;

        InstanceLogger Log => log ??= new InstanceLogger(Debug.Log, this);

        public ProxyServerDef[] GetWebProxiesForUrl(Uri Url, ProxyListCompleteHandler Callback)
        {
            if (Callback != null)
                ThreadPool.QueueUserWorkItem(CollectProxyListInBackground, new TaskParams(Url, Callback));
            return new ProxyServerDef[0];
        }

        public ProxyServerDef GetLastConnectMethodForUrl(Uri TargetUrl) => null;
    }

    static class PrxLog
    {
        // Keeps a user name's first letter only.
        public static string MaskString(string value) => string.IsNullOrEmpty(value) ? value : value[0] + new string('*', value.Length - 1);
    }
}

namespace Proxy.Mono.Utility.Extensions
{
    public enum Severity { Info, Warning }

    public static class PrxExtensions
    {
        public static void w(this InstanceLogger log, string message, Severity severity = Severity.Info)
        {
            if (severity == Severity.Warning) log.WriteWarning("{0}", message);
            else log.WriteInfo("{0}", message);
        }

        public static T GetValue<T>(this IPrxConfigHandler config, string name)
        {
            config.GetValue(name, out string value);
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
