namespace BrideNor.iOS.Common
{
  using BrideNor.Host;
  using BrideNor.Interfaces;
  using Proxy.Mono.Utility.PrxLog;
  using System;
  using System.Runtime.CompilerServices;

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
    }

    /// <summary>
    /// Flushes the logs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlushLogs()
    {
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
