using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Revisions;

/// <summary>
/// One saved version as the workbench reads it: its place in the ledger and the flags that mark it.
/// </summary>
/// <remarks>The page order decides the newest-first order; the timestamp states when the version was saved, not where its row sits.</remarks>
public sealed class VersionHistoryEntry
{
    /// <summary>Creates an entry.</summary>
    /// <exception cref="ArgumentException">Thrown when <paramref name="versionId"/> is blank.</exception>
    public VersionHistoryEntry(string versionId,
        DateTimeOffset savedAt,
        string? savedBy,
        bool isCurrentDraft,
        bool isCurrentPublished,
        bool? keptWhenReplaced = null)
    {
        if (string.IsNullOrWhiteSpace(versionId))
        {
            throw new ArgumentException("A version has an id.", nameof(versionId));
        }

        VersionId = versionId;
        SavedAt = savedAt;
        // A blank author is stored as null, so "no author" has a single spelling.
        SavedBy = string.IsNullOrWhiteSpace(savedBy) ? null : savedBy;
        IsCurrentDraft = isCurrentDraft;
        IsCurrentPublished = isCurrentPublished;
        // Null is kept as distinct from false, so a listing that says nothing is never read as
        // "not kept".
        KeptWhenReplaced = keptWhenReplaced;
    }

    /// <summary>The version's identity as the database holds it.</summary>
    public string VersionId { get; }

    /// <summary>When the version was saved, in the database's own clock.</summary>
    public DateTimeOffset SavedAt { get; }

    /// <summary>Who saved it; <see langword="null"/> where the ledger holds no author.</summary>
    public string? SavedBy { get; }

    /// <summary>Whether this is the item's current draft.</summary>
    public bool IsCurrentDraft { get; }

    /// <summary>Whether this is the version serving the public site.</summary>
    public bool IsCurrentPublished { get; }

    /// <summary>
    /// Whether the version is kept when a restore replaces it, where a listing says; <see langword="null"/> on a listing
    /// that makes no such claim, so a client never reads an absent answer as a negative one.
    /// </summary>
    public bool? KeptWhenReplaced { get; }
}

/// <summary>
/// One field of a version, as the ledger carries it.
/// </summary>
public sealed class VersionHistoryField
{
    /// <summary>Creates a field.</summary>
    /// <exception cref="ArgumentException">Thrown when <paramref name="fieldId"/> is blank.</exception>
    public VersionHistoryField(string fieldId, string name, string? value, bool? sharedByLanguages = null)
    {
        if (string.IsNullOrWhiteSpace(fieldId))
        {
            throw new ArgumentException("A field has an id.", nameof(fieldId));
        }

        FieldId = fieldId;
        // A blank name falls back to the id, so Name is never blank. Value is kept as given,
        // because a null value means an empty cell.
        Name = string.IsNullOrWhiteSpace(name) ? fieldId : name;
        Value = value;
        SharedByLanguages = sharedByLanguages;
    }

    /// <summary>The field's own identity.</summary>
    public string FieldId { get; }

    /// <summary>The field's name; falls back to <see cref="FieldId"/> so the name is never blank.</summary>
    public string Name { get; }

    /// <summary>The field's value in this version; <see langword="null"/> when the cell holds no value.</summary>
    public string? Value { get; }

    /// <summary>Whether the field's value is shared by all languages; <see langword="null"/> where that is not stated.</summary>
    public bool? SharedByLanguages { get; }
}

/// <summary>
/// One page of a version list: the entries themselves and the whole count behind them.
/// </summary>
/// <remarks>
/// Bounded by the <see cref="MaxPageSize"/> the route's own schema enforces, so a client asking this Core directly
/// cannot page in sizes the wire will not carry either.
/// </remarks>
public sealed class VersionHistoryPage
{
    /// <summary>The most entries one page holds — the limit the route's parameter schema carries.</summary>
    public const int MaxPageSize = 100;

    /// <summary>Creates a page of entries.</summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="entries"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="page"/> is negative or <paramref name="pageSize"/> holds nothing or more than <see cref="MaxPageSize"/>.</exception>
    /// <exception cref="ArgumentException">Thrown when the page holds more than its size, the same version twice, or counts below its own position.</exception>
    public VersionHistoryPage(IEnumerable<VersionHistoryEntry> entries, long total, int page, int pageSize)
    {
        if (entries is null)
        {
            throw new ArgumentNullException(nameof(entries));
        }

        // The window is checked before the entries are enumerated, so a bad page or size fails
        // without running the sequence.
        CheckPage(page, pageSize);
        // The entries are materialized once, so every later check and the stored list see the same
        // items.
        var listed = entries.ToList();
        if (listed.Any(entry => entry is null))
        {
            throw new ArgumentException("A page holds no null entry.", nameof(entries));
        }

        if (listed.Count > pageSize)
        {
            throw new ArgumentException("A page holds at most its page size.", nameof(entries));
        }

        // Version ids are compared ordinally, so ids that differ only in case count as different
        // versions.
        if (listed.Select(entry => entry.VersionId).Distinct(StringComparer.Ordinal).Count() != listed.Count)
        {
            throw new ArgumentException("A page lists each version once.", nameof(entries));
        }

        // The total must reach at least the last listed position. For example, page 2 of size 50
        // with 10 entries needs a total of at least 2*50+10 = 110. The long cast keeps the product
        // from overflowing int.
        if (total < 0 || (listed.Count > 0 && total < (long)page * pageSize + listed.Count))
        {
            throw new ArgumentException("The total counts at least every version up to this page's last.", nameof(total));
        }

        Entries = listed.AsReadOnly();
        Total = total;
        Page = page;
        PageSize = pageSize;
    }

    /// <summary>Creates a page that carries only the store's refusal.</summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="refusal"/> is <see langword="null"/>.</exception>
    public VersionHistoryPage(VersionHistoryRefusal refusal)
    {
        // A refusal page leaves Page, PageSize and Total at 0 and Entries empty, so Refusal is the
        // only field to read.
        Refusal = refusal ?? throw new ArgumentNullException(nameof(refusal));
        Entries = Array.Empty<VersionHistoryEntry>();
    }

    /// <summary>Checks a page window.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="page"/> is negative, <paramref name="pageSize"/> is outside <c>1..</c><see cref="MaxPageSize"/>, or the page lies beyond the largest list position.</exception>
    public static void CheckPage(int page, int pageSize)
    {
        if (page < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(page), page, "Pages count from 0.");
        }

        if (pageSize < 1 || pageSize > MaxPageSize)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize), pageSize, $"A page holds 1 to {MaxPageSize} entries.");
        }

        // This keeps the end of the window within int. For example, size 100 allows pages up to
        // (int.MaxValue-100)/100. Long arithmetic keeps the test itself from overflowing.
        if ((long)page * pageSize + pageSize > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(page), page, $"A page's entries lie within the first {int.MaxValue} list positions.");
        }
    }

    /// <summary>The entries, newest first, at most the page size of them.</summary>
    public IReadOnlyList<VersionHistoryEntry> Entries { get; }

    /// <summary>The whole count of versions behind the page — the whole listing, not this page.</summary>
    public long Total { get; }

    /// <summary>The page these entries are, counted from 0.</summary>
    public int Page { get; }

    /// <summary>The most entries this page holds.</summary>
    public int PageSize { get; }

    /// <summary>The store's refusal on a page that could not be opened; <see langword="null"/> on a page that could.</summary>
    public VersionHistoryRefusal? Refusal { get; }
}

/// <summary>
/// A store's refusal to produce what was asked of it — one the client can read as a payload.
/// </summary>
public sealed class VersionHistoryRefusal
{
    /// <summary>Creates a refusal.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="reason"/> names no defined reason.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="message"/> is blank.</exception>
    public VersionHistoryRefusal(VersionHistoryRefusalReason reason, string message)
    {
        // As with the field origin, an integer cast to the enum that names no member is refused.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("A refusal says why.", nameof(message));
        }

        Reason = reason;
        Message = message;
    }

    /// <summary>What the store refused, as a kind a client matches on.</summary>
    public VersionHistoryRefusalReason Reason { get; }

    /// <summary>The refusal as a reader of the workbench reads it.</summary>
    public string Message { get; }
}

/// <summary>
/// The values of one version, read from the database as it holds them.
/// </summary>
public sealed class VersionHistoryValues
{
    /// <summary>Creates values of a version that could be read: the item's name as the version carries it, and every
    /// field it holds.</summary>
    /// <exception cref="ArgumentException">Thrown when <paramref name="versionId"/> is blank or the same field is given twice.</exception>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="fields"/> is <see langword="null"/>.</exception>
    public VersionHistoryValues(string versionId, string? itemName, IEnumerable<VersionHistoryField> fields)
    {
        if (string.IsNullOrWhiteSpace(versionId))
        {
            throw new ArgumentException("A version has an id.", nameof(versionId));
        }

        if (fields is null)
        {
            throw new ArgumentNullException(nameof(fields));
        }

        var read = fields.ToList();
        if (read.Any(field => field is null))
        {
            throw new ArgumentException("A version holds no null field.", nameof(fields));
        }

        // Each field id may appear only once per version, matched ordinally.
        if (read.Select(field => field.FieldId).Distinct(StringComparer.Ordinal).Count() != read.Count)
        {
            throw new ArgumentException("A version names each field once.", nameof(fields));
        }

        VersionId = versionId;
        // A blank name is stored as null, the same as on values the ledger could not produce.
        ItemName = string.IsNullOrWhiteSpace(itemName) ? null : itemName;
        Fields = read.AsReadOnly();
    }

    /// <summary>Creates the store's refusal to answer for the version at hand.</summary>
    /// <exception cref="ArgumentException">Thrown when <paramref name="versionId"/> is blank.</exception>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="refusal"/> is <see langword="null"/>.</exception>
    public VersionHistoryValues(string versionId, VersionHistoryRefusal refusal)
    {
        if (string.IsNullOrWhiteSpace(versionId))
        {
            throw new ArgumentException("A version has an id.", nameof(versionId));
        }

        VersionId = versionId;
        // Refused values always carry an empty field list, never null, so callers can enumerate
        // Fields without a check.
        Refusal = refusal ?? throw new ArgumentNullException(nameof(refusal));
        Fields = Array.Empty<VersionHistoryField>();
    }

    /// <summary>The version these values are of, as the database holds it.</summary>
    public string VersionId { get; }

    /// <summary>The item's name as the version carries it; <see langword="null"/> on values the ledger could not produce.</summary>
    public string? ItemName { get; }

    /// <summary>The version's fields as the ledger carries them; empty on values the ledger could not produce.</summary>
    public IReadOnlyList<VersionHistoryField> Fields { get; }

    /// <summary>The store's refusal to produce values at hand; <see langword="null"/> on values it did produce.</summary>
    public VersionHistoryRefusal? Refusal { get; }
}

/// <summary>
/// One field whose value differs between the version supplied and the version at hand.
/// </summary>
public sealed class VersionRestoreChange
{
    /// <summary>Creates a change of one field between the two versions.</summary>
    /// <exception cref="ArgumentException">Thrown when <paramref name="fieldId"/> is blank or the two values are the same.</exception>
    public VersionRestoreChange(string fieldId, string name, string? before, string? after)
    {
        if (string.IsNullOrWhiteSpace(fieldId))
        {
            throw new ArgumentException("A field has an id.", nameof(fieldId));
        }

        // Ordinal equality treats two nulls as equal, so a change from no value to no value is
        // refused. Null to "" is allowed as a real change.
        if (string.Equals(before, after, StringComparison.Ordinal))
        {
            throw new ArgumentException("A field whose value stayed as it was is not a change.", nameof(after));
        }

        FieldId = fieldId;
        Name = string.IsNullOrWhiteSpace(name) ? fieldId : name;
        Before = before;
        After = after;
    }

    /// <summary>The field's own identity, fixed across languages and versions.</summary>
    public string FieldId { get; }

    /// <summary>The field's name; falls back to <see cref="FieldId"/> so the name is never blank.</summary>
    public string Name { get; }

    /// <summary>The field's value as the version supplied holds it; <see langword="null"/> when the cell holds no value.</summary>
    public string? Before { get; }

    /// <summary>The field's value as the version at hand holds it; <see langword="null"/> when the cell holds no value.</summary>
    public string? After { get; }
}

/// <summary>
/// How the item's name changed.
/// </summary>
public sealed class VersionRestoreNameChange
{
    /// <summary>Creates the change.</summary>
    /// <exception cref="ArgumentException">Thrown when the two names are the same.</exception>
    public VersionRestoreNameChange(string before, string after)
    {
        // Only identical names are refused. Names that differ only in case are still a change, and
        // nulls are not checked here.
        if (string.Equals(before, after, StringComparison.Ordinal))
        {
            throw new ArgumentException("A name that stayed as it was is not a change.", nameof(after));
        }

        Before = before;
        After = after;
    }

    /// <summary>The name the version supplied carries.</summary>
    public string Before { get; }

    /// <summary>The name the version at hand carries.</summary>
    public string After { get; }
}

/// <summary>
/// How a restore ended: what the store replaced in the current draft, or the condition that kept it from trying.
/// </summary>
public sealed class VersionRestoreResult
{
    /// <summary>Creates a result of a restore that ended in failure.</summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="outcome"/> is <see langword="null"/>.</exception>
    public VersionRestoreResult(MutationOutcome outcome)
    {
        Outcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
    }

    /// <summary>
    /// Creates a result of a restore that ran to its end, with the cells it replaced and the version's
    /// savedAt.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="outcome"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="changes"/> holds a <see langword="null"/> entry, two entries state the same field, or a name change comes with no changes stated.</exception>
    public VersionRestoreResult(MutationOutcome.Succeeded outcome,
        IEnumerable<VersionRestoreChange>? changes,
        VersionRestoreNameChange? nameChange,
        DateTimeOffset? versionSavedAt,
        bool? replacedDraftKept = null)
    {
        // This is set before the null check on the outcome, but the constructor throws before the
        // object can be seen, so the order has no visible effect.
        ReplacedDraftKept = replacedDraftKept;
        Outcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
        // Null changes mean "not stated" and are kept as null; an empty list means the restore
        // stated that it changed nothing.
        if (changes is not null)
        {
            var changed = changes.ToList();
            if (changed.Any(change => change is null))
            {
                throw new ArgumentException("A restore states no null change.", nameof(changes));
            }

            if (changed.Select(change => change.FieldId).Distinct(StringComparer.Ordinal).Count() != changed.Count)
            {
                throw new ArgumentException("A restore states each field it changed once.", nameof(changes));
            }

            Changes = changed.AsReadOnly();
        }
        else if (nameChange is not null)
        {
            throw new ArgumentException("A restore that states no changes states no name change either.", nameof(nameChange));
        }

        NameChange = nameChange;
        VersionSavedAt = versionSavedAt;
    }

    /// <summary>What the store did to the current draft, or why it did not try.</summary>
    public MutationOutcome Outcome { get; }

    /// <summary>
    /// The fields the restore replaced; <see langword="null"/> where they were not stated.
    /// </summary>
    public IReadOnlyList<VersionRestoreChange>? Changes { get; }

    /// <summary>
    /// How the item's name changed; present only when <see cref="Changes"/> is.
    /// </summary>
    public VersionRestoreNameChange? NameChange { get; }

    /// <summary>
    /// The version's savedAt, read from the database; present on success.
    /// </summary>
    public DateTimeOffset? VersionSavedAt { get; }

    /// <summary>
    /// Whether the version the restore replaced was kept, where the database says; <see langword="null"/> where it
    /// stayed silent, so a client never reads an absent answer as a negative one.
    /// </summary>
    public bool? ReplacedDraftKept { get; }
}
