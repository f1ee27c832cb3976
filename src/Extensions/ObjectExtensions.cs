namespace Shared.Extensions;

public static class ObjectExtensions
{
    public static string PrintClassName(this object obj) => throw new NotImplementedException();
}
