using System;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful;

/// <summary>One entry a batch write could not save, with its own reason.</summary>
public sealed record CmaWriteFailure(string? EntrySysId, ActingSubject Subject, Exception Exception);

/// <summary>
/// The CMA's failure when an entry was unpublished but its deletion did not complete. The entry is recoverable as a draft
/// (<see cref="UnpublishedEntry"/> carries it), but the content is no longer delivered - the caller chose to delete, so
/// losing the delivered content is the point. When the entry was changed while it was being deleted, the deletion stops
/// and the edit is kept as a draft holding that change; <see cref="ChangedInSpace"/> says so, rather than reporting an
/// entry that is "being deleted" when no such delete is in flight.
/// </summary>
public sealed class CmaEntryDeletePartialFailureException : Exception
{
    /// <summary>
    /// What was said to whoever deleted the entry when a change raced the deletion.
    /// </summary>
    public const string ChangedInSpaceMessage =
        "The entry was unpublished but not deleted: it changed in the space while it was being deleted, so it was kept as an unpublished draft holding that change.";

    /// <summary>
    /// Used when the deletion failed for a reason other than a concurrent change, so ChangedInSpace
    /// stays false and the cause travels as the inner exception.
    /// </summary>
    public CmaEntryDeletePartialFailureException(CmaEntry unpublishedEntry, Exception inner)
        : base("The entry was unpublished, but its deletion did not complete.", inner)
    {
        UnpublishedEntry = unpublishedEntry;
    }

    /// <summary>
    /// Private so the raced-change case is only built through Changed; it carries no inner
    /// exception because nothing failed, the deletion stopped on purpose.
    /// </summary>
    private CmaEntryDeletePartialFailureException(CmaEntry unpublishedEntry)
        : base(ChangedInSpaceMessage)
    {
        UnpublishedEntry = unpublishedEntry;
        // Only this constructor sets the flag, so a true value always pairs with
        // ChangedInSpaceMessage.
        ChangedInSpace = true;
    }

    /// <summary>The entry was changed after it was unpublished, and the deletion stopped to keep that change. <see cref=
    /// "UnpublishedEntry"/> is the draft holding it, recoverable by the ordinary tools like any other unpublished entry.
    /// </summary>
    public static CmaEntryDeletePartialFailureException Changed(CmaEntry current) => new(current);

    /// <summary>
    /// Never null from the shown constructors' point of view: both take the entry as given and
    /// every caller gets a draft to inspect or recover.
    /// </summary>
    public CmaEntry UnpublishedEntry { get; }

    /// <summary>True when the stop was a change made while deletion was running, rather than a delete that kept failing.
    /// </summary>
    public bool ChangedInSpace { get; }
}

/// <summary>
/// CMA root restore passed the self-overwrite guard but an externally supplied mutation or vendor call failed before the
/// restored entry could be reported. Contentful's public contract does not make an in-place entry update transactional,
/// so a caller may need to inspect this entry before retrying the same idempotency key.
/// </summary>
public sealed class CmaRootRestoreIncompleteException : Exception
{
    /// <summary>
    /// Stage names where the restore stopped; lastAcknowledgedEntry may be null when no vendor
    /// write was acknowledged before the failure.
    /// </summary>
    public CmaRootRestoreIncompleteException(
        string stage,
        CmaEntry? lastAcknowledgedEntry,
        bool outcomeUnknown,
        Exception inner)
        : base("CMA root restoration is incomplete.", inner)
    {
        Stage = stage;
        LastAcknowledgedEntry = lastAcknowledgedEntry;
        // Distinguishes a request that may have landed from one known to have failed, which
        // decides whether a retry must first re-read the entry.
        OutcomeUnknown = outcomeUnknown;
    }

    public string Stage { get; }

    public CmaEntry? LastAcknowledgedEntry { get; }

    /// <summary>
    /// True when the vendor request may have been accepted without a response reaching this service. Callers that retry
    /// must first inspect the current entry, because a stale guard can then keep returning the already-written result.
    /// </summary>
    public bool OutcomeUnknown { get; }
}

/// <summary>The publication-shaping tail of a Contentful root restore once its drafts have been written: publish, or
/// lay a new draft over a published entry, then maybe archive.</summary>
/// <param name="Publish">True when what it was is or was published; archiving of a published entry must unpublish
/// first, so the flags compose rather than excluding one another.</param>
/// <param name="DraftAfterPublish">A draft layered on top of the published entry once it has published; ignored
/// unless <paramref name="Publish"/>.</param>
/// <param name="Archive">True when what was captured is archived - the rest resting in archive.</param>
public sealed record ContentfulRestoreFinish(
    bool Publish,
    System.Text.Json.Nodes.JsonObject? DraftAfterPublish = null,
    bool Archive = false);

/// <summary>
/// Root restore reached a terminal vendor state whose stage could not be proven safe to report. For example, Contentful
/// reports an entry as published/archived in the cached sys, but its publication status cannot currently be read; the
/// caller receives the last acknowledged entry rather than a fictitious restored result.
/// </summary>
public sealed class CmaRootRestoreFinishRefusedException : Exception
{
    public CmaRootRestoreFinishRefusedException(string stage, CmaEntry restoredEntry, Exception innerException)
        : base($"The restored entry was acknowledged, but its {stage} step was refused.", innerException)
    {
        Stage = stage;
        RestoredEntry = restoredEntry;
    }

    /// <summary>
    /// Names the terminal step that could not be reported, paired with the entry returned in place
    /// of a restored result.
    /// </summary>
    public string Stage { get; }

    /// <summary>
    /// The last acknowledged entry, not a claimed restored state.
    /// </summary>
    public CmaEntry RestoredEntry { get; }
}
