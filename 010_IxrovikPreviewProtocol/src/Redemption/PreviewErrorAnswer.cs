using System.Text.Json.Serialization;

namespace Ixrovik.Preview.Protocol.Redemption;

/// <summary>
/// The body an answer that is not a ticket carries: a stage failure or a
/// promotion refusal.
///
/// This is <c>PreviewErrorResponseBody</c> (review-ED-44) — a closed code and a
/// message under an <c>error</c> object, with no cause field beside either. A
/// presenter in any language deserialises this shape directly.
/// </summary>
public sealed class PreviewErrorAnswer
{
    /// <summary>The closed error object: a code and a message.</summary>
    [JsonPropertyName("error")]
    public PreviewErrorDetail? Error { get; set; }
}

/// <summary>
/// The error object inside a <see cref="PreviewErrorAnswer"/>: the closed code
/// a presenter branches on, and the human reason beside it.
///
/// The code is the contract here (review-ED-44 and preview-dual-track.md): the
/// admitting refusals are pinned and logged verbatim, and the
/// <c>subject-required</c> cold-path refusal rides the same closed family, added
/// with no wire version. The message is prose; a presenter shows it and logs
/// it, but never parses it — the codes are exhaustive where the prose is not.
/// </summary>
public sealed class PreviewErrorDetail
{
    /// <summary>The closed code a presenter branches on.</summary>
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    /// <summary>Human-readable reason for display, logs, and support.</summary>
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
