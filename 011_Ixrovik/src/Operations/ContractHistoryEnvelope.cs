using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

/// <summary>One row of a mutation's contract history.
/// <para>The row records the mutation's receipt in flattened columns: the
/// touched reference, its new revision, undo availability, warnings, replay
/// payload and the items the write made.</para></summary>
public sealed class ContractHistoryEnvelope
{
    /// <summary>
    /// Rows written by FromReceipt always stamp 2; a read-back row keeps whatever schema it was
    /// stored with.
    /// </summary>
    public int Schema { get; set; } = 2;
    public string Operation { get; set; } = ContentOperation.Unknown.ToString();

    public string BackendId { get; set; } = string.Empty;

    public string StoreId { get; set; } = string.Empty;

    public Guid ItemId { get; set; }

    public string Locale { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    /// <summary>The mutation's result revision.</summary>
    public string? NewRevision { get; set; }

    /// <summary>The backend's one-shot inverse token.</summary>
    public string? UndoToken { get; set; }

    public bool UndoExpired { get; set; }

    public string? UndoUnavailableReason { get; set; }

    public string? ReplayPayload { get; set; }

    /// <summary>The field kind of a field-edit.</summary>
    public int? FieldKind { get; set; }

    public string[]? Warnings { get; set; }

    public ContractHistoryEnvelope[]? Receipts { get; set; }

    public bool LegacyReplay { get; set; }

    public bool Stopped { get; set; }

    /// <summary>Every item the writing operation created below the mutated
    /// item, revision included, in place order. Absent on every single-item
    /// write and on every legacy row.</summary>
    public ContractHistoryMadeItem[]? Made { get; set; }

    public ContentRef? ToReference()
    {
        // A row missing any coordinate, or naming the empty item id, yields no reference, and
        // ToReceipt then yields no receipt.
        if (string.IsNullOrWhiteSpace(StoreId) || string.IsNullOrWhiteSpace(Locale) || string.IsNullOrWhiteSpace(Version) || ItemId == Guid.Empty)
            return null;
        VersionSelector selector;
        // "unversioned" matches case-sensitively while "current" matches ignoring case, so
        // "Unversioned" falls through to an exact version selector.
        if (string.Equals(Version, "unversioned", StringComparison.Ordinal))
            selector = VersionSelector.Unversioned;
        else if (string.Equals(Version, "current", StringComparison.OrdinalIgnoreCase))
            return null;
        else
            selector = VersionSelector.Exact(Version);
        return new ContentRef(StoreId, ItemId, Locale, selector);
    }

    /// <summary>The typed receipt this row records: the flattened columns —
    /// StoreId, ItemId, Locale, Version, NewRevision, UndoToken — plus the
    /// items the write made. Null when the row holds no usable reference or an
    /// unusable made item.</summary>
    public MutationReceipt? ToReceipt()
    {
        ContentRef? first = ToReference();
        if (first is null) return null;
        ContentOperation operation;
        // An operation name this build no longer parses degrades to Unknown instead of failing the
        // whole row.
        if (!Enum.TryParse(Operation, out operation))
            operation = ContentOperation.Unknown;
        UndoAvailability undo;
        // Precedence is token, then expired, then unavailable; a row carrying both a token and the
        // expired flag reads back as available.
        if (!string.IsNullOrWhiteSpace(UndoToken))
            undo = new UndoAvailability.Available(UndoToken);
        else if (UndoExpired)
            undo = UndoAvailability.Expired.Instance;
        else
            undo = new UndoAvailability.Unavailable(
                string.IsNullOrWhiteSpace(UndoUnavailableReason)
                    ? "The backend did not offer an undo for this change."
                    : UndoUnavailableReason);
        // One unusable made item voids the whole receipt rather than rebuilding a receipt that
        // claims fewer items than the write made.
        List<MadeItemRevision> made = (Made ?? Array.Empty<ContractHistoryMadeItem>())
            .Select(item => item.ToMade(StoreId)).ToList();
        if (made.Any(item => item is null)) return null;
        // The row's own reference is claimed first and the made items follow in stored order, so
        // Touched[0] survives a round trip.
        IEnumerable<ContentRef> claimed = new[] { first };
        if (made.Count > 0)
            claimed = claimed.Concat(made.Select(item => item.Item));
        return new MutationReceipt(
            operation, claimed,
            undo,
            string.IsNullOrWhiteSpace(NewRevision) ? null : RevisionToken.From(NewRevision),
            ReplayPayload,
            isConfirmed: true,
            warnings: Warnings,
            made: made);
    }

    /// <summary>Record a mutation receipt. The receipt must touch a single
    /// coordinate — except a composition operation, a copy, or a legacy
    /// replay — and the row keeps its first touched coordinate.</summary>
    public static ContractHistoryEnvelope FromReceipt(
        MutationReceipt receipt,
        string? backendId,
        ContentFieldKind? fieldKind = null,
        bool legacyReplay = false)
    {
        if (receipt is null) throw new ArgumentNullException(nameof(receipt));
        if (string.IsNullOrWhiteSpace(backendId))
            throw new ArgumentException(
                "A contract history row names its issuing backend.", nameof(backendId));
        // Only composition operations, copies and legacy replays may carry several touched
        // coordinates; every other receipt must touch exactly one.
        if (receipt.Touched.Count != 1
            && !CompositionOperations.Contains(receipt.Operation)
            && receipt.Operation != ContentOperation.Copy
            && !legacyReplay)
            throw new ArgumentException(
                "A field-edit history row records one coordinate; a multi-coordinate receipt belongs to a step.", nameof(receipt));
        // Only the first touched coordinate is kept, so other touched coordinates are not stored
        // as columns and read back only through Made.
        ContentRef reference = receipt.Touched[0];
        var available = receipt.Undo as UndoAvailability.Available;
        var unavailable = receipt.Undo as UndoAvailability.Unavailable;
        return new ContractHistoryEnvelope
        {
            Schema = 2,
            BackendId = backendId!,
            StoreId = reference.StoreId,
            ItemId = reference.ItemId,
            Locale = reference.Locale,
            Version = reference.Version.Value,
            NewRevision = receipt.NewRevision?.Value,
            UndoToken = available?.Token,
            UndoExpired = receipt.Undo is UndoAvailability.Expired,
            UndoUnavailableReason = unavailable?.Reason,
            ReplayPayload = receipt.ReplayPayload,
            Operation = receipt.Operation.ToString(),
            FieldKind = fieldKind is null ? (int?)null : (int)fieldKind.Value,
            Warnings = receipt.Warnings.Count == 0
                ? null : receipt.Warnings.ToArray(),
            LegacyReplay = legacyReplay,
            Made = receipt.Made.Count == 0
                ? null
                : receipt.Made.Select(item => ContractHistoryMadeItem.From(item, reference.StoreId)).ToArray()
        };
    }
}

/// <summary>An item a writing operation created below the mutated item, as a
/// history row records it: the three coordinates plus the revision the
/// writing operation stamped on it.</summary>
public sealed class ContractHistoryMadeItem
{
    public Guid ItemId { get; set; }

    public string Locale { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string Revision { get; set; } = string.Empty;

    public static ContractHistoryMadeItem From(MadeItemRevision made, string storeId)
    {
        // Made items carry no store column; they are read back under the row's own store, so a
        // foreign-store item would be misattributed.
        if (!string.Equals(made.Item.StoreId, storeId, StringComparison.Ordinal))
            throw new ArgumentException(
                "A history row records the items its write made in its own store.", nameof(made));
        return new ContractHistoryMadeItem
        {
            ItemId = made.Item.ItemId,
            Locale = made.Item.Locale,
            Version = made.Item.Version.Value,
            Revision = made.Revision.Value
        };
    }

    public MadeItemRevision? ToMade(string storeId)
    {
        // Unlike ToReference, a blank version is tested below with the "current" case so both
        // refuse the same way.
        if (ItemId == Guid.Empty || string.IsNullOrWhiteSpace(Locale) || string.IsNullOrWhiteSpace(Revision))
            return null;
        VersionSelector selector;
        if (string.Equals(Version, "unversioned", StringComparison.Ordinal))
            selector = VersionSelector.Unversioned;
        else if (string.IsNullOrWhiteSpace(Version)
            || string.Equals(Version, "current", StringComparison.OrdinalIgnoreCase))
            return null;
        else
            selector = VersionSelector.Exact(Version);
        return new MadeItemRevision(
            new ContentRef(storeId, ItemId, Locale, selector),
            RevisionToken.From(Revision));
    }
}
