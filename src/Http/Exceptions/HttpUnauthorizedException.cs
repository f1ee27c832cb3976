/*
 * HttpException subclass that fixes the status code at 401, Unauthorized.
 */
namespace Shared.Http.Exceptions;

public class HttpUnauthorizedException(string body) : HttpException(401, body);
