namespace Shared.Service.Exceptions;

public class ProviderNotSupportedException : System.Exception
{
    public ProviderNotSupportedException(string message) { }
}
