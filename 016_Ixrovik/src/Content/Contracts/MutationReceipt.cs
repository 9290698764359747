using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// What a successful write reports, which is what keeps batches coherent (primitives
/// §2c, lessons §3d).
///
/// A batch's later steps address what its earlier steps CREATED: fill references a page
/// the first step just made, whose path is not knowable before the call. With
/// coordinates carrying this receipt, the runner never re-resolves anything.
/// </summary>
public sealed class MutationReceipt
{
    /// <param name="undo">
    /// Required, never defaulted: every caller must say whether it carries a token, so
    /// undo cannot be silently omitted.
    /// </param>
    public MutationReceipt(ContentOperation operation, ContentRef touched,
        UndoAvailability undo, RevisionToken? newRevision = null,
        string? replayPayload = null, bool isConfirmed = true,
        IEnumerable<string>? warnings = null, PlacedComponent? placement = null,
        ContentMediaFacts? media = null, OwnerRevisionMove? ownerMove = null,
        IEnumerable<MadeItemRevision>? made = null, IEnumerable<PlacedComponent>? placements = null,
        IEnumerable<PublicationRevisionMove>? publicationMoves = null)
        : this(operation, new[] { touched ?? throw new ArgumentNullException(nameof(touched)) },
            undo, newRevision, replayPayload, isConfirmed, warnings, placement, media, ownerMove, made,
            placements, publicationMoves)
    {
    }

    /// <param name="touched">
    /// Every coordinate the write touched, primary first. A single-coordinate
    /// write names exactly one.
    /// </param>
    public MutationReceipt(ContentOperation operation, IEnumerable<ContentRef> touched,
        UndoAvailability undo, RevisionToken? newRevision = null,
        string? replayPayload = null, bool isConfirmed = true,
        IEnumerable<string>? warnings = null, PlacedComponent? placement = null,
        ContentMediaFacts? media = null, OwnerRevisionMove? ownerMove = null,
        IEnumerable<MadeItemRevision>? made = null, IEnumerable<PlacedComponent>? placements = null,
        IEnumerable<PublicationRevisionMove>? publicationMoves = null)
    {
        // Checked first so an undeclared operation fails before any coordinate or composition rule
        // is applied.
        if (!Enum.IsDefined(operation))
            throw new ArgumentOutOfRangeException(nameof(operation));

        if (touched is null)
            throw new ArgumentNullException(nameof(touched));
        // Touched is copied once, so the later checks and the stored list see the same snapshot.
        var refs = touched.ToList();
        if (refs.Count == 0)
            throw new ArgumentException("A receipt names at least one coordinate it touched.", nameof(touched));
        if (refs.Any(reference => reference is null))
            throw new ArgumentException("A touched coordinate cannot be null.", nameof(touched));
        // Coordinates THE WRITE touched. A moving selector names no coordinate the
        // write addressed — it is a read-side lookup request — so a receipt that
        // reported one would hand a caller a result that points at nothing: a later
        // step fed the reported path would re-select the version that just moved.
        // No valid consumer exists for a moving receipt, so the impossible state is
        // unconstructible.
        if (refs.Any(reference => reference.IsMoving))
            throw new ArgumentException(
                "A receipt records exact coordinates; a moving selector is a lookup request, not a result.",
                nameof(touched));

        Operation = operation;
        Touched = refs.AsReadOnly();
        Undo = undo ?? throw new ArgumentNullException(nameof(undo));
        NewRevision = newRevision;
        ReplayPayload = replayPayload;
        IsConfirmed = isConfirmed;
        var announced = warnings is null ? [] : warnings.ToList();
        if (announced.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("A warning says something; drop it instead.", nameof(warnings));
        Warnings = announced.AsReadOnly();
        // The single placement and the placements list both obey the composition rule, checked
        // separately.
        if (placement is not null && !CompositionOperations.Contains(operation))
            throw new ArgumentException(
                "Only a composition mutation names a placement.", nameof(placement));
        var placed = placements is null ? [] : placements.ToList();
        if (placed.Any(p => p is null))
            throw new ArgumentException("A placement cannot be null.", nameof(placements));
        if (placed.Count > 0 && !CompositionOperations.Contains(operation))
            throw new ArgumentException(
                "Only a composition mutation names a placement.", nameof(placements));
        // When both are given, placement must be the first of placements, matched by reference or
        // by ordinal InstanceKey.
        if (placed.Count > 0 && placement is not null
            && !ReferenceEquals(placed[0], placement)
            && !string.Equals(placed[0].InstanceKey, placement.InstanceKey, StringComparison.Ordinal))
            throw new ArgumentException(
                "The placement is the first of the placements a write names.", nameof(placement));
        // A lone placement becomes the list, so Placements is never empty while Placement is set.
        if (placed.Count == 0 && placement is not null)
            placed.Add(placement);
        // When only the list is given, Placement falls back to its first entry.
        Placement = placement ?? placed.FirstOrDefault();
        Placements = placed.AsReadOnly();

        // Media facts name a coordinate the receipt touched; a caller verifies a
        // replace against some other medium otherwise (primitives 3.4).
        var producesMedia = operation == ContentOperation.MediaUpload
            || operation == ContentOperation.MediaReplace;
        if (media is not null)
        {
            if (!producesMedia)
                throw new ArgumentException(
                    "Only a media upload or replace names media facts.", nameof(media));
            // Media facts must name refs[0], the primary coordinate, compared by ContentRef
            // equality.
            if (!refs[0].Equals(media.Reference))
                throw new ArgumentException(
                    "The media facts name the written medium, which is the first coordinate the receipt touched.",
                    nameof(media));
        }
        // A confirmed upload or replace WITHOUT facts is a broken contract: the store
        // is required to propagate the stream facts it just read, so a consumer never
        // has to read the item back for them. Unconfirmed is the carve-out: when
        // nothing is known there is nothing to carry.
        else if (producesMedia && isConfirmed)
            throw new ArgumentException(
                "A confirmed media upload or replace carries its media facts; the consumers must not read the item back for them.",
                nameof(media));
        Media = media;

        // An owner move records a revision outside the write's target, so naming a touched
        // coordinate would double-report it.
        if (ownerMove is not null && refs.Any(reference => reference.Equals(ownerMove.Owner)))
            throw new ArgumentException(
                "An owner move names storage outside the coordinates the receipt touched.", nameof(ownerMove));
        OwnerMove = ownerMove;
        var frozenMade = made is null ? [] : made.ToList();
        if (frozenMade.Any(item => item is null))
            throw new ArgumentException("A made item cannot be null.", nameof(made));
        // Each made item must be a touched coordinate, so Made is a subset of Touched.
        if (frozenMade.Any(item => !refs.Contains(item.Item)))
            throw new ArgumentException("A made item is a coordinate the receipt touched.", nameof(made));
        // Duplicates are found by ContentRef equality, so two entries for one coordinate are
        // refused even with different revisions.
        if (frozenMade.Select(item => item.Item).Distinct().Count() != frozenMade.Count)
            throw new ArgumentException("A made item is named once.", nameof(made));
        Made = frozenMade.AsReadOnly();
        var frozenPublications = publicationMoves is null ? [] : publicationMoves.ToList();
        if (frozenPublications.Any(move => move is null))
            throw new ArgumentException("A publication move cannot be null.", nameof(publicationMoves));
        // Publication moves are refused on every other operation, though an empty list is allowed
        // on publish too.
        if (frozenPublications.Count > 0
            && operation != ContentOperation.Publish && operation != ContentOperation.Unpublish)
            throw new ArgumentException(
                "Only a publish or an unpublish states publication moves.", nameof(publicationMoves));
        // Each coordinate moves once per receipt; a second move for it would leave the
        // before/after chain ambiguous.
        if (frozenPublications.Select(move => move.Item).Distinct().Count() != frozenPublications.Count)
            throw new ArgumentException("A publication move names its coordinate once.", nameof(publicationMoves));
        PublicationMoves = frozenPublications.AsReadOnly();
    }

    /// <summary>
    /// The operation that produced this receipt.
    /// </summary>
    public ContentOperation Operation { get; }

    /// <summary>
    /// The first placement the write names, carried rather than re-read (primitives
    /// §3d). Set only for a composition operation.
    /// </summary>
    public PlacedComponent? Placement { get; }

    public IReadOnlyList<PlacedComponent> Placements { get; }

    /// <summary>The media facts an upload or replace carried; null for any other write.</summary>
    public ContentMediaFacts? Media { get; }

    /// <summary>
    /// What the write touched, primary first. Later steps address the FIRST — the
    /// coordinate the write was addressed to.
    /// </summary>
    public IReadOnlyList<ContentRef> Touched { get; }
    public RevisionToken? NewRevision { get; }
    public UndoAvailability Undo { get; }

    /// <summary>
    /// The writer's uninterpreted payload, carried so a caller can re-issue a single
    /// call verbatim when it must.
    /// </summary>
    public string? ReplayPayload { get; }
    public bool IsConfirmed { get; }
    public IReadOnlyList<string> Warnings { get; }
    public OwnerRevisionMove? OwnerMove { get; }
    public IReadOnlyList<MadeItemRevision> Made { get; }
    public IReadOnlyList<PublicationRevisionMove> PublicationMoves { get; }
}

/// <summary>
/// One publication move inside a <see cref="MutationReceipt"/>: a publish moved the
/// coordinate's own revision.
/// </summary>
public sealed class PublicationRevisionMove
{
    public PublicationRevisionMove(ContentRef item, RevisionToken before, RevisionToken after)
    {
        Item = item ?? throw new ArgumentNullException(nameof(item));
        if (item.IsMoving)
            throw new ArgumentException(
                "A publication move names an exact coordinate, not a lookup request.", nameof(item));
        Before = before ?? throw new ArgumentNullException(nameof(before));
        After = after ?? throw new ArgumentNullException(nameof(after));
        // Compared by ordinal token value: "r5" and "R5" count as different revisions and would
        // pass.
        if (string.Equals(before.Value, after.Value, StringComparison.Ordinal))
            throw new ArgumentException(
                "A publication move moves the revision; a publish that left it states none.", nameof(after));
    }

    public ContentRef Item { get; }

    /// <summary>The coordinate's revision before the publish.</summary>
    public RevisionToken Before { get; }

    /// <summary>The coordinate's revision after the publish.</summary>
    public RevisionToken After { get; }
}

/// <summary>
/// One revision a write moved outside the target it addressed (ADR-0021) — an owner,
/// a referrer, any other stored item.
/// </summary>
public sealed class OwnerRevisionMove
{
    public OwnerRevisionMove(ContentRef owner, RevisionToken before, RevisionToken after)
    {
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        if (owner.IsMoving)
            throw new ArgumentException(
                "An owner move names an exact coordinate, not a lookup request.", nameof(owner));
        Before = before ?? throw new ArgumentNullException(nameof(before));
        // Unlike a publication move, before and after may be equal here; no change of revision is
        // enforced.
        After = after ?? throw new ArgumentNullException(nameof(after));
    }

    public ContentRef Owner { get; }
    public RevisionToken Before { get; }
    public RevisionToken After { get; }
}

/// <summary>
/// Opaque revision token issued by a store.
/// </summary>
public sealed class RevisionToken : IEquatable<RevisionToken>
{
    /// <summary>
    /// Private so every token passes ContentArguments.Required via From.
    /// </summary>
    private RevisionToken(string value) => Value = value;

    /// <summary>Wraps an opaque token issued by a store.</summary>
    public static RevisionToken From(string value) =>
        new(ContentArguments.Required(value, nameof(value)));

    /// <summary>The token exactly as the store issued it; opaque to every caller.</summary>
    public string Value { get; }

    public bool Equals(RevisionToken? other) =>
        other is not null && string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is RevisionToken t && Equals(t);

    /// <summary>
    /// Ordinal hashing matches ordinal Equals, so equal tokens hash alike in sets and dictionaries.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;
}

/// <summary>
/// Whether a mutation can be undone (primitives §2c).
/// </summary>
public abstract class UndoAvailability
{
    private protected UndoAvailability()
    {
    }

    /// <summary>
    /// Undo is available through the carried token.
    /// </summary>
    public sealed class Available : UndoAvailability
    {
        /// <summary>
        /// A blank undo token is refused, so Available always has something to hand to UndoAsync.
        /// </summary>
        public Available(string token) => Token = ContentArguments.Required(token, nameof(token));

        /// <summary>The token <see cref="IMutableContentStore.UndoAsync"/> takes back.</summary>
        public string Token { get; }
    }

    /// <summary>Undo existed but the retention window closed; distinct from <see cref="Unavailable"/>.</summary>
    public sealed class Expired : UndoAvailability
    {
        private Expired()
        {
        }

        /// <summary>
        /// Expired has no data, so one shared instance serves every receipt.
        /// </summary>
        public static Expired Instance { get; } = new();
    }

    /// <summary>No undo exists for this mutation at all.</summary>
    public sealed class Unavailable : UndoAvailability
    {
        public Unavailable(string reason) => Reason = ContentArguments.Required(reason, nameof(reason));

        /// <summary>Why there is no undo, e.g. "no base item to delete".</summary>
        public string Reason { get; }
    }
}
