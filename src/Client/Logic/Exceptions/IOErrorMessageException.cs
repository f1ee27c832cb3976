namespace Shared.Client.Logic.Exceptions;

public class IOErrorMessageException : ErrorMessageException
{
    public IOErrorMessageException(string message) : base(message) { }
}
