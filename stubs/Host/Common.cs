/*
 * Stand-in for the marketing framework's common library (the host): JSON options and the two
 * converters that read HubSpot's answers, and the exception for a connector that is not set up.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Episerver.Marketing.Common
{
    public static class JsonOptions
    {
        public static JsonSerializerOptions GetJsonSerializerOptions(Action<JsonSerializerOptions> configure)
        {
            var options = new JsonSerializerOptions();
            configure?.Invoke(options);
            return options;
        }
    }

    /// <summary>
    /// Reads an array of objects into one list with a pair for each member of each object; a
    /// string is taken as it is, any other value as its JSON text.
    /// </summary>
    public class ListKeyValuePairConverter : JsonConverter<List<KeyValuePair<string, string>>>
    {
        public override List<KeyValuePair<string, string>> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            return document.RootElement.EnumerateArray()
                .SelectMany(item => item.EnumerateObject())
                .Select(member => new KeyValuePair<string, string>(member.Name,
                    member.Value.ValueKind == JsonValueKind.String ? member.Value.GetString() : member.Value.GetRawText()))
                .ToList();
        }

        public override void Write(Utf8JsonWriter writer, List<KeyValuePair<string, string>> value, JsonSerializerOptions options)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Reads an object into a dictionary of plain values: strings, numbers (long where they fit,
    /// else double), booleans and null; nested objects and arrays become dictionaries and lists.
    /// </summary>
    public class DictionaryStringObjectJsonConverter : JsonConverter<Dictionary<string, object>>
    {
        public override Dictionary<string, object> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            return ToDictionary(document.RootElement);
        }

        private static Dictionary<string, object> ToDictionary(JsonElement element)
        {
            return element.EnumerateObject().ToDictionary(member => member.Name, member => ToValue(member.Value));
        }

        private static object ToValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    return element.TryGetInt64(out var number) ? number : element.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                case JsonValueKind.Object:
                    return ToDictionary(element);
                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(ToValue).ToList();
                default:
                    return null;
            }
        }

        public override void Write(Utf8JsonWriter writer, Dictionary<string, object> value, JsonSerializerOptions options)
        {
            throw new NotSupportedException();
        }
    }
}

namespace Episerver.Marketing.Common.Exceptions
{
    public class ConfigurationInvalidException : Exception
    {
        public ConfigurationInvalidException(string message) : base(message)
        {
        }
    }
}
