using System;
using System.IO;
using Foundation;
using Proxy.Mono.Utility.PrxLog;
using ProxyPortLog;

namespace BrideNor.Host.EventLogging;

/// <summary>
/// The iOS app's logging: the platform's handlers, the file log in the Documents folder (the
/// broadcast extension's files beside it are the app's to size, archive and clear), its level, and
/// the logging settings in the defaults.
/// </summary>
public static class CommonUtilities
{
    /// <summary>
    /// Raised once the file log is open.
    /// </summary>
    public static EventHandler? LaunchTunnelFrameworkEvents;

    /// <summary>
    /// Raised by the platform services as they start.
    /// </summary>
    public static EventHandler? LaunchTunnelCoreEvents;

    private static PlatformUtilitiesImpl? _platform;

    public static void Initialize(bool enableLogging, PlatformUtilitiesImpl platform)
    {
        _platform = platform;
        Proxy.Mono.Utility.PrxConfig.Global.Handler = platform.Config;
        Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler = platform.PlatformInfo;
        string logPath = Path.Combine(NSSearchPath.GetDirectories(NSSearchPathDirectory.DocumentDirectory, NSSearchPathDomain.User)[0], MobileConstants.LOG_DIR_NAME);
        try
        {
            Directory.CreateDirectory(logPath);
            LogManager.PrxLog = platform.FileLogging.Init(MobileConstants.PRIMARY_LOG_PATTERN, MobileConstants.EXTENSION_LOG_PATTERN, logPath, 16384, 1048576, 41943040, platform.NativeLogger);
            LaunchTunnelFrameworkEvents?.Invoke(platform, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            platform.NativeLogger.WriteException(nameof(CommonUtilities) + "::" + nameof(Initialize), 0, ex);
            LogManager.PrxLog = platform.NativeLogger;
        }
        LogManager.LogLevel = enableLogging ? LogLevel.Info : LogLevel.None;
        Proxy.Mono.Utility.PrxConfig.Global.Version = platform.AppVersion;
    }

    /// <summary>
    /// Loads the level and flags that MobileSettings.SaveLoggingSettings keeps in the config
    /// whenever the defaults change.
    /// </summary>
    public static void ProxyPortDefaultsChanged(NSNotification notification) => MobileHost.MobileSettingsInstance.LoadLoggingSettings();

    public static void FlushLogs() => _platform?.FileLogging.Flush();

    public static void Pause() => _platform?.FileLogging.Pause();

    public static void Resume() => _platform?.FileLogging.Resume();

    public static void Stop() => _platform?.FileLogging.Stop();
}
