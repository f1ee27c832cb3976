using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

public class ErrorMessageException : System.Exception
{
    public ErrorMessageException(string message) { }

    public ErrorMessageException(string message, int code) { }

    public ErrorMessage ErrorMessage { get; }
}
