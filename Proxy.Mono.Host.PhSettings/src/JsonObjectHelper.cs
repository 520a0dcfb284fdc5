/*
 * Extension methods on System.Json objects that read and write typed settings values by key, each
 * getter taking a default. Every getter returns its default when the key is absent or its value is
 * null, but throws when the stored JSON type doesn't match. Booleans are stored as the numbers 1
 * and 0, and dates and byte arrays as strings converted by JsonValuesHelper, so each getter reads
 * back the form its setter writes. The string and byte-array setters skip empty input, so reading
 * it back yields the caller's default.
 */
using System;

using System.Json;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Host.PhSettings
{
    public static class JsonObjectHelper
    {
        public static string GetJsonString(this JsonObject obj, string key, string defaultVal)
        {
            // A missing key and a null value both fall back to the default; only a present value
            // of the wrong type is an error.
            if( !obj.ContainsKey( key ) )
                return defaultVal;

            JsonValue jval = obj[key];
            if( jval == null )
                return defaultVal;

            if (jval.JsonType != JsonType.String)
                throw new Exception("GetJsonString: " + key + ". The value is not a string.");

            return (string)jval;
        }
        public static void SetJsonString(this JsonObject obj, string key, string val)
        {
            // Null or empty strings are not written, so a later GetJsonString returns the supplied
            // default rather than an empty string.
            if (!string.IsNullOrEmpty(val))
                obj.Add(key, val);
        }

        public static int GetJsonInt(this JsonObject obj, string key, int defaultVal)
        {
            if ( !obj.ContainsKey( key ) )
                return defaultVal;

            JsonValue jval = obj[key];
            if ( jval == null )
                return defaultVal;

            if (jval.JsonType != JsonType.Number)
                throw new Exception("GetJsonInt: " + key + ". The value is not an integer.");

            return (int)jval;
        }
        public static void SetJsonInt(this JsonObject obj, string key, int val)
        {
            obj.Add(key, val);
        }

        public static uint GetJsonUInt(this JsonObject obj, string key, uint defaultVal)
        {
            if (!obj.ContainsKey(key))
                return defaultVal;

            JsonValue jval = obj[key];
            if ( jval == null )
                return defaultVal;

            if (jval.JsonType != JsonType.Number)
                throw new Exception("GetJsonInt: " + key + ". The value is not an unsigned integer.");

            return (uint)jval;
        }
        public static void SetJsonUInt(this JsonObject obj, string key, uint val)
        {
            obj.Add(key, val);
        }

        public static bool GetJsonBool(this JsonObject obj, string key, bool defaultVal)
        {
            if (!obj.ContainsKey(key))
                return defaultVal;

            JsonValue jval = obj[key];
            if ( jval == null )
                return defaultVal;

            // Booleans are expected as numbers to match SetJsonBool, so a JSON true or false
            // literal fails this check and throws.
            if (jval.JsonType != JsonType.Number)
                throw new Exception("GetJsonInt: " + key + ". The value is not a boolean.");

            // Any nonzero number reads as true, so a stored 2 gives true just as 1 does.
            return (((int)jval) != 0);
        }
        public static void SetJsonBool(this JsonObject obj, string key, bool val)
        {
            // Written as 1 or 0 so GetJsonBool, which requires a number, can read it back.
            obj.Add(key, val ? 1 : 0);
        }

        public static DateTime GetJsonDateTime(this JsonObject obj, string key, DateTime defaultVal)
        {
            if (!obj.ContainsKey(key))
                return defaultVal;

            JsonValue jval = obj[key];
            if ( jval == null )
                return defaultVal;

            if (jval.JsonType != JsonType.String)
                throw new Exception("GetJsonDateTime: " + key + ". The value is not a date in a form of string.");

            // The string is parsed by the same helper class whose DateTimeToString formats it in
            // SetJsonDateTime.
            return JsonValuesHelper.StringToDateTime((string)jval);
        }
        public static void SetJsonDateTime(this JsonObject obj, string key, DateTime val)
        {
            obj.Add(key, JsonValuesHelper.DateTimeToString(val));
        }

        public static byte[] GetJsonByteArray(this JsonObject obj, string key, byte[] defaultVal)
        {
            if (!obj.ContainsKey(key))
                return defaultVal;

            JsonValue jval = obj[key];
            if ( jval == null )
                return defaultVal;

            if (jval.JsonType != JsonType.String)
                throw new Exception("GetJsonBytes: " + key + ". The value is not a byte-array in a form of string.");

            return JsonValuesHelper.StringToByteArray((string)jval);
        }
        public static void SetJsonByteArray(this JsonObject obj, string key, byte[] val)
        {
            // A null or zero-length array leaves the key absent, so GetJsonByteArray later returns
            // its default instead of an empty array.
            if (val != null && val.Length > 0)
                obj.Add(key, JsonValuesHelper.ByteArrayToString(val));
        }
    }
}
