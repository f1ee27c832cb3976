/*
 * HttpException subclass that fixes the status code at 303, See Other.
 */
namespace Shared.Http.Exceptions;

public class HttpSeeOtherException(string body) : HttpException(303, body);
