using Ixrovik.Extensions.Changes;

namespace Ixrovik.Contentful.Webhooks;

/// <summary>
/// The admin wire adapter for <see cref="RevisionIdentity"/>: Contentful wears a published entry's version as a monotone
/// integer, so its identity IS that integer and the chain between two versions is the ordinals strictly between them.
/// Every conversion round-trips-and-equals its input, so a value that did not come from Contentful - a guessed number, a
/// decimal string - converts to nothing rather than to a revision nothing can honour.
/// </summary>
internal static class ContentfulRevisions
{
    /// <summary>
    /// The longest chain worth enumerating. A hundred thousand fetches per changed item is not a chain but a forgotten
    /// database; past this, the honest answer is that one of the two revisions was never recorded.
    /// </summary>
    internal const int MaxChain = 100_000;

    /// <summary>A posted <c>sys.version</c>: Contentful names an entry's state by a monotone integer, so the wire carries
    /// the number itself rather than a transport string the core would have to guard on every boundary.</summary>
    public static RevisionIdentity Of(int version) => RevisionIdentity.Sequence(version);

    /// <summary>The revision a DELIVERY reports, for the fetches that affirm a single id's current version. Absent or
    /// non-positive is never a revision: Contentful versions from 1, so such a value converts to nothing.</summary>
    public static RevisionIdentity? OfDelivered(int? version) => version is >= 1 ? Of(version.Value) : null;

    /// <summary>The version a revision stands for, for the delivery requests that name one, or null when it is not one of
    /// this provider's. The identity a foreign wire minted answers nothing here, so its caller falls back to the current
    /// version rather than requesting a state nobody can name.</summary>
    public static int? VersionOf(RevisionIdentity? revision)
        => revision is not null && revision.Ordinal <= int.MaxValue && Of((int)revision.Ordinal).Equals(revision)
            ? (int)revision.Ordinal
            : null;

    /// <summary>The consecutive steps <paramref name="after"/> passes through to reach <paramref name="upTo"/>, or null
    /// when the chain cannot be named.</summary>
    public static IReadOnlyList<RevisionStep>? Chain(RevisionIdentity? after, RevisionIdentity upTo)
    {
        // A null or foreign revision yields null here, which makes the whole chain unnameable
        // rather than guessed.
        var from = VersionOf(after);
        var to = VersionOf(upTo);

        // A chain has to END somewhere an entry is actually said to be - that is what "from, through to (inclusive)" means.
        if (from is not { } start || to is not { } end || end <= start || end - start > MaxChain)
        {
            // Null covers an unknown end, a non-advancing pair (end at or before start) and a gap
            // over MaxChain; e.g. 3 to 3 or 5 to 2 give null.
            return null;
        }

        // Capacity is exact: from 3 to 7 the chain holds 4 steps, versions 4, 5, 6, 7.
        var steps = new List<RevisionStep>(end - start);

        // Starts after start because the chain excludes the revision already held and includes the
        // target.
        for (var ordinal = start + 1; ordinal <= end; ordinal++)
        {
            // Each intermediate step's kind is Unknown since only the version number, not what
            // changed, is known.
            steps.Add(new RevisionStep(Of(ordinal), RevisionStepKind.Unstated));
        }

        return steps;
    }
}
