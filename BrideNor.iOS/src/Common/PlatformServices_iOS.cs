/*
 * Supplies the iOS side of IPlatformServices: logging setup and cleanup, app and OS versions, URL
 * invocation hand-off, and notice of MDM configuration changes. Initialize registers a URL
 * protocol class and, when asked, starts a native PrxLog and a rolling MobileLog, which FlushLogs
 * and DeleteLogFiles later act on. A URL passed to SetUrlInvocationString is stored and announced
 * through UrlInvocationStringReady. SubscribeForMDMConfigurationChange watches NSUserDefaults
 * changes and, after skipping the first notification, raises MDMConfigurationChanged;
 * UnsubscribeFromMDMConfigurationChange stops this and resets the counter that drives the skip.
 */
using System;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxPlatformInfo;
using BrideNor.Host;
using Foundation;
using ObjCRuntime;
using Photos;
using ReplayKit;
using UIKit;
using BrideNor.Interfaces;
using System.Globalization;
using BrideNor.iOS;

namespace BrideNor.iOS.Common
{
    internal sealed class PlatformServices_iOS : IPlatformServices
    {
        private static bool _subscribedForMDMConfigurationChange;
        private string _urlInvocationString;
        private IPrxLog _nativeLogger;
        private MobileLog _fileLogging;
        private EventHandler<EventArgs> _urlInvocationStringReady;
        private EventHandler<EventArgs> _mdmConfigurationChanged;
        private NSObject _defaultsChangedObserver;

        private static bool SubscribedForMDMConfigurationChange { set => _subscribedForMDMConfigurationChange = value; }

        private string UrlInvocationString { set => _urlInvocationString = value; }
        private IPrxLog NativeLogger { set => _nativeLogger = value; }
        private MobileLog FileLogging { set => _fileLogging = value; }

        #region Implementation of IPlatformServices
        public void Initialize(bool enableLogging)
        {
            // Registers the Objective-C class named "TLSCLientAuth" with NSUrlProtocol, whether or
            // not logging is enabled.
            var stream = NSUrlProtocol.RegisterClass(new Class("TLSCLientAuth"));
            Log.Information("Stream set via NSUrlProtocol");

            if (enableLogging)
            {
                // Logs go under the user's first Documents directory, in the PrxLog.SubDir
                // subfolder.
                var basedir = NSSearchPath.GetDirectories(NSSearchPathDirectory.DocumentDirectory, NSSearchPathDomain.User);
                var logPath = new NSString(basedir[0]);
                logPath = logPath.AppendPathComponent(new NSString(PrxLog.SubDir));
                var prxLog = new PrxLog(logPath, Log.InstanceName, Log.HeaderFromRuntime(NSBundle.MainBundle, GetType().Assembly));
                NativeLogger = prxLog;
                Log.Information("Logging will be done by native IPrxLog");
            }

            if (enableLogging)
            {
                // Rolls daily with a 10485760-byte (10 MB) figure, a source filter built from this
                // class's namespace, giving "BrideNor.iOS.Common*", and a count of 7.
                FileLogging = new MobileLog(Serilog.RollingInterval.Day, 10485760 /*10 MB*/, new[] { $"{GetType().Namespace}*" }, 7 /*for a week*/);
                Log.Information("Logging by MobileLog started");
            }
        }

        public void FlushLogs()
        {
            Log.Information("FlushLogs() called");
            // Flushing is done by disposing the MobileLog; does nothing if Initialize ran with
            // logging off.
            _fileLogging?.Dispose();
        }

        /// <summary>
        /// Read once, when the instance is built, from the bundle's CFBundleShortVersionString.
        /// </summary>
        public Version AppVersion { get; } = NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"].VersionFromString();

        public string PlatformVersionAsString { get; } = UIDevice.CurrentDevice.SystemVersion.ToString(CultureInfo.InvariantCulture);
        #endregion

        #region Implementation of IPlatformServices
        public event EventHandler<EventArgs> UrlInvocationStringReady { add => _urlInvocationStringReady += value; remove => _urlInvocationStringReady -= value; }
        /// <summary>
        /// Called with the URL's absolute string when the app is opened by URL; the value is stored
        /// before subscribers are told, so handlers run after it is set.
        /// </summary>
        public void SetUrlInvocationString(string value)
        {
            UrlInvocationString = value;
            _urlInvocationStringReady?.Invoke(this, new EventArgs());
        }

        public event EventHandler<EventArgs> MDMConfigurationChanged { add => _mdmConfigurationChanged += value; remove => _mdmConfigurationChanged -= value; }
        public void SubscribeForMDMConfigurationChange()
        {
            Log.Information("SubscribeForMDMConfigurationChange called");
            NSUserDefaults.StandardUserDefaults.IntForKey(Constants.KeyPushMDMSettings);
            NSUserDefaults.StandardUserDefaults.Synchronize();
            // Marks the observer as freshly attached, so DefaultsChangedAction skips its first
            // notification.
            ConfigChangedCount = nint.MinValue;
            // Removes any earlier observer so that repeated calls leave a single handler attached.
            if (_defaultsChangedObserver != null)
                NSNotificationCenter.DefaultCenter.RemoveObserver(_defaultsChangedObserver);
            _defaultsChangedObserver = NSNotificationCenter.DefaultCenter.AddObserver(NSUserDefaults.DidChangeNotification, DefaultsChangedAction);
            SubscribedForMDMConfigurationChange = true;
        }
        /// <summary>
        /// Starts at nint.MinValue, moves to MinValue + 1 on the first notification, then rises by
        /// one per change that raises the event.
        /// </summary>
        private nint ConfigChangedCount { get; set; }

        public void UnsubscribeFromMDMConfigurationChange()
        {
            Log.Information("UnsubscribeFromMDMConfigurationChange called");
            if (_defaultsChangedObserver != null)
            {
                NSNotificationCenter.DefaultCenter.RemoveObserver(_defaultsChangedObserver);
                _defaultsChangedObserver = null;
            }
            SubscribedForMDMConfigurationChange = false;
            // Resets the counter so the next subscription again skips its first notification.
            ConfigChangedCount = nint.MinValue;
        }

        /// <summary>
        /// Worked case: after subscribing, the count is MinValue; the first defaults change sets it
        /// to MinValue + 1 and raises nothing; the second passes the first test, sets it to
        /// MinValue + 2 and raises MDMConfigurationChanged.
        /// </summary>
        private void DefaultsChangedAction(NSNotification nsNotification)
        {
            if (ConfigChangedCount > nint.MinValue)
            {
                Log.Information("SubscribedForMDMConfigurationChange: ConfigChangedCount has = {Count}", ConfigChangedCount);
                try { Log.Information($"{nameof(_mdmConfigurationChanged)} = {_mdmConfigurationChanged}"); }
                catch (Exception ex) { Log.Error($"SubscribedForMDMConfigurationChange: ConfigChangedCount = {ConfigChangedCount} Exception = {ex.Message}"); }
                ConfigChangedCount++;
                try
                {
                    // Handler exceptions are caught and logged so they do not escape the
                    // notification callback.
                    _mdmConfigurationChanged?.Invoke(this, new EventArgs());
                    Log.Information("SubscribedForMDMConfigurationChange: MDM Configuration Changed event spin-up complete");
                }
                catch (Exception ex) { Log.Error("SubscribedForMDMConfigurationChange: Mobile Configuration Changed event spin-up failed: {Message}", ex.Message); }
            }
            else if (ConfigChangedCount == nint.MinValue)
            {
                // Just loaded handler so ignore the first very expected event
                ConfigChangedCount = nint.MinValue + 1;
                Log.Information($"SubscribedForMDMConfigurationChange: ConfigChangedCount = {(ConfigChangedCount == long.MinValue ? "MinValue" : $"{ConfigChangedCount}")}");
            }
            else Log.Debug($"SubscribedForMDMConfigurationChange: ConfigChangedCount = {(ConfigChangedCount == long.MinValue ? "MinValue" : $"{ConfigChangedCount}")}");
        }
        #endregion

        #region Implementation of IPlatformServices
        public void DeleteLogFiles()
        {
            Log.Information("DeleteLogFiles called");
            // Deletes only the native PrxLog's files; does nothing if Initialize ran with logging
            // off.
            _nativeLogger?.DeleteLogFiles();
            Log.Information("DeleteLogFiles completed");
        }
        #endregion

        /// <summary>
        /// Objective-C wrappers, created once per instance.
        /// </summary>
        public IPrxPlatformInfoHandler PlatformInfo { get; } = new PrxPlatformInfoObjectiveCWrapper();

        public IPrxConfigHandler Config { get; } = new PrxConfigObjectiveCWrapper();

        private InstanceLogger Log { get; } = new InstanceLogger();
    }
}
