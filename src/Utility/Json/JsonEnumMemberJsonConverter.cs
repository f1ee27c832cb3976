/*
 * Serializes an enum as a string, using each field's JsonPropertyName or else its field name. The
 * constructor builds both lookup maps once by reflection. Reading matches names case-insensitively
 * and throws JsonException on null or unknown names. Writing falls back to ToString for values
 * that no field defines, such as combined flags.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

public class JsonEnumMemberJsonConverter<T> : JsonConverter<T> where T : struct, Enum
{
    private readonly Dictionary<T, string> _enumToString = new();
    private readonly Dictionary<string, T> _stringToEnum = new(StringComparer.OrdinalIgnoreCase);

    public JsonEnumMemberJsonConverter()
    {
        var fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static);
        foreach (var field in fields)
        {
            // When two fields share a value, the later field's name wins for writing, and both
            // names still read back.
            var enumValue = (T)field.GetValue(null);
            var jsonPropName = field.GetCustomAttribute<JsonPropertyNameAttribute>();
            var jsonPropertyName = jsonPropName?.Name ?? field.Name;
            _enumToString[enumValue] = jsonPropertyName;
            _stringToEnum[jsonPropertyName] = enumValue;
        }
    }

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Returns null for a JSON null token, which then falls through to the JsonException below.
        var jsonPropertyName = reader.GetString();
        if (jsonPropertyName != null && _stringToEnum.TryGetValue(jsonPropertyName, out T result))
        {
            return result;
        }

        throw new JsonException($"Unable to convert \"{jsonPropertyName}\" to enum {typeof(T)}");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(_enumToString.TryGetValue(value, out var jsonPropertyName) ? jsonPropertyName : value.ToString());
    }
}
