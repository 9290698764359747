/*
 * Exception that carries an HTTP status code with its message; the shorter constructors chain to
 * the primary one, with the message-only constructor using 500.
 */
namespace System.Web;

public class HttpException(int httpCode, string? message, Exception? innerException) : Exception(message, innerException)
{
    private readonly int _httpCode = httpCode;

    public HttpException(string? message) : this(500, message)
    {
    }

    public HttpException(int httpCode, string? message) : this(httpCode, message, null)
    {
    }

    public int GetHttpCode() => _httpCode;
}
