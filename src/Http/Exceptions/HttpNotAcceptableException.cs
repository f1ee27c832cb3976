/*
 * HttpException subclass that fixes the status code at 406, Not Acceptable.
 */
namespace Shared.Http.Exceptions;

public class HttpNotAcceptableException(string body) : HttpException(406, body);
