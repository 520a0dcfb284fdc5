using System;

using System.Json;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Host.PhSettings
{
    public class JsonObjectHelper
    {
        public static string GetJsonString(JsonObject obj, string key, string defaultVal)
        {
            if( !obj.ContainsKey( key ) )
                return defaultVal;

            JsonValue jval = obj[key];
            if( jval == null )
                return defaultVal;

            if (jval.JsonType != JsonType.String)
                throw new Exception("GetJsonString: " + key + ". The value is not a string.");

            return (string)jval;
        }
        public static void SetJsonString(JsonObject obj, string key, string val)
        {
            if (!string.IsNullOrEmpty(val))
                obj.Add(key, val);
        }

        public static int GetJsonInt(JsonObject obj, string key, int defaultVal)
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
        public static void SetJsonInt(JsonObject obj, string key, int val)
        {
            obj.Add(key, val);
        }

        public static uint GetJsonUInt(JsonObject obj, string key, uint defaultVal)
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
        public static void SetJsonUInt(JsonObject obj, string key, uint val)
        {
            obj.Add(key, val);
        }

        public static bool GetJsonBool(JsonObject obj, string key, bool defaultVal)
        {
            if (!obj.ContainsKey(key))
                return defaultVal;

            JsonValue jval = obj[key];
            if ( jval == null )
                return defaultVal;

            if (jval.JsonType != JsonType.Number)
                throw new Exception("GetJsonInt: " + key + ". The value is not a boolean.");

            return (((int)jval) != 0);
        }
        public static void SetJsonBool(JsonObject obj, string key, bool val)
        {
            obj.Add(key, val ? 1 : 0);
        }

        public static DateTime GetJsonDateTime(JsonObject obj, string key, DateTime defaultVal)
        {
            if (!obj.ContainsKey(key))
                return defaultVal;

            JsonValue jval = obj[key];
            if ( jval == null )
                return defaultVal;

            if (jval.JsonType != JsonType.String)
                throw new Exception("GetJsonDateTime: " + key + ". The value is not a date in a form of string.");

            return JsonValuesHelper.StringToDateTime((string)jval);
        }
        public static void SetJsonDateTime(JsonObject obj, string key, DateTime val)
        {
            obj.Add(key, JsonValuesHelper.DateTimeToString(val));
        }

        public static byte[] GetJsonByteArray(JsonObject obj, string key, byte[] defaultVal)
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
        public static void SetJsonByteArray(JsonObject obj, string key, byte[] val)
        {
            if (val != null && val.Length > 0)
                obj.Add(key, JsonValuesHelper.ByteArrayToString(val));
        }
    }
}
