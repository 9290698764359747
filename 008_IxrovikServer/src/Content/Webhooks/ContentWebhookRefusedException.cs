/*
 * Exception that carries an integer status code alongside its message.
 */
namespace Ixrovik.Server.Content.Webhooks;

internal sealed class ContentWebhookRefusedException : Exception
{
    public ContentWebhookRefusedException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Set only by the constructor and read-only afterwards.
    /// </summary>
    public int StatusCode { get; }
}
