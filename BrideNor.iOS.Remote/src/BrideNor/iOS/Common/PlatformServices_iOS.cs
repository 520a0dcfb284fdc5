namespace BrideNor.iOS.Common
{
  using BrideNor.Host;
  using BrideNor.Interfaces;
  using Foundation;
  using Proxy.Mono.Common.PrxClipboard;
  using Proxy.Mono.IOS.PrxConfig;
  using Proxy.Mono.IOS.PrxLog;
  using Proxy.Mono.IOS.PrxPlatformInfo;
  using Proxy.Mono.Transport.Security;
  using Proxy.Mono.Transport.TransportSSL;
  using Proxy.Mono.Transport.TransportTCP;
  using Proxy.Mono.Transport.TransportWebSockets;
  using Proxy.Mono.Utility.PrxLog;
  using System;
  using System.IO;
  using System.Runtime.CompilerServices;
  using System.Security.Authentication;

  /// <summary>
  /// Platform services for iOS.
  /// </summary>
  internal sealed class PlatformServices_iOS : IPlatformServices
  {
    /// <summary>
    /// The native logger.
    /// </summary>
    private IPrxLog nativeLogger;
    /// <summary>
    /// The file logging.
    /// </summary>
    private MobileLog fileLogging;

    /// <summary>
    /// Initializes a new instance of the <see cref="BrideNor.iOS.Common.PlatformServices_iOS"/> class.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlatformServices_iOS()
    {
      // The extension keeps its settings in the app group's suite, which it shares with the app.
      Config = new PrxConfigIOS(new NSUserDefaults(SharedSuiteName, NSUserDefaultsType.SuiteName));
      PlatformInfo = new PrxPlatformInfoIOS(Config);
      AppVersionAsString = NSBundle.MainBundle.InfoDictionary["CFBundleVersion"]?.ToString() ?? "";
      AppVersion = Version.TryParse(AppVersionAsString, out Version version) ? version : new Version();
    }

    /// <summary>
    /// The app group's suite and the keys under which the app reads the sharing state (a
    /// SharingState name), its type (a SharingType name) and its error.
    /// </summary>
    public const string SharedSuiteName = "group.BrideNor.iOS";
    public const string SharingStateKey = "SharingState";
    public const string SharingTypeKey = "SharingType";
    public const string SharingErrorKey = "SharingError";

    public IPrxLog Logger => nativeLogger;
    public Proxy.Mono.Utility.PrxConfig.IPrxConfigHandler Config { get; }
    public Proxy.Mono.Utility.PrxPlatformInfo.IPrxPlatformInfoHandler PlatformInfo { get; }
    public ICryptoV6Factory CreateCryptoV6Factory() => new CryptoV6Factory(null, null);
    public ClipboardServices CreateClipboardServices() => new ClipboardServices();

    // The extension is not opened with a URL and reads no managed configuration: the app does.
    public string GetUrlInvocationString(bool resetUrl) => string.Empty;
    public event EventHandler<EventArgs> UrlInvocationStringReady;
    public MDMConfiguration GetMDMConfiguarion() => null;
    public event EventHandler<EventArgs> MDMConfigurationChanged;
    public void SubscribeForMDMConfigurationChange() { }
    public void UnsubscribeFromMDMConfigurationChange() { }

    public string PrepareLogFilesForSharingAsArchive() => fileLogging?.CreateArchiveOfLogFilesForSharing();
    public void DeleteLogFiles() => fileLogging?.DeleteLogFiles();
    public long CalculateLogFilesSize() => fileLogging?.CalculateLogFilesSize() ?? 0;
    public void Pause() => fileLogging?.Pause();
    public void Resume() => fileLogging?.Resume();
    public void Stop() => fileLogging?.Stop();

    /// <summary>
    /// Saves the sharing state where the app reads it.
    /// </summary>
    public void SaveSharingState(SharingStateSummary summary)
    {
      var shared = new NSUserDefaults(SharedSuiteName, NSUserDefaultsType.SuiteName);
      shared.SetString(summary.LastState.ToString(), SharingStateKey);
      shared.SetString(summary.SharingType.ToString(), SharingTypeKey);
      shared.SetString(summary.LastError?.Message, SharingErrorKey);
    }

    /// <summary>
    /// Gets the app version.
    /// </summary>
    /// <value>The app version.</value>
    public Version AppVersion
    {
      // Get-only auto-property, so it can only be assigned during construction.
      [MethodImpl(MethodImplOptions.NoInlining)]
      get; 
    }

    /// <summary>
    /// Initializes the platform services.
    /// </summary>
    /// <param name="enable">The initialization flag.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(bool enable)
    {
      Proxy.Mono.Utility.PrxConfig.Global.Handler = Config;
      Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler = PlatformInfo;
      NativeLogger = new AslLogger();
      try
      {
        string logPath = Path.Combine(NSSearchPath.GetDirectories(NSSearchPathDirectory.DocumentDirectory, NSSearchPathDomain.User)[0], "ProxyDiagnosticLogs");
        Directory.CreateDirectory(logPath);
        FileLogging = new MobileLog();
        LogManager.PrxLog = fileLogging.Init(MobileConstants.EXTENSION_LOG_PATTERN, null, logPath, 16384, 1048576, 41943040, nativeLogger);
      }
      catch (Exception ex)
      {
        nativeLogger.WriteException(nameof(PlatformServices_iOS) + "::" + nameof(Initialize), 0, ex);
        LogManager.PrxLog = nativeLogger;
      }
      LogManager.LogLevel = enable ? LogLevel.Info : LogLevel.None;
      TransportWebSockets.Initialize(SslProtocols.Tls12);
      TransportSSL.Initialize(SslProtocols.Tls12);
      TransportTCP.Initialize();
      TlsUpgradeProvider.Initialize(SslProtocols.Tls12);
      Proxy.Mono.Utility.PrxConfig.Global.Version = AppVersion;
    }

    /// <summary>
    /// Flushes the logs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlushLogs()
    {
      fileLogging?.Flush();
    }

    /// <summary>
    /// Gets the application version as string.
    /// </summary>
    /// <value>The application version as string.</value>
    private string AppVersionAsString
    {
      // Get-only auto-property with the same construction-time-only assignment rule as AppVersion.
      [MethodImpl(MethodImplOptions.NoInlining)]
      get; 
    }

    /// <summary>
    /// Sets the native logger.
    /// </summary>
    /// <value>The native logger.</value>
    private IPrxLog NativeLogger
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        // Replaces the stored logger reference without disposing or flushing the previous one.
        nativeLogger = value;
      }
    }

    /// <summary>
    /// Sets the file logging.
    /// </summary>
    /// <value>The file logging.</value>
    private MobileLog FileLogging
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        // Replaces the file log reference; nothing here flushes the previous log first.
        fileLogging = value;
      }
    }
  }
}
