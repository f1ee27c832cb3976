/*
 * HttpException subclass that fixes the status code at 404, Not Found.
 */
namespace Shared.Http.Exceptions;

public class HttpNotFoundException(string body) : HttpException(404, body);
