/*
 * Android implementation of the app's platform services. Initialize must run first: it installs
 * the Android config handler and sets up file logging, with a native logger as the fallback. It
 * then installs platform info built from that config, starts the transports and records the app
 * version. The activity reaches this class through SetMainActivity, which copies the launch URL
 * for GetUrlInvocationString and raises UrlInvocationStringReady. Enterprise settings are read on
 * demand from the device's application restrictions, and a broadcast receiver relays restriction
 * changes as MDMConfigurationChanged.
 */
using System;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.Content;

using Application = Android.App.Application;
using Environment = System.Environment;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;

using BrideNor.Interfaces;
using BrideNor.Host;
using Proxy.Mono.Android.PrxConfig;
using Proxy.Mono.Android.PrxPlatformInfo;
using Proxy.Mono.Android.PrxLog;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.TransportWebSockets;
using Proxy.Mono.Transport.TransportSSL;
using Proxy.Mono.Transport.TransportTCP;


using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Proxy.Mono.Common.PrxClipboard;

namespace BrideNor.Droid
{
    class PlatformServices_Android : IPlatformServices
    {
        /// <summary>
        /// Set by SetMainActivity. It stays null until an activity registers and again after
        /// SetMainActivity(null), and while it is null GetMDMConfiguarion returns null.
        /// </summary>
        private MainActivity Activity { get; set; }
        private string UrlInvocationString { get; set; }

        public void Initialize()
        {
            // Installed first because the platform info handler below is built from Config, which
            // reads this handler.
            Proxy.Mono.Utility.PrxConfig.Global.Handler = new PrxConfig_Android();

            // Maintain a native logger to log exceptions when file logging cannot be initialized.
            NativeLogger = new AndroidLogger();

            try
            {
                // Set up file logger.
                var prxHomePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ProxyDiagnosticLogs");
                // Logs go to a ProxyDiagnosticLogs folder inside the app's personal folder, which
                // is created if it is missing.
                if (!Directory.Exists(prxHomePath))
                {
                    Directory.CreateDirectory(prxHomePath);
                }

                FileLogging = new MobileLog();
                LogManager.PrxLog = FileLogging.Init(MobileConstants.PRIMARY_LOG_PATTERN, null, prxHomePath, 16 * 1024, 1024 * 1024, 40 * 1024 * 1024, NativeLogger);
            }
            catch (Exception e)
            {
                // Any failure in creating the folder or setting up the log falls back to the
                // native logger, so LogManager always has a logger.
                NativeLogger.WriteException("PlatformServices_Android::Initialize", 0, e);
                LogManager.PrxLog = NativeLogger;
            }

            // Logging starts switched off with all debug flags cleared, whichever logger was
            // chosen.
            LogManager.LogLevel = LogLevel.Off;
            LogManager.DebugFlags = (ulong)DebugFlags.None;

            Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler = new PrxPlatformInfo_Android(Config);

            TransportWebSockets.Initialize();
            TransportSSL.Initialize();
            TransportTCP.Initialize();
            TlsUpgradeProvider.Initialize();

            // Finish.
            Proxy.Mono.Utility.PrxConfig.Global.Version = AppVersion;
        }

        public void FlushLogs()
        {
            FileLogging?.Flush();
        }

        public Version AppVersion
        {
            get
            {
                var parts = AppVersionAsString.Split('.');
                if (parts.Length == 4)
                {
                    return new Version(int.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()), int.Parse(parts[3].Trim()));
                }
                else if (parts.Length == 3)
                {
                    return new Version(int.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()), int.Parse(parts[2].Trim()));
                }
                else if (parts.Length == 2)
                {
                    return new Version(int.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()), 0);
                }

                return new Version(10, 3, 0);
            }
        }

        private string AppVersionAsString
        {
            get
            {
                PackageManager manager = Android.App.Application.Context.PackageManager;
                // The using block releases the PackageInfo wrapper once VersionName has been read.
                using (PackageInfo info = manager.GetPackageInfo(Android.App.Application.Context.PackageName, PackageInfoFlags.MetaData))
                {
                    return info.VersionName;
                }
            }
        }

        public IPrxLog Logger => LogManager.PrxLog;

        public IPrxConfigHandler Config => Proxy.Mono.Utility.PrxConfig.Global.Handler;

        public IPrxPlatformInfoHandler PlatformInfo => Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler;

        public ICryptoV6Factory CreateCryptoV6Factory()
        {
            return new CryptoV6Factory(new DiffieHellmanAndroidFactory(), null);
        }

        public ClipboardServices CreateClipboardServices()
        {
            // Always returns null, so callers get no clipboard services on Android.
            return null;
        }

        public string GetUrlInvocationString(bool resetUrl)
        {
            // Read-once when resetUrl is true: the first such call returns the link, and later
            // calls return null until SetMainActivity supplies another one.
            var urlInvocationString = UrlInvocationString;
            if (resetUrl)
            {
                UrlInvocationString = null;
            }

            return urlInvocationString;
        }

        /// <summary>
        /// Raised by SetMainActivity for every non-null activity, even one that brought no URL.
        /// </summary>
        public event EventHandler<EventArgs> UrlInvocationStringReady;

        public MDMConfiguration GetMDMConfiguarion()
        {
            if (Activity == null)
            {
                return null;
            }

            // The RestrictionsManager wrapper is disposed after reading, and a missing manager or
            // restrictions bundle gives null.
            using (var manager = Activity.GetSystemService(Context.RestrictionsService) as Android.Content.RestrictionsManager)
            {
                var appRestrictions = manager?.ApplicationRestrictions;
                if (appRestrictions == null)
                {
                    return null;
                }

                // Set only when a known key yields a value, so a bundle with none of the four keys
                // returns null rather than an empty configuration.
                var mdmConfigurationReceived = false;
                var mdmConfiguration = new MDMConfiguration();

                if (appRestrictions.ContainsKey("external_settings_url"))
                {
                    var externalSettingsUrl = appRestrictions.GetString("external_settings_url");
                    if (!System.String.IsNullOrEmpty(externalSettingsUrl))
                    {
                        mdmConfiguration.ExternalSettingsUrl = externalSettingsUrl;
                        mdmConfigurationReceived = true;
                    }
                }
                if (appRestrictions.ContainsKey("internal_settings_url"))
                {
                    var internalSettingsUrl = appRestrictions.GetString("internal_settings_url");
                    if (!System.String.IsNullOrEmpty(internalSettingsUrl))
                    {
                        mdmConfiguration.InternalSettingsUrl = internalSettingsUrl;
                        mdmConfigurationReceived = true;
                    }
                }
                // A boolean key counts as received whenever it is present, even when it is false,
                // whereas an empty settings URL is ignored. A bundle holding only reset_settings =
                // false returns a configuration with ResetSettings false.
                if (appRestrictions.ContainsKey("reset_settings"))
                {
                    mdmConfiguration.ResetSettings = appRestrictions.GetBoolean("reset_settings");
                    mdmConfigurationReceived = true;
                }
                if (appRestrictions.ContainsKey("reset_gateways"))
                {
                    mdmConfiguration.ResetGateways = appRestrictions.GetBoolean("reset_gateways");
                    mdmConfigurationReceived = true;
                }

                if (mdmConfigurationReceived)
                {
                    Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "GetMDMConfiguarion Found MDM Configuration: external_settings_url == " + mdmConfiguration.ExternalSettingsUrl);
                    Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "GetMDMConfiguarion Found MDM Configuration: internal_settings_url == " + mdmConfiguration.InternalSettingsUrl);
                    Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, String.Format("GetMDMConfiguarion Found MDM Configuration: {0} == {1}", "reset_settings", mdmConfiguration.ResetSettings));
                    Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, String.Format("GetMDMConfiguarion Found MDM Configuration: {0} == {1}", "reset_gateways", mdmConfiguration.ResetGateways));
                    return mdmConfiguration;
                }
            }
            return null;
        }

        public event EventHandler<EventArgs> MDMConfigurationChanged;

        /// <summary>
        /// Declared in the manifest through these attributes. Each broadcast it receives is passed
        /// on to AppRestrictionChanged subscribers with no other processing.
        /// </summary>
        [BroadcastReceiver(Enabled = true, Exported = true)]
        [IntentFilter(new string[] { "android.intent.action.APPLICATION_RESTRICTIONS_CHANGED" })]
        public class ApplicationRestrictionsChangedReceiver : BroadcastReceiver
        {
            public event EventHandler<EventArgs> AppRestrictionChanged;

            public override void OnReceive(Context context, Intent intent)
            {
                AppRestrictionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Static, so one receiver is shared by every instance of this class, and its handler is
        /// bound to the instance that subscribed.
        /// </summary>
        private static ApplicationRestrictionsChangedReceiver ApplicationRestrictionsChangedReceiverInstance { get; set; }

        public void SubscribeForMDMConfigurationChange()
        {
            // A second subscribe call does nothing, so the handler is never attached twice.
            if (ApplicationRestrictionsChangedReceiverInstance != null)
            {
                return;
            }
            ApplicationRestrictionsChangedReceiverInstance = new ApplicationRestrictionsChangedReceiver();
            ApplicationRestrictionsChangedReceiverInstance.AppRestrictionChanged += ApplicationRestrictionsChangedReceiverInstance_AppRestrictionChanged;
            Application.Context.RegisterReceiver(ApplicationRestrictionsChangedReceiverInstance, new IntentFilter(Intent.ActionApplicationRestrictionsChanged));
        }

        public void UnsubscribeFromMDMConfigurationChange()
        {
            if (ApplicationRestrictionsChangedReceiverInstance == null)
            {
                return;
            }
            // Detached, disposed and cleared, so a later subscribe call creates a fresh receiver.
            ApplicationRestrictionsChangedReceiverInstance.AppRestrictionChanged -= ApplicationRestrictionsChangedReceiverInstance_AppRestrictionChanged;
            Application.Context.UnregisterReceiver(ApplicationRestrictionsChangedReceiverInstance);
            ApplicationRestrictionsChangedReceiverInstance.Dispose();
            ApplicationRestrictionsChangedReceiverInstance = null;
        }

        private void ApplicationRestrictionsChangedReceiverInstance_AppRestrictionChanged(object sender, EventArgs e)
        {
            // Re-raised with this object as the sender, so listeners can call GetMDMConfiguarion
            // again.
            MDMConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetMainActivity(MainActivity activity)
        {
            Log.WriteInfo((ulong)Proxy.Mono.Utility.PrxConfig.DebugFlags.Generic0, "SetMainActivity Called with {0}", activity == null ? "'null'." : "an 'Activity' instance.");
            Activity = activity;
            // Passing null only drops the activity; the stored URL is kept.
            if (Activity != null)
            {
                UrlInvocationString = Activity.UrlInvocationString;
                UrlInvocationStringReady?.Invoke(this, EventArgs.Empty);
            }
        }

        private IPrxLog NativeLogger { get; set; }
        private MobileLog FileLogging { get; set; }

        /// <summary>
        /// These methods return null, do nothing or return 0 when file logging was never created.
        /// </summary>
        public string PrepareLogFilesForSharingAsArchive()
        {
            return FileLogging?.CreateArchiveOfLogFilesForSharing();
        }

        public void DeleteLogFiles()
        {
            FileLogging?.DeleteLogFiles();
        }

        public long CalculateLogFilesSize()
        {
            return FileLogging?.CalculateLogFilesSize() ?? 0;
        }

        // =============== Logger ===============
        private InstanceLogger Log
        {
            get
            {
                // Created on first use with this object as context, and reused after that.
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(DebugLogger.Log, this);
                }
                return instanceLogger;
            }
        }
        private InstanceLogger instanceLogger;
    }
}
