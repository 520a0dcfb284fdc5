// Stand-in for System.Json (not served by any registry): the members 011 and 018 call. Parsing
// and writing are handed on to System.Text.Json.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace System.Json
{
    public enum JsonType
    {
        String,
        Number,
        Object,
        Array,
        Boolean
    }

    public abstract class JsonValue : IEnumerable
    {
        public abstract JsonType JsonType { get; }

        public virtual int Count => throw new InvalidOperationException();

        public virtual JsonValue this[string key]
        {
            get => throw new InvalidOperationException();
            set => throw new InvalidOperationException();
        }

        public virtual JsonValue this[int index]
        {
            get => throw new InvalidOperationException();
            set => throw new InvalidOperationException();
        }

        public virtual bool ContainsKey(string key) => throw new InvalidOperationException();

        IEnumerator IEnumerable.GetEnumerator() => throw new InvalidOperationException();

        public static JsonValue Parse(string json)
        {
            using (var doc = JsonDocument.Parse(json))
                return From(doc.RootElement);
        }

        private static JsonValue From(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var o = new JsonObject();
                    foreach (var p in e.EnumerateObject())
                        o[p.Name] = From(p.Value);
                    return o;
                case JsonValueKind.Array:
                    var a = new JsonArray();
                    foreach (var v in e.EnumerateArray())
                        a.Add(From(v));
                    return a;
                case JsonValueKind.String:
                    return new JsonPrimitive(e.GetString());
                case JsonValueKind.Number:
                    return new JsonPrimitive(e.GetRawText(), true);
                case JsonValueKind.True:
                    return new JsonPrimitive(true);
                case JsonValueKind.False:
                    return new JsonPrimitive(false);
                default:
                    return null;
            }
        }

        internal abstract void Write(Utf8JsonWriter writer);

        public override string ToString()
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(ms))
                    Write(w);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        internal static void Write(Utf8JsonWriter writer, JsonValue value)
        {
            if (value == null)
                writer.WriteNullValue();
            else
                value.Write(writer);
        }

        public static implicit operator JsonValue(string value) => new JsonPrimitive(value);
        public static implicit operator JsonValue(int value) => new JsonPrimitive(value);
        public static implicit operator JsonValue(uint value) => new JsonPrimitive(value);
        public static implicit operator JsonValue(bool value) => new JsonPrimitive(value);

        public static explicit operator string(JsonValue value) => value == null ? null : ((JsonPrimitive)value).Text;
        public static explicit operator int(JsonValue value) => int.Parse(((JsonPrimitive)value).Text, CultureInfo.InvariantCulture);
        public static explicit operator uint(JsonValue value) => uint.Parse(((JsonPrimitive)value).Text, CultureInfo.InvariantCulture);
        public static explicit operator bool(JsonValue value) => ((JsonPrimitive)value).Text == "true";
    }

    public class JsonPrimitive : JsonValue
    {
        private readonly JsonType type;

        internal string Text { get; }

        public JsonPrimitive(string value)
        {
            Text = value;
            type = JsonType.String;
        }

        internal JsonPrimitive(string number, bool isNumber)
        {
            Text = number;
            type = JsonType.Number;
        }

        public JsonPrimitive(int value) : this(value.ToString(CultureInfo.InvariantCulture), true) { }
        public JsonPrimitive(uint value) : this(value.ToString(CultureInfo.InvariantCulture), true) { }

        public JsonPrimitive(bool value)
        {
            Text = value ? "true" : "false";
            type = JsonType.Boolean;
        }

        public override JsonType JsonType => type;

        internal override void Write(Utf8JsonWriter writer)
        {
            if (type == JsonType.String)
                writer.WriteStringValue(Text);
            else
                writer.WriteRawValue(Text);
        }
    }

    public class JsonObject : JsonValue, IEnumerable<KeyValuePair<string, JsonValue>>
    {
        private readonly Dictionary<string, JsonValue> map = new Dictionary<string, JsonValue>();
        private readonly List<string> order = new List<string>();

        public override JsonType JsonType => JsonType.Object;

        public override int Count => map.Count;

        public override JsonValue this[string key]
        {
            get => map[key];
            set
            {
                if (!map.ContainsKey(key))
                    order.Add(key);
                map[key] = value;
            }
        }

        public void Add(string key, JsonValue value)
        {
            map.Add(key, value);
            order.Add(key);
        }

        public override bool ContainsKey(string key) => map.ContainsKey(key);

        public IEnumerator<KeyValuePair<string, JsonValue>> GetEnumerator()
        {
            foreach (var key in order)
                yield return new KeyValuePair<string, JsonValue>(key, map[key]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            foreach (var key in order)
            {
                writer.WritePropertyName(key);
                Write(writer, map[key]);
            }
            writer.WriteEndObject();
        }
    }

    public class JsonArray : JsonValue, IEnumerable<JsonValue>
    {
        private readonly List<JsonValue> items = new List<JsonValue>();

        public override JsonType JsonType => JsonType.Array;

        public override int Count => items.Count;

        public override JsonValue this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Add(JsonValue item) => items.Add(item);

        public IEnumerator<JsonValue> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartArray();
            foreach (var item in items)
                Write(writer, item);
            writer.WriteEndArray();
        }
    }
}
