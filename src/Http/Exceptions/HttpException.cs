namespace Shared.Http.Exceptions;

/// <summary>
/// A non-success HTTP answer, with its status code and body.
/// </summary>
public class HttpException(int statusCode, string body) : Exception($"HTTP {statusCode}: {body}")
{
    public int StatusCode { get; } = statusCode;

    public string Body { get; } = body;
}
