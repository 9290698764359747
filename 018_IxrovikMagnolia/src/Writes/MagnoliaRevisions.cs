using System.Globalization;
using Ixrovik.Extensions.Changes;
using Ixrovik.Magnolia.Protocol;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// A Magnolia node's revisions as the change journal keeps them: a node is journalled under its
/// node token, and a revision is the node's write ordinal, as the change log's <c>ord</c> counts
/// it and as its item token carries it.
/// </summary>
internal static class MagnoliaRevisions
{
    /// <summary>The native id a node is journalled under: its node token.</summary>
    public static string NativeIdOf(NodeAddress node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return node.ToString();
    }

    /// <summary>The revision an item token fences, or null when there is no token.</summary>
    public static RevisionIdentity? Of(ItemToken? token) => token is null ? null : Of(token.Ordinal);

    /// <summary>
    /// The revision of write ordinal <paramref name="ordinal"/>, or null for an ordinal below one,
    /// which names no write.
    /// </summary>
    public static RevisionIdentity? Of(long ordinal) =>
        ordinal < 1 ? null : new RevisionIdentity(ordinal.ToString(CultureInfo.InvariantCulture), ordinal);
}
