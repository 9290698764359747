using System.Text.Json;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>A refused ask, read whole — <see cref="Refusal"/> names the word
/// and the record the request spoke to; <see cref="Detail"/> is the extra
/// structure some refusals carry, typed as read; <see cref="Reasons"/> lists
/// why a <c>publish-denied</c> refusal fell. The vocabulary is the
/// server's (protocol v1); this type adds none of its own.</summary>
public sealed record RefusalAnswer(
    string Refusal,
    string? Field = null,
    RefusedRecordName? Record = null,
    JsonElement? Detail = null,
    IReadOnlyList<string>? Reasons = null)
{
    /// <summary>The detail as text, when the server sent plain text —
    /// <c>invalid-path</c> and <c>invalid-identifier</c> name the refused
    /// value here; null when the detail is absent or structured.</summary>
    public string? DetailText => this.Detail is { ValueKind: JsonValueKind.String } detail ? detail.GetString() : null;

    /// <summary>What a structured detail's <c>current</c> member says — the
    /// placeholder-storage refusal's named record is newer than the save;
    /// null when absent.</summary>
    public string? Current =>
        this.Detail is { ValueKind: JsonValueKind.Object } detail
            && detail.TryGetProperty("current", out var member) && member.ValueKind == JsonValueKind.String
                ? member.GetString()
                : null;

    /// <summary>A structured detail's <c>field</c> member — the boundary
    /// refusals name the refused git path's field; null when absent.</summary>
    public string? DetailField =>
        this.Detail is { ValueKind: JsonValueKind.Object } detail
            && detail.TryGetProperty("field", out var member) && member.ValueKind == JsonValueKind.String
                ? member.GetString()
                : null;

    /// <summary>A structured detail's <c>aspect</c> member — the
    /// placeholder-storage refusal names the aspect it fell on; null when
    /// absent.</summary>
    public string? Aspect =>
        this.Detail is { ValueKind: JsonValueKind.Object } detail
            && detail.TryGetProperty("aspect", out var member) && member.ValueKind == JsonValueKind.String
                ? member.GetString()
                : null;
}
