using System.Net;
using System.Text.Json;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// The connector answered, and the answer was a refusal. Names the status, the refusal
///   (empty when the body was not a connector answer at all), the detail, and the call, and
///   keeps the answer's own body for a caller that reads more of it.
/// </summary>
public sealed class ConnectorRefusedException(
    HttpStatusCode status,
    string? refusal,
    string? detail,
    string call,
    JsonElement? body = null)
    : Exception(Describe(status, refusal, detail, call))
{
    public HttpStatusCode Status { get; } = status;

    /// <summary>
    /// The refusal, or empty when the failing answer carried none: a response a proxy made,
    ///   or a body that was not JSON at all.
    /// </summary>
    public string Refusal { get; } = refusal ?? "";

    public string? Detail { get; } = detail;

    public string Call { get; } = call;

    /// <summary>
    /// The answer's body as it arrived, parsed, or <see langword="null"/> when it was empty
    ///   or not JSON. For the answers that carry a second fact beside the refusal itself.
    /// </summary>
    public JsonElement? Body { get; } = body;

    public bool Is(string name) => string.Equals(Refusal, name, StringComparison.Ordinal);

    /// <summary>
    /// Reads the answer's own body as a value of this kind, or <see langword="null"/> when
    ///   the body is no JSON object of that shape.
    /// </summary>
    public T? BodyAs<T>() where T : class
    {
        // An empty body, a non-JSON body or a JSON array, string or number all end here as null,
        // and no deserialization is attempted.
        if (Body is not { ValueKind: JsonValueKind.Object } body)
        {
            return null;
        }

        // A JSON object whose fields do not fit T gives null rather than an exception, so a caller
        // can try a shape without a guard.
        try
        {
            return body.Deserialize<T>(ConnectorClient.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Worked example: a 409 with refusal "replay" and no detail, for call "save", reads "The
    /// Ixrovik connector refused save: 409 replay."
    /// </summary>
    private static string Describe(
        HttpStatusCode status,
        string? refusal,
        string? detail,
        string call) =>
        $"The Ixrovik connector refused {call}: {(int)status} {(string.IsNullOrEmpty(refusal) ? "(no refusal named)" : refusal)}" +
        (string.IsNullOrWhiteSpace(detail) ? "." : $" ({detail}).");
}
