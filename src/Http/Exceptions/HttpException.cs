namespace Shared.Http.Exceptions;

public class HttpException : System.Exception
{
    public int StatusCode { get; }

    public string Body { get; }
}
