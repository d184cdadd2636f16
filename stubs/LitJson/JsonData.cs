// Stand-in for the LitJson that the project calls (see README): only the members the code uses.
// Parsing and writing are handed to System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace LitJson
{
    public enum JsonType
    {
        None,
        Object,
        Array,
        String,
        Int,
        Long,
        Double,
        Boolean
    }

    /// <summary>
    /// One JSON value. A new JsonData is None and becomes an object when a key is set; the string
    /// indexer gives null for a missing key or a value that is no object.
    /// </summary>
    public class JsonData : IEnumerable
    {
        JsonType _type = JsonType.None;
        object _value = null;
        List<KeyValuePair<string, JsonData>> _object = null;
        List<JsonData> _array = null;

        public JsonData()
        {
        }
        JsonData(string value) { _type = JsonType.String; _value = value; }
        JsonData(int value) { _type = JsonType.Int; _value = value; }
        JsonData(long value) { _type = JsonType.Long; _value = value; }
        JsonData(double value) { _type = JsonType.Double; _value = value; }
        JsonData(bool value) { _type = JsonType.Boolean; _value = value; }

        public static implicit operator JsonData(string value) { return new JsonData(value); }
        public static implicit operator JsonData(int value) { return new JsonData(value); }
        public static implicit operator JsonData(bool value) { return new JsonData(value); }

        public JsonType GetJsonType()
        {
            return _type;
        }

        public JsonData this[string key]
        {
            get
            {
                // A missing key or a value that is no object gives null in this stub, unlike
                // LitJson, which throws.
                if (_type != JsonType.Object)
                    return null;
                foreach (var item in _object)
                {
                    if (item.Key == key)
                        return item.Value;
                }
                return null;
            }
            set
            {
                if (_type == JsonType.None)
                {
                    _type = JsonType.Object;
                    _object = new List<KeyValuePair<string, JsonData>>();
                }
                if (_type != JsonType.Object)
                    throw new InvalidOperationException("JsonData is no object");
                for (int i = 0; i < _object.Count; i++)
                {
                    if (_object[i].Key == key)
                    {
                        _object[i] = new KeyValuePair<string, JsonData>(key, value);
                        return;
                    }
                }
                _object.Add(new KeyValuePair<string, JsonData>(key, value));
            }
        }

        public JsonData this[int index]
        {
            get { return ValueAsArray()[index]; }
        }

        public string ValueAsString() { return (string)ValueAs(JsonType.String); }
        public int ValueAsInt() { return (int)ValueAs(JsonType.Int); }
        public bool ValueAsBoolean() { return (bool)ValueAs(JsonType.Boolean); }
        public IList<JsonData> ValueAsArray()
        {
            if (_type != JsonType.Array)
                throw new InvalidOperationException("JsonData is no array");
            return _array;
        }

        object ValueAs(JsonType type)
        {
            if (_type != type)
                throw new InvalidOperationException("JsonData is no " + type);
            return _value;
        }

        /// <summary>
        /// An object yields its keys, an array its items.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (_type == JsonType.Object)
            {
                foreach (var item in _object)
                    yield return new JsonData(item.Key);
            }
            else if (_type == JsonType.Array)
            {
                foreach (JsonData item in _array)
                    yield return item;
            }
        }

        public string ToJson()
        {
            MemoryStream stream = new MemoryStream();
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
            {
                Write(writer);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public override string ToString()
        {
            return _type == JsonType.String ? (string)_value : ToJson();
        }

        void Write(Utf8JsonWriter writer)
        {
            switch (_type)
            {
                case JsonType.Object:
                    writer.WriteStartObject();
                    foreach (var item in _object)
                    {
                        writer.WritePropertyName(item.Key);
                        if (item.Value == null)
                            writer.WriteNullValue();
                        else
                            item.Value.Write(writer);
                    }
                    writer.WriteEndObject();
                    break;
                case JsonType.Array:
                    writer.WriteStartArray();
                    foreach (JsonData item in _array)
                        item.Write(writer);
                    writer.WriteEndArray();
                    break;
                case JsonType.String: writer.WriteStringValue((string)_value); break;
                case JsonType.Int: writer.WriteNumberValue((int)_value); break;
                case JsonType.Long: writer.WriteNumberValue((long)_value); break;
                case JsonType.Double: writer.WriteNumberValue((double)_value); break;
                case JsonType.Boolean: writer.WriteBooleanValue((bool)_value); break;
                default: writer.WriteNullValue(); break;
            }
        }

        internal static JsonData FromElement(JsonElement element)
        {
            JsonData jd = new JsonData();
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    jd._type = JsonType.Object;
                    jd._object = new List<KeyValuePair<string, JsonData>>();
                    foreach (JsonProperty prop in element.EnumerateObject())
                        jd[prop.Name] = FromElement(prop.Value);
                    break;
                case JsonValueKind.Array:
                    jd._type = JsonType.Array;
                    jd._array = new List<JsonData>();
                    foreach (JsonElement item in element.EnumerateArray())
                        jd._array.Add(FromElement(item));
                    break;
                case JsonValueKind.String: return new JsonData(element.GetString());
                case JsonValueKind.True: return new JsonData(true);
                case JsonValueKind.False: return new JsonData(false);
                case JsonValueKind.Number:
                    if (element.TryGetInt32(out int nValue))
                        return new JsonData(nValue);
                    if (element.TryGetInt64(out long lValue))
                        return new JsonData(lValue);
                    return new JsonData(element.GetDouble());
            }
            return jd;
        }
    }

    public class JsonMapper
    {
        /// <summary>
        /// Throws on text that is no JSON; a JSON null gives an empty (None) JsonData.
        /// </summary>
        public static JsonData ToObject(string json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                return JsonData.FromElement(doc.RootElement);
            }
        }
    }
}
