/*
 * HttpException subclass that fixes the status code at 405, Method Not Allowed.
 */
namespace Shared.Http.Exceptions;

public class HttpNotAllowedException(string body) : HttpException(405, body);
