using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// Answer to a mutation (create, update, move, translate, delete, …).
/// </summary>
public sealed record MutationAnswer(
    IReadOnlyList<MutationRevision> Revisions,
    IReadOnlyList<MutationRevision> Owners,
    IReadOnlyList<string> Events,
    long? Uid = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, long>>? IdMap = null,
    IReadOnlyDictionary<string, System.Text.Json.JsonElement>? Stored = null,
    IReadOnlyList<LocalizeEntry>? Entries = null,
    IReadOnlyList<MutationWarning>? Warnings = null)
{
    /// <summary>
    /// Warning that the receipt is unavailable.
    /// </summary>
    public const string ReceiptUnavailable = "receipt-unavailable";

    /// <summary>
    /// Warning that a value was normalized before it was stored.
    /// </summary>
    public const string ValueNormalized = "value-normalized";

    /// <summary>
    /// Warning that a page was public immediately (already public when created).
    /// </summary>
    public const string PublicImmediately = "public-immediately";

    /// <summary>
    /// The token of a record's revision, if the record was revised.
    /// </summary>
    public string? TokenOf(string table, long uid, int language)
        => (Revisions ?? Array.Empty<MutationRevision>())
            .FirstOrDefault(revision => revision.Table == table && revision.Uid == uid && revision.Language == language)?.Token;

    /// <summary>
    /// True if the receipt-unavailable warning is signalled.
    /// </summary>
    public bool ReceiptIsUnavailable => (Warnings ?? Array.Empty<MutationWarning>()).Any(warning => warning.Warning == ReceiptUnavailable);
}

/// <summary>
/// A revision for a changed record.
/// </summary>
/// <param name="Table">Table the record belongs to.</param>
/// <param name="Uid">Record uid.</param>
/// <param name="Language">Language uid (0 = default language).</param>
/// <param name="Token">Revision token.</param>
/// <param name="Before">Revision token from before the mutation, if known.</param>
public sealed record MutationRevision(
    string Table,
    long Uid,
    int Language,
    string Token,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Before = null);

/// <summary>
/// A warning attached to a mutation answer.
/// </summary>
public sealed record MutationWarning(string Warning, string? Field = null);
