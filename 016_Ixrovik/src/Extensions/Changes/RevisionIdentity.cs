using System;
using System.Globalization;

namespace Ixrovik.Extensions.Changes;

/// <summary>
/// One point in an item's change history, as its store orders it. <see cref="Ordinal"/> is that order: a later
/// observation carries a strictly greater ordinal. <see cref="Id"/> is the proof the store can compare for equality.
/// <see cref="PredecessorId"/> is the earliest revision the step rests on when the step spans revisions, else null.
/// </summary>
public sealed class RevisionIdentity : IEquatable<RevisionIdentity>
{
    /// <summary>The longest revision id the observation leaf carries.</summary>
    public const int MaxIdLength = 128;

    /// <param name="id">The store's opaque revision id, in <see cref="MaxIdLength"/> characters or fewer.</param>
    public RevisionIdentity(string id, long ordinal, string predecessorId = null, bool gap = false)
    {
        // Checked returns null only for a null id, so the throw here turns a missing id into the
        // same ArgumentException as a malformed one.
        Id = Checked(id, nameof(id)) ?? throw new ArgumentException("A revision has an id.", nameof(id));
        // Ordinals start at 1, so Sequence(1) is valid and 0 or a negative number is rejected.
        if (ordinal < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(ordinal), "A revision's ordinal is at least 1.");
        }

        Ordinal = ordinal;
        // A null predecessor is allowed and means the store named none. A present one must pass
        // the same rules as the id.
        PredecessorId = Checked(predecessorId, nameof(predecessorId));
        Gap = gap;
    }

    public string Id { get; }

    public long Ordinal { get; }

    public string PredecessorId { get; }

    /// <summary>
    /// The step from <see cref="PredecessorId"/> to here passed through revisions the store could not retrieve.
    /// </summary>
    public bool Gap { get; }

    /// <summary>A sequence-counter store's revision: the number is the id, the previous number the predecessor, and the first has none.</summary>
    public static RevisionIdentity Sequence(long number) => new(
        number.ToString(CultureInfo.InvariantCulture),
        number,
        number > 1 ? (number - 1).ToString(CultureInfo.InvariantCulture) : null);

    /// <summary>
    /// Whether this observation is later than <paramref name="previous"/>, confirmed against the predecessor where
    /// this one names it.
    /// </summary>
    public bool Follows(RevisionIdentity previous)
    {
        ArgumentNullException.ThrowIfNull(previous);
        // An equal ordinal is not later, so re-observing the same revision returns false.
        if (Ordinal <= previous.Ordinal)
        {
            return false;
        }

        // With no predecessor, a greater ordinal is enough. With one, it must match previous.Id
        // exactly, so a skipped intermediate revision returns false.
        return PredecessorId == null || string.Equals(PredecessorId, previous.Id, StringComparison.Ordinal);
    }

    /// <summary>
    /// Equality uses the id and ordinal only; predecessor and Gap are ignored. GetHashCode matches
    /// this.
    /// </summary>
    public bool Equals(RevisionIdentity other) => other != null
        && Ordinal == other.Ordinal
        && string.Equals(Id, other.Id, StringComparison.Ordinal);

    public override bool Equals(object obj) => Equals(obj as RevisionIdentity);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id) * 397 ^ Ordinal.GetHashCode();

    public override string ToString() => Id;

    /// <summary>
    /// The id contract the observation leaf enforces: non-empty, at most <c>MaxIdLength</c> characters, and free of
    /// leading or trailing white space, never silently normalised.
    /// </summary>
    static string Checked(string value, string name)
    {
        if (value == null)
        {
            return null;
        }

        // Surrounding white space is rejected rather than trimmed, so " 7" and "7" never compare
        // equal by accident.
        if (value.Length == 0 || value.Length > MaxIdLength || value.Trim().Length != value.Length)
        {
            throw new ArgumentException($"A revision id is 1 to {MaxIdLength} characters without leading or trailing white space.", name);
        }

        return value;
    }
}

/// <param name="revision">The store's own answer for having reached it.</param>
/// <param name="kind">How the values the step's sides observe connect.</param>
public sealed class RevisionStep(RevisionIdentity revision, RevisionStepKind kind = RevisionStepKind.Unstated)
{
    public RevisionIdentity Revision { get; } = revision ?? throw new ArgumentNullException(nameof(revision));

    public RevisionStepKind Kind { get; } = kind;
}
