/*
 * Converts bitrate choices to and from bits-per-second values and display strings, and chooses a
 * default bitrate by device form factor. Every lookup that finds no match falls back to 600 Kbps.
 * VideoSettings holds a bitrate and a frame rate that are set only by its constructors, with the
 * frame rate always 30.
 */
using System.Collections.Generic;
using Proxy.Mono.Common.Host;

namespace BrideNor.Host
{
    public enum VideoBitrate
    {
        Bitrate300Kbps,
        Bitrate600Kbps,
        Bitrate1_2Mbps,
        Bitrate2_5Mbps,
        Bitrate4Mbps
    }

    public class VideoSettingsConversions
    {
        /// <summary>
        /// Lists the choices from lowest to highest bitrate.
        /// </summary>
        public static readonly List<VideoBitrate> BitrateList = new List<VideoBitrate>
        {
            VideoBitrate.Bitrate300Kbps,
            VideoBitrate.Bitrate600Kbps,
            VideoBitrate.Bitrate1_2Mbps,
            VideoBitrate.Bitrate2_5Mbps,
            VideoBitrate.Bitrate4Mbps
        };

        /// <summary>
        /// Bits per second for each choice; for example, Bitrate1_2Mbps maps to 1200000.
        /// </summary>
        private static readonly Dictionary<VideoBitrate, int> BitrateValues = new Dictionary<VideoBitrate, int>()
        {
            { VideoBitrate.Bitrate300Kbps,  300000 },
            { VideoBitrate.Bitrate600Kbps,  600000 },
            { VideoBitrate.Bitrate1_2Mbps,  1200000 },
            { VideoBitrate.Bitrate2_5Mbps,  2500000 },
            { VideoBitrate.Bitrate4Mbps,    4000000 }
        };

        private static readonly Dictionary<VideoBitrate, string> BitrateStrings = new Dictionary<VideoBitrate, string>()
        {
            { VideoBitrate.Bitrate300Kbps,  "300Kbps" },
            { VideoBitrate.Bitrate600Kbps,  "600Kbps" },
            { VideoBitrate.Bitrate1_2Mbps,  "1.2Mbps" },
            { VideoBitrate.Bitrate2_5Mbps,  "2.5Mbps" },
            { VideoBitrate.Bitrate4Mbps,    "4Mbps" }
        };

        /// <summary>
        /// Returns the 600 Kbps value for an enum value outside the table, such as a cast integer.
        /// </summary>
        public static int VideoBitrateToValue(VideoBitrate bitrate)
        {
            if (BitrateValues.ContainsKey(bitrate))
                return BitrateValues[bitrate];
            else
                return BitrateValues[VideoBitrate.Bitrate600Kbps];
        }

        /// <summary>
        /// Matches values exactly: 1200000 returns Bitrate1_2Mbps, while 1000000 matches nothing
        /// and returns Bitrate600Kbps.
        /// </summary>
        public static VideoBitrate ValueToVideoBitrate(int bitrate)
        {
            foreach (KeyValuePair<VideoBitrate, int> i in BitrateValues)
            {
                if (i.Value == bitrate)
                    return i.Key;
            }
            return VideoBitrate.Bitrate600Kbps;
        }

        public static string VideoBitrateToString(VideoBitrate bitrate)
        {
            // Tests BitrateValues rather than BitrateStrings; both tables have the same keys, so
            // the lookup that follows finds an entry.
            if (BitrateValues.ContainsKey(bitrate))
                return BitrateStrings[bitrate];
            else
                return BitrateStrings[VideoBitrate.Bitrate600Kbps];
        }

        /// <summary>
        /// String comparison is exact and case-sensitive: "4Mbps" gives Bitrate4Mbps, while "4mbps"
        /// gives Bitrate600Kbps.
        /// </summary>
        public static VideoBitrate StringToVideoBitrate(string bitrate)
        {
            foreach (KeyValuePair<VideoBitrate, string> i in BitrateStrings)
            {
                if (i.Value == bitrate)
                    return i.Key;
            }
            return VideoBitrate.Bitrate600Kbps;
        }
    }

    public class VideoSettings
    {
        /// <summary>
        /// Predefined values for constructors and default values.
        /// </summary>
        public const VideoBitrate DefaultBitratePhone = VideoBitrate.Bitrate600Kbps;
        public const VideoBitrate DefaultBitrateTablet = VideoBitrate.Bitrate1_2Mbps;
        public const VideoBitrate DefaultBitrateDesktop = VideoBitrate.Bitrate2_5Mbps;
        public const VideoBitrate DefaultBitrate = VideoBitrate.Bitrate600Kbps;
        public const int DefaultFrameRate = 30;

        /// <summary>
        /// Any form factor other than Phone, Tablet or Desktop gets the phone default.
        /// </summary>
        public VideoBitrate GetDefaultBitrateForFormFactor(HostDeviceFormFactor formFactor)
        {
            switch (formFactor)
            {
                case HostDeviceFormFactor.Phone:
                    return DefaultBitratePhone;
                case HostDeviceFormFactor.Tablet:
                    return DefaultBitrateTablet;
                case HostDeviceFormFactor.Desktop:
                    return DefaultBitrateDesktop;
            }
            return DefaultBitratePhone;
        }

        public VideoSettings(HostDeviceFormFactor formFactor)
        {
            Bitrate = GetDefaultBitrateForFormFactor(formFactor);
            FrameRate = DefaultFrameRate;
        }

        public VideoSettings(VideoBitrate bitrate)
        {
            Bitrate = bitrate;
            FrameRate = DefaultFrameRate;
        }

        public VideoBitrate Bitrate { get; private set; }
        public int FrameRate { get; private set; }
    }
}
