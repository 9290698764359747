using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// What a mutation can report (primitives §2c).
///
/// A small, sealed contract with exactly the cases below is deliberate: the cases a
/// caller must handle are the type's, not a convention a future case could fall through.
/// </summary>
public abstract class MutationOutcome
{
    /// <summary>
    /// Private protected keeps the set of outcomes closed to the nested cases of this assembly.
    /// </summary>
    private protected MutationOutcome()
    {
    }

    /// <summary>The model changed; the receipt is confirmed.</summary>
    public sealed class Succeeded : MutationOutcome
    {
        public Succeeded(MutationReceipt receipt)
        {
            // Null is checked before IsConfirmed is read, so a null receipt reports
            // ArgumentNullException, not a null dereference.
            Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
            // An unconfirmed write is not reported as a success
            if (!receipt.IsConfirmed)
                throw new ArgumentException(
                    "A success carries a confirmed receipt; use Uncertain instead.", nameof(receipt));
        }

        public MutationReceipt Receipt { get; }
    }

    /// <summary>Nothing persisted, and the stated revision is unchanged. Safe to retry.</summary>
    public sealed class Rejected : MutationOutcome
    {
        public Rejected(RejectionKind kind, string message,
            IEnumerable<FieldRejection>? details = null)
        {
            if (!Enum.IsDefined(kind))
                throw new ArgumentOutOfRangeException(nameof(kind));
            Kind = kind;
            // The message is required because it is the headline a consumer shows.
            Message = ContentArguments.Required(message, nameof(message));
            // The details are copied so a later change to the caller's sequence cannot alter the
            // outcome; null means no details.
            var frozen = details is null ? [] : details.ToList();
            if (frozen.Any(detail => detail is null))
                throw new ArgumentException("A field rejection cannot be null.", nameof(details));
            Details = frozen.AsReadOnly();
        }

        /// <summary>Which gate refused: value pathways versus shape pathways.</summary>
        public RejectionKind Kind { get; }

        /// <summary>The headline a consumer shows.</summary>
        public string Message { get; }

        /// <summary>
        /// Per-field rejections. The field name is a stable consumer key; it is built
        /// from data Ixrovik computes. primitives §8f.
        /// </summary>
        public IReadOnlyList<FieldRejection> Details { get; }
    }

    /// <summary>The stated expectation is stale.</summary>
    public sealed class Conflict : MutationOutcome
    {
        /// <summary>
        /// <paramref name="currentRevision"/> is null when the ref no longer exists at
        /// all, which is the <see cref="ContentRevisionConflictKind.Missing"/> case.
        /// </summary>
        public Conflict(RevisionToken? currentRevision = null,
            ContentRevisionConflictKind kind = ContentRevisionConflictKind.Changed)
        {
            // No check ties the two together: a Missing conflict may still be built with a
            // revision, and a Changed one without.
            CurrentRevision = currentRevision;
            Kind = kind;
        }

        /// <summary>The revision a reload would see; null when what was expected is gone.</summary>
        public RevisionToken? CurrentRevision { get; }

        /// <summary>Changed underneath, or Missing outright.</summary>
        public ContentRevisionConflictKind Kind { get; }
    }

    /// <summary>
    /// Some steps persisted and some did not.
    ///
    /// <para><b>Never delivered as <see cref="Rejected"/>.</b> A machine caller given
    /// "Rejected" re-issues the whole call and DUPLICATES the created path.</para>
    /// </summary>
    public sealed class Partial : MutationOutcome
    {
        /// <summary>
        /// <paramref name="stoppedBy"/> is set when the later steps stopped BECAUSE
        /// something changed underneath.
        /// </summary>
        public Partial(IEnumerable<MutationStep>? completed,
            IEnumerable<MutationStep>? remaining, Conflict? stoppedBy = null)
        {
            // Frozen: a Partial names the steps that really persisted and the ones
            // that did not, and a caller acting on the split must not be able to edit it.
            Completed = Freeze(completed, nameof(completed));
            Remaining = Freeze(remaining, nameof(remaining));
            // With nothing persisted the caller would re-issue safely, which is Rejected or
            // Conflict, not Partial.
            if (Completed.Count == 0)  // else it is Rejected or Conflict
                throw new ArgumentException(
                    "A partial outcome persisted at least one step; otherwise it is Rejected or Conflict.",
                    nameof(completed));
            // With nothing left the write finished, which is Succeeded.
            if (Remaining.Count == 0)  // else it is Succeeded
                throw new ArgumentException(
                    "A partial outcome has at least one step left; otherwise it is Succeeded.",
                    nameof(remaining));
            StoppedBy = stoppedBy;
        }

        /// <summary>Steps that persisted.</summary>
        public IReadOnlyList<MutationStep> Completed { get; }

        /// <summary>Steps that did not persist, in the order given.</summary>
        public IReadOnlyList<MutationStep> Remaining { get; }

        /// <summary>
        /// Set when the later steps stopped BECAUSE something changed; null otherwise.
        /// </summary>
        public Conflict? StoppedBy { get; }

        private static IReadOnlyList<MutationStep> Freeze(
            IEnumerable<MutationStep>? steps, string argument)
        {
            // Unlike Rejected details, null is refused here: a Partial must state both sides of
            // the split.
            if (steps is null)
                throw new ArgumentNullException(argument);
            var frozen = steps.ToList();
            if (frozen.Any(step => step is null))
                throw new ArgumentException("A step cannot be null.", argument);
            return frozen.AsReadOnly();
        }
    }

    /// <summary>
    /// The wire timed out and the outcome is unknown.
    ///
    /// <para><b>Replay is NEVER automatic.</b> Use <see
    /// cref="IMutableContentStore.ProbeOutcomeAsync"/> with the carried probe.</para>
    /// </summary>
    public sealed class Uncertain : MutationOutcome
    {
        public Uncertain(MutationReceipt unconfirmedReceipt, MutationProbeHandle probe)
        {
            Receipt = unconfirmedReceipt ?? throw new ArgumentNullException(nameof(unconfirmedReceipt));
            Probe = probe ?? throw new ArgumentNullException(nameof(probe));
            // A confirmed receipt belongs in Succeeded; Uncertain exists only for a write whose
            // result is unknown.
            if (unconfirmedReceipt.IsConfirmed)
                throw new ArgumentException(
                    "An uncertain outcome carries an unconfirmed receipt.", nameof(unconfirmedReceipt));
            // No undo is claimed for a write not yet confirmed
            if (unconfirmedReceipt.Undo is UndoAvailability.Available)
                throw new ArgumentException(
                    "There is no undo until the write is confirmed.", nameof(unconfirmedReceipt));
        }

        /// <summary>What the write was believed to touch.</summary>
        public MutationReceipt Receipt { get; }

        /// <summary>
        /// The handle for
        /// <see cref="IMutableContentStore.ProbeOutcomeAsync"/>.
        /// </summary>
        public MutationProbeHandle Probe { get; }
    }

    /// <summary>
    /// Which gate refused.
    ///
    /// <para>A validation refusal and a shape refusal stay distinguishable, so a machine
    /// caller can tell "fix the value and try again" from the contract (primitives §8f).</para>
    /// </summary>
    public enum RejectionKind
    {
        /// <summary>The value pathways refused the content.</summary>
        Validation,

        /// <summary>The caller may not do this.</summary>
        Authorization,

        /// <summary>The named thing cannot take this kind of work at all.</summary>
        Applicability,

        /// <summary>The shape pathways refused it.</summary>
        Structural
    }
}

/// <summary>
/// One field's refusal inside a <see cref="MutationOutcome.Rejected"/>: WHAT was wrong,
/// and WHY. primitives §8f.
/// </summary>
public sealed class FieldRejection
{
    public FieldRejection(string field, string message)
    {
        Field = ContentArguments.Required(field, nameof(field));
        Message = ContentArguments.Required(message, nameof(message));
    }

    /// <summary>The stable field key.</summary>
    public string Field { get; }

    /// <summary>Why it was refused, in prose a person reads.</summary>
    public string Message { get; }
}

/// <summary>One move inside a <see cref="MutationOutcome.Partial"/> — done, or said no to.</summary>
public sealed class MutationStep
{
    /// <summary>
    /// <paramref name="receipt"/> names what a done step touched; it stays null for a
    /// step that said no.
    /// </summary>
    public MutationStep(string description, MutationReceipt? receipt = null)
    {
        Description = ContentArguments.Required(description, nameof(description));
        Receipt = receipt;
    }

    /// <summary>What the step attempted, in prose a person reads.</summary>
    public string Description { get; }

    /// <summary>Null for a step that persisted nothing.</summary>
    public MutationReceipt? Receipt { get; }
}

/// <summary>
/// Opaque handle for verifying an uncertain outcome.
/// </summary>
public sealed class MutationProbeHandle
{
    /// <summary>
    /// Private so every handle goes through From and is never blank.
    /// </summary>
    private MutationProbeHandle(string value) => Value = value;

    /// <summary>Wraps a store-issued, non-blank token.</summary>
    public static MutationProbeHandle From(string value) =>
        new(ContentArguments.Required(value, nameof(value)));

    public string Value { get; }

    public override string ToString() => Value;
}
