/*
 * Holds managed configuration values: two settings URLs, two reset flags and any error raised
 * while processing them. Equality looks only at the URLs and flags, and a helper tells whether
 * both URLs name the same address.
 */
using System;

namespace BrideNor.Interfaces
{
    public class MDMConfiguration
    {
        // Keys of the MDM (managed configuration) settings, as 011's MobileConstants names them.
        public const string EXTERNAL_SETTINGS_URL = "external_settings_url";
        public const string INTERNAL_SETTINGS_URL = "internal_settings_url";
        public const string RESET_SETTINGS = "reset_settings";
        public const string RESET_GATEWAYS = "reset_gateways";

        public string ExternalSettingsUrl { get; set; }
        public string InternalSettingsUrl { get; set; }
        public bool ResetSettings { get; set; }
        public bool ResetGateways { get; set; }

        // internal MDM config processing error
        public Exception ProcessingError { get; set; }

        /// <summary>
        /// Any MDMConfiguration, including a subclass, goes to the typed overload. Null or any
        /// other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj is MDMConfiguration)
                return Equals((MDMConfiguration)obj);

            return false;
        }

        /// <summary>
        /// ProcessingError is left out, so configurations differing only in their error are equal.
        /// URL strings compare ordinally, so case differences count here.
        /// </summary>
        public bool Equals(MDMConfiguration conf)
        {
            if (conf == null)
                return false;

            return (ExternalSettingsUrl == conf.ExternalSettingsUrl) &&
                   (InternalSettingsUrl == conf.InternalSettingsUrl) &&
                   (ResetSettings == conf.ResetSettings) &&
                   (ResetGateways == conf.ResetGateways);
        }

        public bool ExternalAndInternalUrlsAreTheSame()
        {
            if (string.IsNullOrEmpty(ExternalSettingsUrl))
                return false;

            if (string.IsNullOrEmpty(InternalSettingsUrl))
                return false;

            var externalUri = new Uri(ExternalSettingsUrl);
            var internalUri = new Uri(InternalSettingsUrl);

            return (externalUri == internalUri);
        }

    }
}
