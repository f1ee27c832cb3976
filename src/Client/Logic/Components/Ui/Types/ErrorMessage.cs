/*
 * An error text with a numeric code that defaults to 0; HasError returns false for a null
 * ErrorMessage or an empty message, and ToString never returns null.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public class ErrorMessage(string message, int code = 0)
{
    public string Message { get; } = message;
    public int Code { get; } = code;

    public override string? ToString()
    {
        return !string.IsNullOrEmpty(Message) ? Message : "";
    }
}

public static class ErrorMessageExtensions
{
    public static bool HasError(this ErrorMessage errorMessage)
    {
        return !string.IsNullOrEmpty(errorMessage?.Message);
    }
}
