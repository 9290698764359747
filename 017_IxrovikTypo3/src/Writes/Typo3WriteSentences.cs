using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Typo3.Protocol;

namespace Ixrovik.Typo3.Writes;

// A replay restates the field save's own payload: the record, its language and locale, and the changes.
internal sealed record Typo3ReplayPayload(
    int Version,
    string Kind,
    string Table,
    long Uid,
    int Language,
    string Locale,
    IReadOnlyList<Typo3FieldChange> Changes)
{
    /// <summary>
    /// TryRead accepts only this version, so raising it makes payloads stored under an older
    /// version read back as none.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// The kind tag keeps a stored payload of another shape from being read as a field save.
    /// </summary>
    public const string FieldSaveKind = "typo3-field-save";

    public static Typo3ReplayPayload Of(RecordAddress record, int language, string locale,
        IReadOnlyList<Typo3FieldChange> changes) =>
        new(CurrentVersion, FieldSaveKind, record.Table, record.Uid, language, locale, changes);

    public RecordAddress Record => RecordAddress.Of(Table, Uid);

    /// <summary>
    /// Written with the connector client's JSON options so that TryRead, which uses the same
    /// options, reads back the same property names.
    /// </summary>
    public string Format() => JsonSerializer.Serialize(this, Ixrovik.Integrations.Kit.Connectors.ConnectorClient.Json);

    /// <summary>
    /// Reads a replay text back: the payload when it is a current field save of a valid record in a
    /// valid language, otherwise none.
    /// </summary>
    public static Typo3ReplayPayload? TryRead(string? text)
    {
        // An empty or whitespace text is none, not a parse error.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            Typo3ReplayPayload? payload = JsonSerializer.Deserialize<Typo3ReplayPayload>(
                text, Ixrovik.Integrations.Kit.Connectors.ConnectorClient.Json);
            // The record and the changes are checked after deserialising because missing JSON
            // properties leave defaults, such as null changes or uid 0, that the record type does
            // not reject.
            return payload is { Version: CurrentVersion, Kind: FieldSaveKind } replay
                && replay.Changes is not null
                && RecordAddress.IsTable(replay.Table)
                && RecordAddress.IsUid(replay.Uid)
                && replay.Language >= 0
                    ? replay
                    : null;
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like a payload of another kind: none, never an exception.
            return null;
        }
    }
}

/// <summary>
/// TYPO3's revision vocabulary once for the write boundary: its revision pin's record kind, a token's
/// revision identity, and a content row's native id.
/// </summary>
internal static class Typo3Revisions
{
    /// <summary>
    /// The record kind named on TYPO3 revision pins at the write boundary.
    /// </summary>
    public const string RecordKind = "record";

    /// <summary>TYPO3's revision identity for a record token: the row's ordinal is the identity; none on a
    /// malformed token.</summary>
    public static Ixrovik.Extensions.Changes.RevisionIdentity? Of(string token)
    {
        // A token that does not parse gives none, and so does a parsed ordinal below 1, through
        // OfOrdinal.
        TokenParts? parts = RevisionTokens.Read(token);
        return parts is null ? null : OfOrdinal(parts.Ord);
    }

    /// <summary>TYPO3's identity for a live row by its own number; none below the first ordinal.</summary>
    public static Ixrovik.Extensions.Changes.RevisionIdentity? OfOrdinal(long ord) =>
        ord < 1
            ? null
            : new Ixrovik.Extensions.Changes.RevisionIdentity(
                ord.ToString(System.Globalization.CultureInfo.InvariantCulture), ord, null, false);

    /// <summary>TYPO3's native component id for a content row.</summary>
    public static string NativeIdOf(RecordAddress address) => address.ToString();
}
