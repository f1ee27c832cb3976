using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

/// <summary>
/// JSON with camelCase names, case-insensitive reading and no null values written.
/// </summary>
public static class Serializer
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string ToJson(this object value)
    {
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options);
    }

    public static T ToObject<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json, Options);
    }
}
