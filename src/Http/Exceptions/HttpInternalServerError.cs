/*
 * HttpException subclass that fixes the status code at 500, Internal Server Error.
 */
namespace Shared.Http.Exceptions;

public class HttpInternalServerError(string body) : HttpException(500, body);
