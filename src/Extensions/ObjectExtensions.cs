/*
 * Names an object's runtime type for logs, or "null" for null.
 */
namespace Shared.Extensions;

public static class ObjectExtensions
{
    public static string PrintClassName(this object obj)
    {
        return obj?.GetType().Name ?? "null";
    }
}
