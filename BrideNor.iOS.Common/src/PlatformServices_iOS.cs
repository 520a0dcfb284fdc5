using Foundation;
using System;
using System.Runtime.CompilerServices;
using BrideNor.Host;
using BrideNor.Host.EventLogging;
using BrideNor.Interfaces;
using ProxyPortLog;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.IOS.PrxConfig;
using Proxy.Mono.IOS.PrxLog;
using Proxy.Mono.IOS.PrxPlatformInfo;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxLog;
using ReplayKit;
using UIKit;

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
    /// The managed configuration seen last: a defaults change raises the MDM change event only when it differs.
    /// </summary>
    private MDMConfiguration? _lastMDMConfiguration;

    /// <summary>
    /// The app group's suite, shared with the broadcast extension, and the keys under which the
    /// extension saves its sharing state (a SharingState name), type (a SharingType name) and error.
    /// </summary>
    public const string SharedSuiteName = "group.BrideNor.iOS";
    public const string SharingStateKey = "SharingState";
    public const string SharingTypeKey = "SharingType";
    public const string SharingErrorKey = "SharingError";

    /// <summary>
    /// The key of the managed configuration an MDM server pushes into the standard defaults.
    /// </summary>
    private const string ManagedConfigurationKey = "com.apple.configuration.managed";

    public PlatformServices_iOS()
    {
        Config = new PrxConfigIOS(SharedDefaults);
        PlatformInfo = new PrxPlatformInfoIOS(Config);
        NativeLogger = new AslLogger();
        FileLogging = new MobileLog();
        PlatformUtilitiesImpl.Instance = new PlatformUtilitiesImpl { Config = Config, PlatformInfo = PlatformInfo, AppVersion = AppVersion, NativeLogger = _nativeLogger!, FileLogging = _fileLogging! };
    }

    /// <summary>
    /// The system broadcast picker; the start button's handler places it over the button.
    /// </summary>
    public static RPSystemBroadcastPickerView? BroadcastPickerView { get; set; }

    /// <summary>
    /// Make Platform Generic.
    /// </summary>
    /// <param name="enableLogging">log level </param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(bool enableLogging)
    {
        CommonUtilities.LaunchTunnelFrameworkEvents += _fileLogging!.OnLaunchTunnelFrameworkEvents;
        CommonUtilities.LaunchTunnelCoreEvents += _fileLogging!.OnLaunchTunnelCoreEvents;
        CommonUtilities.LaunchTunnelCoreEvents?.Invoke(this, EventArgs.Empty);

        CommonUtilities.Initialize(enableLogging, PlatformUtilitiesImpl.Instance);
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
            if (Version.TryParse(ver, out Version? parsed)) return parsed;
            return int.TryParse(ver, out int build) && build >= 0 ? new Version(build, 0) : new Version();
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
        _lastMDMConfiguration = GetMDMConfiguarion();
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
        MDMConfiguration? mdmConfiguration = GetMDMConfiguarion();
        if (Equals(mdmConfiguration, _lastMDMConfiguration))
            return;
        _lastMDMConfiguration = mdmConfiguration;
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
    public ICryptoV6Factory CreateCryptoV6Factory()
    {
        // No platform DH or SSPI factory: CryptoV6 uses its managed Diffie-Hellman.
        return new CryptoV6Factory(null, null);
    }

    public ClipboardServices CreateClipboardServices()
    {
        return new ClipboardServices();
    }

    /// <summary>
    /// Sets the URL the app was opened with (AppDelegate.OpenUrl).
    /// </summary>
    public void SetUrlInvocationString(string value)
    {
        UrlInvocationString = value;
    }

    public string GetUrlInvocationString(bool resetUrl)
    {
        string retVal = _urlInvocationString;
        if (resetUrl)
            _urlInvocationString = string.Empty;
        return retVal;
    }

    /// <summary>
    /// The managed configuration an MDM server pushed, or null when it holds none of the settings.
    /// </summary>
    public MDMConfiguration? GetMDMConfiguarion()
    {
        NSDictionary? managedConfig = NSUserDefaults.StandardUserDefaults.DictionaryForKey(ManagedConfigurationKey);
        if (managedConfig == null)
            return null;
        bool foundDesiredSetting = false;
        var retVal = new MDMConfiguration();
        string? val = managedConfig[MDMConfiguration.EXTERNAL_SETTINGS_URL]?.ToString();
        if (!string.IsNullOrEmpty(val))
        {
            retVal.ExternalSettingsUrl = val;
            foundDesiredSetting = true;
        }
        val = managedConfig[MDMConfiguration.INTERNAL_SETTINGS_URL]?.ToString();
        if (!string.IsNullOrEmpty(val))
        {
            retVal.InternalSettingsUrl = val;
            foundDesiredSetting = true;
        }
        if (managedConfig[MDMConfiguration.RESET_SETTINGS] is NSNumber resetSettings)
        {
            retVal.ResetSettings = resetSettings.BoolValue;
            foundDesiredSetting = true;
        }
        if (managedConfig[MDMConfiguration.RESET_GATEWAYS] is NSNumber resetGateways)
        {
            retVal.ResetGateways = resetGateways.BoolValue;
            foundDesiredSetting = true;
        }
        return foundDesiredSetting ? retVal : null;
    }

    public string? PrepareLogFilesForSharingAsArchive()
    {
        return _fileLogging?.CreateArchiveOfLogFilesForSharing();
    }

    public long CalculateLogFilesSize()
    {
        return _fileLogging?.CalculateLogFilesSize() ?? 0;
    }

    /// <summary>
    /// Presents the system broadcast picker; the user's choice there starts the broadcast extension.
    /// </summary>
    public void StartSharing(SharingType sharingType)
    {
        InvokeBroadcastPicker();
    }

    /// <summary>
    /// An app can't end a broadcast itself: the picker is presented again for the user to stop it.
    /// </summary>
    public void StopSharing()
    {
        InvokeBroadcastPicker();
    }

    private static void InvokeBroadcastPicker()
    {
        var picker = BroadcastPickerView ??= new RPSystemBroadcastPickerView { ShowsMicrophoneButton = false };
        picker.BeginInvokeOnMainThread(() =>
        {
            // The picker view is the button that is tapped, and the system picker appears over it.
            foreach (UIView view in picker.Subviews)
            {
                if (view is UIButton button)
                {
                    button.SendActionForControlEvents(UIControlEvent.TouchUpInside);
                    break;
                }
            }
        });
    }

    private static NSUserDefaults SharedDefaults => new NSUserDefaults(SharedSuiteName, NSUserDefaultsType.SuiteName);

    /// <summary>
    /// The sharing state the broadcast extension last saved in the shared suite.
    /// </summary>
    public SharingState SharingState =>
        Enum.TryParse(SharedDefaults.StringForKey(SharingStateKey), out SharingState state) ? state : SharingState.ServiceStopped;

    public SharingType SharingType =>
        Enum.TryParse(SharedDefaults.StringForKey(SharingTypeKey), out SharingType type) ? type : SharingType.None;

    public string? SharingError => SharedDefaults.StringForKey(SharingErrorKey);
}
