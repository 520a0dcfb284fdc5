/*
 * Converts `DateTime` values to and from culture-invariant round-trip ("O") strings, and byte
 * arrays to and from Base64.
 */
using System;

using System.Json;
using Proxy.Mono.Transport.PrxNetClient;
using System.Globalization;

namespace Proxy.Mono.Host.PhSettings
{
    public class JsonValuesHelper
    {
        private static string DateTimeFormatString = "O"; // The returned format is like "2013-12-03T22:06:56.8902934Z".

        public static string DateTimeToString(DateTime dt)
        {
            return dt.ToString(DateTimeFormatString, CultureInfo.InvariantCulture);
        }
        public static DateTime StringToDateTime(string str)
        {
            // `RoundtripKind` restores the `Kind`: a trailing Z gives Utc. A string not in exact
            // "O" form throws `FormatException`.
            return DateTime.ParseExact(str, DateTimeFormatString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public static string ByteArrayToString(byte[] data)
        {
            return Convert.ToBase64String(data);
        }
        public static byte[] StringToByteArray(string str)
        {
            return Convert.FromBase64String(str);
        }
    }
}
