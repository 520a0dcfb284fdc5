using System;
using BrideNor.Host;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;

namespace ProxyPortLog;

/// <summary>
/// What CommonUtilities.Initialize takes from the iOS platform services: their config and platform
/// info handlers, the app version, the native logger and the file log. PlatformServices_iOS sets
/// Instance when it is made.
/// </summary>
public sealed class PlatformUtilitiesImpl
{
    public static PlatformUtilitiesImpl Instance { get; set; } = null!;

    public required IPrxConfigHandler Config { get; init; }
    public required IPrxPlatformInfoHandler PlatformInfo { get; init; }
    public required Version AppVersion { get; init; }
    public required IPrxLog NativeLogger { get; init; }
    public required MobileLog FileLogging { get; init; }
}
