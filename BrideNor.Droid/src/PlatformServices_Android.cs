/*
 * Supplies the Android side of the shared app's platform services: configuration, logging,
 * platform info, app version, crypto, URL invocation hand-off and managed (MDM) configuration.
 * Initialize must run before the other members, because it installs the global config and
 * platform-info handlers, sets up file logging and initializes the transports. A URL invocation
 * string arrives from the main activity or from SetUrlInvocationString, is stored, and
 * UrlInvocationStringReady tells consumers to fetch it with GetUrlInvocationString. MDM settings
 * are read from the app restrictions bundle, and a runtime-registered broadcast receiver turns
 * restriction changes into MDMConfigurationChanged.
 */
using System.Security.Authentication;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Hardware;
using Android.Hardware.Display;
using Android.Hardware.Fingerprints;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Telephony;
using Android.Text;
using BrideNor.Host;
using BrideNor.Interfaces;
using Java.Interop;
using Proxy.Mono.Android.PrxConfig;
using Proxy.Mono.Android.PrxLog;
using Proxy.Mono.Android.PrxPlatformInfo;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.TransportSSL;
using Proxy.Mono.Transport.TransportTCP;
using Proxy.Mono.Transport.TransportWebSockets;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;
using static Android.Provider.CallLog;
using static Android.Provider.Telephony;

namespace BrideNor.Droid
{
    internal class PlatformServices_Android : IPlatformServices
    {
        /// <summary>
        /// Raises AppRestrictionChanged whenever the system broadcasts that this app's restrictions
        /// changed; SubscribeForMDMConfigurationChange registers an instance at run time and
        /// listens to that event.
        /// </summary>
        [BroadcastReceiver(Enabled = true, Exported = true)]
        [global::Android.App.IntentFilter(new[] { global::Android.Content.Intent.ActionApplicationRestrictionsChanged })]
        public class ApplicationRestrictionsChangedReceiver : BroadcastReceiver
        {
            public event EventHandler<EventArgs> AppRestrictionChanged;

            public override void OnReceive(global::Android.Content.Context context, Intent intent)
            {
                AppRestrictionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private MainActivity Activity   { get; set; }
        /// <summary>
        /// Holds the latest invocation string until GetUrlInvocationString is called with resetUrl
        /// true or a new value overwrites it.
        /// </summary>
        private string       UrlInvocationString { get; set; }

        private IPrxLog NativeLogger  { get; set; }
        private MobileLog FileLogging { get; set; }

		public void Initialize()
        {
            // The config handler is installed first because the platform-info handler below is
            // built from it and the version is written into the same global.
            Proxy.Mono.Utility.PrxConfig.Global.Handler = new PrxConfig_Android();
            NativeLogger = new AndroidLogger();

            try
            {
                //
                // Define Logging Directory and Create it if it doesn't exist
                //
                string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ProxyDiagnosticLogs");
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }

                FileLogging  = new MobileLog();
                // On success the file logger becomes the global log, and the native logger is
                // passed in alongside it.
                LogManager.PrxLog = FileLogging.Init(MobileConstants.PRIMARY_LOG_PATTERN, null, path, 16384, 1048576, 41943040, NativeLogger);
            }
            catch (Exception ex)
            {
                // If creating the folder or starting the file log throws, the native logger alone
                // becomes the global log and FileLogging may stay null, which is why the log-file
                // methods below all use null-conditional calls.
                NativeLogger.WriteException(nameof(PlatformServices_Android) + "::" + nameof(Initialize), 0, ex);
                LogManager.PrxLog = NativeLogger;
            }

            LogManager.LogLevel   = LogLevel.None;
            LogManager.DebugFlags = 0;

            Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler = new PrxPlatformInfo_Android(Proxy.Mono.Utility.PrxConfig.Global.Handler);

            // WebSockets, SSL and the TLS upgrade provider are all pinned to TLS 1.2; plain TCP
            // takes no protocol setting.
            TransportWebSockets.Initialize(SslProtocols.Tls12);
            TransportSSL.Initialize(SslProtocols.Tls12);
            TransportTCP.Initialize();
            TlsUpgradeProvider.Initialize(SslProtocols.Tls12);

            // Initial Setup Only - 'PrxApp' will keep this value updated on Connect/Disconnect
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
                string[] parts = AppVersionAsString.Split(new[] { '.' });
                //
                // ProxyPortHost_MAUI.DEV with 4 numbers there are.
                //
                switch (parts.Length)
                {
                    case 4   : return new System.Version(int.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()), int.Parse(parts[3].Trim()));
                    case 3   : return new System.Version(int.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()), int.Parse(parts[2].Trim()));
                    case 2   : return new System.Version(int.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()), 0                        );
                    default  : return new System.Version(10,3,0                                                                           );
                }
            }
        }

        String AppVersionAsString
        {
            get
            {
                PackageManager manager = global::Android.App.Application.Context.PackageManager;
                String packageName     = global::Android.App.Application.Context.PackageName;

                // Reads this app's own package entry; the package info wrapper is disposed once
                // the version name is taken.
                using(var info = manager.GetPackageInfo(packageName, PackageInfoFlags.MetaData))
                {
                    return info.VersionName;
                }
            }
        }

        public IPrxLog Logger
        {
            get
            {
                return LogManager.PrxLog;
            }
        }

        public IPrxConfigHandler Config
        {
            get
            {
                return Proxy.Mono.Utility.PrxConfig.Global.Handler;
            }
        }

        public IPrxPlatformInfoHandler PlatformInfo
        {
            get
            {
                return Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler;
            }
        }

        public ICryptoV6Factory CreateCryptoV6Factory()
        {
            // Crypto uses the Android Diffie-Hellman factory above; the second argument is passed
            // as null.
            return new CryptoV6Factory(new DiffieHellmanAndroidFactory(), null);
        }

        public Proxy.Mono.Common.PrxClipboard.ClipboardServices CreateClipboardServices()
        {
            // No clipboard services are provided on Android, so callers receive null.
            return null;
        }

        public string GetUrlInvocationString(bool resetUrl)
        {
            // Read-and-optionally-clear: with resetUrl true the first call returns the string and
            // the next returns null until a new string is set.
            string retVal = UrlInvocationString;
            if (resetUrl)
            {
                UrlInvocationString = null;
            }
            return retVal;
        }

		public event EventHandler<EventArgs> UrlInvocationStringReady;

		public MDMConfiguration GetMDMConfiguarion()
		{
			// Null until SetMainActivity has supplied an activity.
			if (Activity == null)
			{
				return null;
			}
			// If the service is missing the cast gives null, the bundle becomes null, and the
			// method returns null.
			using var restrictionsManager = Activity.GetSystemService(global::Android.Content.Context.RestrictionsService) as RestrictionsManager;
			Bundle managedConfig = restrictionsManager?.ApplicationRestrictions;
			if (managedConfig == null)
			{
				return null;
			}
			// URL settings count only when non-empty, while the two boolean settings count
			// whenever their key exists, even when false; if nothing counts, null is returned
			// instead of an empty configuration.
			bool foundDesiredSetting = false;
			var retVal = new MDMConfiguration();

			if (managedConfig.ContainsKey(MDMConfiguration.EXTERNAL_SETTINGS_URL))
			{
				var val = managedConfig.GetString(MDMConfiguration.EXTERNAL_SETTINGS_URL);
				if (!String.IsNullOrEmpty(val))
				{
					retVal.ExternalSettingsUrl = val;
					foundDesiredSetting = true;
				}
			}

			if (managedConfig.ContainsKey(MDMConfiguration.INTERNAL_SETTINGS_URL))
			{
				var val = managedConfig.GetString(MDMConfiguration.INTERNAL_SETTINGS_URL);
				if (!String.IsNullOrEmpty(val))
				{
					retVal.InternalSettingsUrl = val;
					foundDesiredSetting = true;
				}
			}

			if (managedConfig.ContainsKey(MDMConfiguration.RESET_SETTINGS))
			{
				retVal.ResetSettings = managedConfig.GetBoolean(MDMConfiguration.RESET_SETTINGS);
				foundDesiredSetting = true;
			}

			if (managedConfig.ContainsKey(MDMConfiguration.RESET_GATEWAYS))
			{
				retVal.ResetGateways = managedConfig.GetBoolean(MDMConfiguration.RESET_GATEWAYS);
				foundDesiredSetting = true;
			}
			if (foundDesiredSetting)
			{
				// All four values are logged, including ones that were not present in the bundle
				// and keep their defaults.
				Log.WriteInfo(VerboseLogFlag, $"GetMDMConfiguarion Found MDM Configuration: {MDMConfiguration.EXTERNAL_SETTINGS_URL} == {retVal.ExternalSettingsUrl}");
				Log.WriteInfo(VerboseLogFlag, $"GetMDMConfiguarion Found MDM Configuration: {MDMConfiguration.INTERNAL_SETTINGS_URL} == {retVal.InternalSettingsUrl}");
				Log.WriteInfo(VerboseLogFlag, $"GetMDMConfiguarion Found MDM Configuration: {MDMConfiguration.RESET_SETTINGS} == {retVal.ResetSettings}");
				Log.WriteInfo(VerboseLogFlag, $"GetMDMConfiguarion Found MDM Configuration: {MDMConfiguration.RESET_GATEWAYS} == {retVal.ResetGateways}");
				return retVal;
			}

			return null;
		}

		public event EventHandler<EventArgs> MDMConfigurationChanged;

		private static ApplicationRestrictionsChangedReceiver ApplicationRestrictionsChangedReceiverInstance
		{
			get;
			set;
		}

		public void SubscribeForMDMConfigurationChange()
		{
			// The receiver property is static, so repeated calls, even from another instance, do
			// nothing and change events stay bound to the instance that subscribed first.
			if (ApplicationRestrictionsChangedReceiverInstance != null)
			{
				return;
			}
			ApplicationRestrictionsChangedReceiverInstance = new ApplicationRestrictionsChangedReceiver();
			ApplicationRestrictionsChangedReceiverInstance.AppRestrictionChanged += ApplicationRestrictionsChangedReceiverInstance_AppRestrictionChanged;
			global::Android.App.Application.Context.RegisterReceiver(ApplicationRestrictionsChangedReceiverInstance, new IntentFilter(Intent.ActionApplicationRestrictionsChanged));
		}

		public void UnsubscribeFromMDMConfigurationChange()
		{
			if (ApplicationRestrictionsChangedReceiverInstance == null)
			{
				return;
			}
			// Unregisters from the system before detaching and disposing, then clears the property
			// so a later subscribe can register a new receiver.
			global::Android.App.Application.Context.UnregisterReceiver(ApplicationRestrictionsChangedReceiverInstance);
			ApplicationRestrictionsChangedReceiverInstance.AppRestrictionChanged -= ApplicationRestrictionsChangedReceiverInstance_AppRestrictionChanged;
			ApplicationRestrictionsChangedReceiverInstance.Dispose();
			ApplicationRestrictionsChangedReceiverInstance = null;
		}

		void ApplicationRestrictionsChangedReceiverInstance_AppRestrictionChanged(object sender, EventArgs e)
		{
			MDMConfigurationChanged?.Invoke(this, EventArgs.Empty);
		}

		public void SetMainActivity(MainActivity activity)
        {
			Log.WriteInfo(VerboseLogFlag, "SetMainActivity Called with {0}", activity == null ? "'null'." : "an 'Activity' instance.");
			Activity            = activity;
			if(Activity != null)
            {
                // Copies the activity's string and raises the event even when that string is null
                // or empty, unlike SetUrlInvocationString.
                UrlInvocationString = Activity.UrlInvocationString;
                UrlInvocationStringReady?.Invoke(this, EventArgs.Empty);
            }
		}

        public void SetUrlInvocationString(string urlInvocationString)
        {
			Log.WriteInfo(VerboseLogFlag, "SetUrlInvocationString Called with {0}", urlInvocationString);
			UrlInvocationString = urlInvocationString;
            // A null or empty value is still stored, replacing any earlier one, but no event is
            // raised for it.
            if(!String.IsNullOrEmpty(UrlInvocationString))
            {
                UrlInvocationStringReady?.Invoke(this, EventArgs.Empty);
            }
        }

		/// <summary>
		/// A single-bit flag (2^21) passed with every informational message this class writes.
		/// </summary>
		private const ulong VerboseLogFlag = 2097152ul;

		private Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger;
		private Proxy.Mono.Utility.PrxLog.InstanceLogger Log
		{
			get
			{
				// Created on first use, wrapping the shared DebugLogger with this instance as its
				// owner.
				if (instanceLogger == null)
				{
					instanceLogger = new Proxy.Mono.Utility.PrxLog.InstanceLogger(DebugLogger.Log, this);
				}
				return instanceLogger;
			}
		}

		// ######################
		//
		// Logging
		//
		// ##################
		public string PrepareLogFilesForSharingAsArchive()
        {
            // Returns null when file logging was never set up.
            return FileLogging?.CreateArchiveOfLogFilesForSharing();
        }

        public void DeleteLogFiles()
        {
            FileLogging?.DeleteLogFiles();
        }

        public long CalculateLogFilesSize()
        {
            // Reports 0 bytes when file logging was never set up.
            return FileLogging?.CalculateLogFilesSize() ?? 0;
        }

        /// <summary>
        /// Pause, Resume and Stop forward to the file log and do nothing when it is absent.
        /// </summary>
        public void Pause()
        {
            FileLogging?.Pause();
        }

        public void Resume()
        {
            FileLogging?.Resume();
        }

        public void Stop()
        {
            FileLogging?.Stop();
        }
    }
}
