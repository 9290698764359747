using Ixrovik.Content;

namespace Ixrovik.Extensions.Preview;

/// <summary>
/// The answer one tenant gave when asked to handle a whole request.
/// <para>
/// The body is carried verbatim and the status and content type are the tenant's own, so
/// what the browser receives is exactly what the tenant meant to send.
/// </para>
/// </summary>
public sealed class PersonPreviewAnswer
{
    public PersonPreviewAnswer(
        int status,
        string contentType,
        byte[] body,
        PersonPreviewRefusal? refusal = null,
        TimeSpan? retryAfter = null,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        // Only the range an HTTP status line can carry is accepted; 99 or 600 throws before any
        // field is set.
        if (status is < 100 or > 599) throw new ArgumentOutOfRangeException(nameof(status));
        Status = status;
        // A blank content type falls back to UTF-8 JSON, so an answer always names what its body
        // is.
        ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/json; charset=utf-8" : contentType;
        // A null body becomes an empty array, so a reader can take its length without a null
        // check.
        Body = body ?? Array.Empty<byte>();
        Refusal = refusal;
        RetryAfter = retryAfter;
        Headers = headers ?? NoHeaders;
    }

    /// <summary>The HTTP status sent with the answer.</summary>
    public int Status { get; }

    /// <summary>The body's content type, exactly as to be sent.</summary>
    public string ContentType { get; }

    /// <summary>The body, byte for byte as to be sent.</summary>
    public byte[] Body { get; }

    /// <summary>The stable, code-backed reason this answer refuses, or null where it does not refuse.</summary>
    public PersonPreviewRefusal? Refusal { get; }

    /// <summary>How long the requester should wait before asking again, where the refusal is temporary.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>Anything else the answer needs sent.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; }

    /// <summary>
    /// One shared empty map stands for every answer without headers; its case-insensitive keys
    /// match how HTTP header names compare.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoHeaders =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A machine-testable refusal a tenant attaches to an answer it could not complete.
/// </summary>
public sealed class PersonPreviewRefusal
{
    public PersonPreviewRefusal(string code, string message)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("A refusal code is required.", nameof(code));
        // Trimmed so that a test comparing codes is not thrown by surrounding whitespace.
        Code = code.Trim();
        Message = message ?? string.Empty;
    }

    /// <summary>A stable, code-backed name such as <c>asset.unavailable</c>; a test reads this, never the message.</summary>
    public string Code { get; }

    /// <summary>What a human is told.</summary>
    public string Message { get; }
}
