using Ixrovik.Extensions.Changes;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Changes;

/// <summary>
/// The Umbraco package's journal revisions in the change-detail vocabulary: a revision's
/// identity from its number and content hash, offered with the revision before it.
/// </summary>
internal static class UmbracoRevisions
{
    /// <summary>One journal row, said of exactly, offered with the one row before it.</summary>
    public static RevisionIdentity Of(long revision, string contentHash, string? previousContentHash = null, bool gap = false)
        => new(
            IxrovikRevisionIds.Of(revision, contentHash),
            revision,
            revision > 1 && !string.IsNullOrEmpty(previousContentHash)
                ? IxrovikRevisionIds.Of(revision - 1, previousContentHash)
                : null,
            gap);

    /// <summary>
    /// A revision of the mounted item as stated, or none when its number or content hash is
    /// not set.
    /// </summary>
    public static RevisionIdentity? OfStated(long revision, string? contentHash)
        => revision < 1 || string.IsNullOrEmpty(contentHash) ? null : Of(revision, contentHash);

    /// <summary>A chain's revision, from the package's own identity string.</summary>
    public static RevisionIdentity? OfId(string? revisionId, string? previousId = null, bool gap = false)
    {
        if (!IxrovikRevisionIds.TryRead(revisionId, out long revision, out string contentHash))
        {
            return null;
        }

        // A previous id is kept only when it reads as exactly one revision earlier; for revision
        // 7, an id of revision 6 is kept, one of revision 5 is dropped.
        bool havePrevious = IxrovikRevisionIds.TryRead(previousId, out long previousRevision, out _)
            && previousRevision == revision - 1;

        // The identity keeps the caller's own string rather than rebuilding it, so it compares
        // equal to the id the chain was read with.
        return new RevisionIdentity(revisionId!, revision, havePrevious ? previousId : null, gap);
    }

    /// <summary>The locally recorded history's row, with the row before it; an unset parent is not one.</summary>
    public static RevisionIdentity Of(IxrovikRevisionRow row, IxrovikRevisionRow? previous)
    {
        ArgumentNullException.ThrowIfNull(row);

        // The previous row's hash is used only when it is the immediate predecessor, so a skipped
        // revision never claims a wrong parent.
        return Of(
            row.Revision,
            row.ContentHash,
            previous?.Revision == row.Revision - 1 ? previous.ContentHash : null,
            string.Equals(row.Source, "reconciled", StringComparison.Ordinal));
    }
}
