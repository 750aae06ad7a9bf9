// Stands in for the Windows Runtime's Windows.Data.Json on this machine; System.Text.Json does the parsing.
using System.Text.Encodings.Web;
using System.Text;
using System.Text.Json;

namespace Windows.Data.Json
{
    public enum JsonValueType { Null, Boolean, Number, String, Array, Object }

    public interface IJsonValue
    {
        JsonValueType ValueType { get; }
        string GetString();
        double GetNumber();
        bool GetBoolean();
        JsonArray GetArray();
        JsonObject GetObject();
        string Stringify();
    }

    /// <summary>
    /// Unlike the Windows class, this JsonValue has no Parse, TryParse or CreateNullValue.
    /// </summary>
    public sealed class JsonValue : IJsonValue
    {
        private readonly object value;
        private JsonValue(JsonValueType type, object value) { ValueType = type; this.value = value; }
        /// <summary>
        /// A null value comes only from parsing, because the field is internal and no public
        /// factory creates one.
        /// </summary>
        internal static readonly JsonValue Null = new JsonValue(JsonValueType.Null, null);
        public static JsonValue CreateStringValue(string input) => new JsonValue(JsonValueType.String, input);
        public static JsonValue CreateNumberValue(double input) => new JsonValue(JsonValueType.Number, input);
        public static JsonValue CreateBooleanValue(bool input) => new JsonValue(JsonValueType.Boolean, input);
        public JsonValueType ValueType { get; }
        public string GetString() => (string)Expect(JsonValueType.String);
        public double GetNumber() => (double)Expect(JsonValueType.Number);
        public bool GetBoolean() => (bool)Expect(JsonValueType.Boolean);
        public JsonArray GetArray() => (JsonArray)Expect(JsonValueType.Array);
        public JsonObject GetObject() => (JsonObject)Expect(JsonValueType.Object);
        public string Stringify() => Json.Write(this);
        private object Expect(JsonValueType type)
        {
            if (ValueType != type) throw new InvalidOperationException("JSON value is " + ValueType + ", not " + type + ".");
            return value;
        }
    }

    public sealed class JsonObject : Dictionary<string, IJsonValue>, IJsonValue
    {
        public JsonValueType ValueType => JsonValueType.Object;
        public static JsonObject Parse(string input) => Json.Read(input).GetObject();
        public static bool TryParse(string input, out JsonObject result)
        {
            try { result = Parse(input); return true; }
            catch (Exception) { result = null; return false; }
        }
        public string GetNamedString(string name) => Named(name).GetString();
        public string GetNamedString(string name, string defaultValue) => TryGetValue(name, out var value) ? value.GetString() : defaultValue;
        public double GetNamedNumber(string name) => Named(name).GetNumber();
        public double GetNamedNumber(string name, double defaultValue) => TryGetValue(name, out var value) ? value.GetNumber() : defaultValue;
        public bool GetNamedBoolean(string name) => Named(name).GetBoolean();
        public bool GetNamedBoolean(string name, bool defaultValue) => TryGetValue(name, out var value) ? value.GetBoolean() : defaultValue;
        public JsonArray GetNamedArray(string name) => Named(name).GetArray();
        public JsonObject GetNamedObject(string name) => Named(name).GetObject();
        private IJsonValue Named(string name) => TryGetValue(name, out var value) ? value : throw new KeyNotFoundException("JSON object has no \"" + name + "\".");
        public string GetString() => throw new InvalidOperationException("JSON value is an object.");
        public double GetNumber() => throw new InvalidOperationException("JSON value is an object.");
        public bool GetBoolean() => throw new InvalidOperationException("JSON value is an object.");
        public JsonArray GetArray() => throw new InvalidOperationException("JSON value is an object.");
        public JsonObject GetObject() => this;
        public string Stringify() => Json.Write(this);
    }

    public sealed class JsonArray : List<IJsonValue>, IJsonValue
    {
        public JsonValueType ValueType => JsonValueType.Array;
        public static JsonArray Parse(string input) => Json.Read(input).GetArray();
        public string GetString() => throw new InvalidOperationException("JSON value is an array.");
        public double GetNumber() => throw new InvalidOperationException("JSON value is an array.");
        public bool GetBoolean() => throw new InvalidOperationException("JSON value is an array.");
        public JsonArray GetArray() => this;
        public JsonObject GetObject() => throw new InvalidOperationException("JSON value is an array.");
        public string Stringify() => Json.Write(this);
    }

    internal static class Json
    {
        internal static IJsonValue Read(string text)
        {
            using (JsonDocument document = JsonDocument.Parse(text)) return Convert(document.RootElement);
        }

        private static IJsonValue Convert(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var result = new JsonObject();
                    foreach (JsonProperty property in element.EnumerateObject()) result[property.Name] = Convert(property.Value);
                    return result;
                case JsonValueKind.Array:
                    var items = new JsonArray();
                    foreach (JsonElement item in element.EnumerateArray()) items.Add(Convert(item));
                    return items;
                case JsonValueKind.String: return JsonValue.CreateStringValue(element.GetString());
                case JsonValueKind.Number: return JsonValue.CreateNumberValue(element.GetDouble());
                case JsonValueKind.True: return JsonValue.CreateBooleanValue(true);
                case JsonValueKind.False: return JsonValue.CreateBooleanValue(false);
                default: return JsonValue.Null;
            }
        }

        internal static string Write(IJsonValue value)
        {
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) Write(writer, value);
            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        private static void Write(Utf8JsonWriter writer, IJsonValue value)
        {
            switch (value.ValueType)
            {
                case JsonValueType.Object:
                    writer.WriteStartObject();
                    foreach (var pair in value.GetObject()) { writer.WritePropertyName(pair.Key); Write(writer, pair.Value); }
                    writer.WriteEndObject();
                    break;
                case JsonValueType.Array:
                    writer.WriteStartArray();
                    foreach (IJsonValue item in value.GetArray()) Write(writer, item);
                    writer.WriteEndArray();
                    break;
                case JsonValueType.String: writer.WriteStringValue(value.GetString()); break;
                case JsonValueType.Number: writer.WriteNumberValue(value.GetNumber()); break;
                case JsonValueType.Boolean: writer.WriteBooleanValue(value.GetBoolean()); break;
                default: writer.WriteNullValue(); break;
            }
        }
    }
}
