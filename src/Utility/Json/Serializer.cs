namespace Shared.Utility.Json;

public static class Serializer
{
    public static string ToJson(this object value) => throw new NotImplementedException();

    public static T ToObject<T>(string json) => throw new NotImplementedException();
}
