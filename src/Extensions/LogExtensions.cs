namespace Shared.Extensions;

public static class LogExtensions
{
    public static string CreateCallerLog(this string caller, string message) => throw new NotImplementedException();
}
