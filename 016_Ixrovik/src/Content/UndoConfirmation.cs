namespace Ixrovik.Content;

public sealed class DiscardedChange
{
    public DiscardedChange(DiscardedChangeKind kind, string componentId, string? state = null)
    {
        if (string.IsNullOrWhiteSpace(componentId)) throw new ArgumentException("A component id is required.", nameof(componentId));
        // A blank state is stored as null, so consumers only have to test for null.
        Kind = kind; ComponentId = componentId; State = string.IsNullOrWhiteSpace(state) ? null : state;
    }
    public DiscardedChangeKind Kind { get; }
    public string ComponentId { get; }
    public string? State { get; }
}

public sealed class DiscardConsent
{
    public DiscardConsent(IEnumerable<DiscardedChange> changes)
    { Changes = (changes ?? throw new ArgumentNullException(nameof(changes))).Where(change => change is not null).ToList().AsReadOnly(); }
    public IReadOnlyList<DiscardedChange> Changes { get; }
}

/// <summary>
/// A mutation intent cannot proceed safely without naming and confirming discarded state.
/// Higher layers translate this typed exception into their wire code and response envelope.
/// </summary>
public sealed class UndoConfirmationRequiredException : ContentWriteException
{
    public UndoConfirmationRequiredException(
        bool undo, string change, IEnumerable<DiscardedChange> changes, string message)
        : base(message)
    {
        Undo = undo;
        // A blank change name falls back to "change", so the message always has a verb to show.
        Change = string.IsNullOrWhiteSpace(change) ? "change" : change;
        Changes = (changes ?? throw new ArgumentNullException(nameof(changes))).ToList().AsReadOnly();
        // The check runs on the materialized list, so a lazily evaluated sequence is enumerated
        // only once.
        if (Changes.Count == 0) throw new ArgumentException("A confirmation names at least one change.", nameof(changes));
    }

    /// <summary>The existing public protocol name for browse, save, and preview transports.</summary>
    public string Code => "undo-confirmation-required";

    /// <summary>True for undo/restore; false for publish/invalidation.</summary>
    public bool Undo { get; }

    /// <summary>"undo", "restore", "publish", or a consumer-localized fallback.</summary>
    public string Change { get; }

    /// <summary>Human-confirmable unpublished state that would be discarded without consent.</summary>
    public IReadOnlyList<DiscardedChange> Changes { get; }
}
