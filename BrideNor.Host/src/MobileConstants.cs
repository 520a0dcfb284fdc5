using System.Linq;

namespace BrideNor.Host
{
    /// <summary>
    /// Keeps mobile constants that are used in Mobile Host and Logger classes
    /// </summary>
    public class MobileConstants
    {
        /// <summary>
        /// Defines `externalSettingsURL` key name that can exist in a MDM settings file.
        /// </summary>
        public const string MDM_EXTERNAL_URL_KEY = "external_settings_url";

        /// <summary>
        /// Defines `internalSettingsURL` key name that can exist in a MDM settings file.
        /// </summary>
        public const string MDM_INTERNAL_URL_KEY = "internal_settings_url";

        /// <summary>
        /// This setting is added by the IT Administrator through MDM. It instructs MobileHost
        /// about whether or not MobileHost configuration should be reset from any user modification
        /// everytime the application starts.
        /// </summary>
        public const string MDM_RESET_SETTINGS_KEY = "reset_settings" ;


        /// <summary>
        /// This MDM setting can be either "yes" or "no", but if it does not exist in
        /// the MDM settings it would default to "no".
        /// When it is `yes` this setting will cause all of the gateways to be reset to 
        /// the default except for the `disabled` field which gets preserved.
        /// </summary>
        public const string MDM_RESET_GATEWAYS_KEY = "reset_gateways";

        /// <summary>
        /// Defines default log directory name and it is located right beside the Mobile host.dll and etc.
        /// </summary>
        public const string LOG_DIR_NAME = "ProxyDiagnosticLogs";

        /// <summary>
        /// Defines the format for adding date/time to the log messages
        /// </summary>
        public const string LOG_TIME_PATTERN = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// The name of the primary log files
        /// </summary>
        public static readonly LogNamePattern PRIMARY_LOG_PATTERN = new LogNamePattern("mhodlog-{0}.activity-{1}.log", 8, 2, 99, 9999);

        /// <summary>
        /// The name of the extension log files
        /// </summary>
        public static readonly LogNamePattern EXTENSION_LOG_PATTERN = new LogNamePattern("mhodextension_log-{0}.activity-{1}.log", 18, 2, 99, 9999);

        /// <summary>
        /// The naming pattern of the archived log files
        /// </summary>
        public static readonly LogZipPattern ZIP_LOG_PATTERN = new LogZipPattern("mobile_host_logs_{0}.zip");
    }
}
