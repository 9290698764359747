using System.Net;
using System.Text.Json;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The CMA refused a read with a status that no retry or smaller request answers; the reason and
/// error id are Contentful's own where its error body states them.
/// </summary>
public sealed class CmaReadRefusedException : Exception
{
    private CmaReadRefusedException(HttpStatusCode statusCode, string reason, string? errorId, Uri address)
        : base($"Contentful refused the read of {address.AbsolutePath}: {reason}")
    {
        StatusCode = statusCode;
        Reason = reason;
        ErrorId = errorId;
        Address = address;
    }

    public HttpStatusCode StatusCode { get; }

    /// <summary>Contentful's message, or the status when the body states none.</summary>
    public string Reason { get; }

    /// <summary>Contentful's error id (its <c>sys.id</c>, such as <c>BadRequest</c>), where stated.</summary>
    public string? ErrorId { get; }

    public Uri Address { get; }

    /// <summary>
    /// Reads Contentful's error body. A body that is not Contentful's error shape leaves the
    /// reason as the status; the environment path is taken out of the message so it names the
    /// resource alone.
    /// </summary>
    public static CmaReadRefusedException FromBody(HttpStatusCode statusCode, string? body, Uri address,
        string environmentPath)
    {
        ArgumentNullException.ThrowIfNull(address);
        string? message = null;
        string? errorId = null;
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("message", out var text) && text.ValueKind == JsonValueKind.String)
                    message = text.GetString();
                if (document.RootElement.TryGetProperty("sys", out var sys) && sys.ValueKind == JsonValueKind.Object
                    && sys.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    errorId = id.GetString();
            }
        }
        catch (JsonException)
        {
        }
        var reason = string.IsNullOrWhiteSpace(message)
            ? $"Contentful answered {(int)statusCode} {statusCode}"
            : message!;
        if (!string.IsNullOrEmpty(environmentPath))
            reason = reason.Replace(environmentPath, string.Empty, StringComparison.Ordinal);
        return new CmaReadRefusedException(statusCode, reason, string.IsNullOrWhiteSpace(errorId) ? null : errorId, address);
    }
}
