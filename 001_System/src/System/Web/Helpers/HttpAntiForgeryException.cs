namespace System.Web.Helpers;

/// <summary>
/// A request failed anti-forgery validation; the answer to it is a refusal.
/// </summary>
public sealed class HttpAntiForgeryException : HttpException
{
    public HttpAntiForgeryException(string message)
        : base(message)
    {
    }
}
