/*
 * HttpException subclass that fixes the status code at 412, Precondition Failed.
 */
namespace Shared.Http.Exceptions;

public class HttpPreconditionFailedException(string body) : HttpException(412, body);
