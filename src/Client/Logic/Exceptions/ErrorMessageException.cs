using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A failure whose message is shown to the user.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message) : this(message, 0)
    {
    }

    public ErrorMessageException(string message, int code) : base(message)
    {
        ErrorMessage = new ErrorMessage(message, code);
    }

    public ErrorMessage ErrorMessage { get; }
}
