using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>The order of an item's revisions: by ordinal, then by id.</summary>
internal static class Revisions
{
    /// <summary>Orders revisions oldest first; null sorts before any revision.</summary>
    public static IComparer<RevisionIdentity> Order { get; } = Comparer<RevisionIdentity>.Create(Compare);

    /// <summary>The later of two revisions; either may be null, and a tie keeps the first.</summary>
    public static RevisionIdentity Latest(RevisionIdentity first, RevisionIdentity second)
        => Compare(second, first) > 0 ? second : first;

    private static int Compare(RevisionIdentity left, RevisionIdentity right)
    {
        if (ReferenceEquals(left, right)) return 0;
        if (left is null) return -1;
        if (right is null) return 1;
        var byOrdinal = left.Ordinal.CompareTo(right.Ordinal);
        return byOrdinal != 0 ? byOrdinal : string.CompareOrdinal(left.Id, right.Id);
    }
}
