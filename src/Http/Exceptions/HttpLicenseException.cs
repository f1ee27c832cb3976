/*
 * HttpException subclass that fixes the status code at 402, Payment Required.
 */
namespace Shared.Http.Exceptions;

public class HttpLicenseException(string body) : HttpException(402, body);
