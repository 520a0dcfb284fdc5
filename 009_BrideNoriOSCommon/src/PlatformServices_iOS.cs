using Foundation;
using System;
using System.Runtime.CompilerServices;
using BrideNor.Host;
using BrideNor.Host.EventLogging;
using BrideNor.Interfaces;
using ProxyPortLog;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.iOS.Common;

/// <summary>
/// The iOS platform services implementation.
/// </summary>
public sealed class PlatformServices_iOS : IPlatformServices 
{
    /// <summary>
    /// MDM change callback.
    /// </summary>
    private EventHandler<EventArgs> _mdmConfigurationChanged;

    /// <summary>
    /// URL invocation string callback.
    /// </summary>
    private EventHandler<EventArgs>? _urlInvocationStringReady;

    /// <summary>
    /// Subscribed to MDM change event.
    /// </summary>
    private static bool _subscribedForMDMConfigurationChange;

    /// <summary>
    /// The custom URL invocation string.
    /// </summary>
    private string _urlInvocationString = string.Empty;

    /// <summary>
    /// Native IOS Logger.
    /// </summary>
    private IPrxLog? _nativeLogger;

    /// <summary>
    /// Mobile Log object to handle logging.
    /// </summary>
    private MobileLog? _fileLogging;

    /// <summary>
    /// Observer token for the shared defaults change handler.
    /// </summary>
    private NSObject? _proxyPortDefaultsObserver;

    /// <summary>
    /// Observer token for the local defaults change handler.
    /// </summary>
    private NSObject? _defaultsChangedObserver;

    /// <summary>
    /// Make Platform Generic.
    /// </summary>
    /// <param name="startLogLevel">log level </param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(bool startLogLevel)
    {
        CommonUtilities.LaunchTunnelFrameworkEvents += _fileLogging!.OnLaunchTunnelFrameworkEvents;
        CommonUtilities.LaunchTunnelCoreEvents += _fileLogging!.OnLaunchTunnelCoreEvents;
        CommonUtilities.LaunchTunnelCoreEvents?.Invoke(this, EventArgs.Empty);

        CommonUtilities.Initialize(startLogLevel, PlatformUtilitiesImpl.Instance);
    }

    /// <summary>
    /// Flush logs to disk.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlushLogs()
    {
        CommonUtilities.FlushLogs();
    }

    /// <summary>
    /// Get the App version.
    /// </summary>
    public Version AppVersion
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            string? ver = NSBundle.MainBundle.InfoDictionary?["CFBundleVersion"]?.ToString();
            return ver is null ? new Version() : new Version(ver);
        }
    }

    /// <summary>
    /// Gets the application version of the native iOS.
    /// </summary>
    private string AppVersionAsString
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get {
            NSObject? obj = NSBundle.MainBundle.InfoDictionary?["CFBundleVersion"];
            return obj?.ToString() ?? string.Empty;
        }
    }

    public IPrxLog Logger 
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _nativeLogger!;
    }

    /// <summary>
    /// Gets the native Network Extension Specific Preferences implementation.
    /// </summary>
    public Proxy.Mono.Utility.PrxConfig.IPrxConfigHandler Config
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>
    /// Gets the native Platform Info implementation.
    /// </summary>
    public Proxy.Mono.Utility.PrxPlatformInfo.IPrxPlatformInfoHandler PlatformInfo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>
    /// URI invocation string event.
    /// </summary>
    public event EventHandler<EventArgs> UrlInvocationStringReady
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        add => _urlInvocationStringReady += value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        remove => _urlInvocationStringReady -= value;
    }

    /// <summary>
    /// MDM changes event.
    /// </summary>
    public event EventHandler<EventArgs> MDMConfigurationChanged
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        add => _mdmConfigurationChanged += value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        remove => _mdmConfigurationChanged -= value;
    }

    /// <summary>
    /// Sets a value indicating whether we have subscribed to MDM changes.
    /// </summary>
    private static bool SubscribedForMDMConfigurationChange
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _subscribedForMDMConfigurationChange = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubscribeForMDMConfigurationChange()
    {
        if (_subscribedForMDMConfigurationChange) return;

        _proxyPortDefaultsObserver = NSNotificationCenter.DefaultCenter.AddObserver(
            NSUserDefaults.DidChangeNotification, CommonUtilities.ProxyPortDefaultsChanged);
        _defaultsChangedObserver = NSNotificationCenter.DefaultCenter.AddObserver(
            NSUserDefaults.DidChangeNotification, DefaultsChangedAction);
        SubscribedForMDMConfigurationChange = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnsubscribeFromMDMConfigurationChange()
    {
        if (!_subscribedForMDMConfigurationChange) return;

        if (_proxyPortDefaultsObserver is not null)
            NSNotificationCenter.DefaultCenter.RemoveObserver(
                _proxyPortDefaultsObserver);
        if (_defaultsChangedObserver is not null)
            NSNotificationCenter.DefaultCenter.RemoveObserver(_defaultsChangedObserver);
        SubscribedForMDMConfigurationChange = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DefaultsChangedAction(NSNotification notification) {
        _mdmConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Deletes the log files.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteLogFiles() 
    {
        _fileLogging?.DeleteLogFiles();
    }

    /// <summary>
    /// Tells the service to move to a paused state.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause() {
        CommonUtilities.Pause();
    }

    /// <summary>
    /// Tells the service to move to a running state.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Resume()
    {
        CommonUtilities.Resume();
    }

    /// <summary>
    /// Tells the service to halt execution.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop()
    {
        CommonUtilities.Stop();
    }

    /// <summary>
    /// Sets the custom URL invocation string. Setting this value invokes a
    /// request to handle this string.
    /// </summary>
    /// <value>The URL invocation string.</value>
    private string UrlInvocationString 
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set {
            if (value == _urlInvocationString) 
                return;
            _urlInvocationString = value;
            _urlInvocationStringReady?.Invoke(this, EventArgs.Empty);
        }
    }

    private IPrxLog NativeLogger
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _nativeLogger = value;
    }

    /// <summary>
    /// Sets the file logging object used for log events.
    /// </summary>
    private MobileLog FileLogging
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _fileLogging = value;
    }
}
