namespace Shared.Extensions;

public static class ExceptionExtensions
{
    public static string GetMessage(this System.Exception exception) => throw new NotImplementedException();
}
