namespace Shared.Client.Logic.Exceptions;

public class ApiVersionIncompatibleException : System.Exception
{
    public ApiVersionIncompatibleException(string message, System.Exception innerException) { }
}
