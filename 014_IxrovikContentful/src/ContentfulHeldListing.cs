using Ixrovik.Content;
using Ixrovik.Extensions.Query;
using Ixrovik.Contentful.Contracts;

namespace Ixrovik.Contentful;

/// <summary>
/// Product-shaped listing of a held snapshot: the media root lists its files, the content root
/// (or no scope) its entries; any other scope lists nothing, as it offers no entry types.
/// </summary>
internal static class ContentfulHeldListing
{
    internal static ContentQueryResult Query(ContentfulSpaceSnapshot snapshot, ContentQueryRequest request)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(request);

        if (request.ScopeId == ContentfulIds.MediaRoot)
        {
            return ContentfulAssetListing.Query(snapshot, request);
        }

        // Paging is normalised first, so Skip and Take below are already checked values.
        ContentQueryRequest normalized = ContentQueryNormalization.NormalizeOffsetPaging(request);
        if (normalized.ScopeId is { } scope && scope != ContentfulIds.Root)
        {
            return ContentQueryPage.Empty();
        }

        // An entry whose content type the snapshot no longer declares is not listed: a row always
        // names its type.
        IEnumerable<(ContentfulSpaceSnapshot.EntryProjection Entry, Cda.CdaContentType Type)> candidates = snapshot.ProjectEntryNodes()
            .Select(entry => (entry, type: snapshot.GetContentTypeForTemplate(entry.TemplateId)))
            .Where(candidate => candidate.type is not null)
            .Select(candidate => (candidate.entry, candidate.type!));

        if (normalized.ContentTypeId is { } typeId)
        {
            candidates = candidates.Where(candidate => StringComparer.Ordinal.Equals(candidate.Type.Sys.Id, typeId));
        }

        if (normalized.Text is { } text)
        {
            candidates = candidates.Where(candidate => candidate.Entry.MatchesText(text));
        }

        // Undated entries always sort last in either direction, and the final ThenBy on Id keeps
        // order stable across pages when names or times tie.
        var ordered =
            (normalized.SortBy == "updated"
                ? (normalized.SortDescending
                    ? candidates.OrderBy(candidate => candidate.Entry.UpdatedUtc is null).ThenByDescending(candidate => candidate.Entry.UpdatedUtc)
                    : candidates.OrderBy(candidate => candidate.Entry.UpdatedUtc is null).ThenBy(candidate => candidate.Entry.UpdatedUtc))
                : (normalized.SortDescending
                    ? candidates.OrderByDescending(candidate => NameOf(candidate.Entry, candidate.Type), StringComparer.OrdinalIgnoreCase)
                    : candidates.OrderBy(candidate => NameOf(candidate.Entry, candidate.Type), StringComparer.OrdinalIgnoreCase)))
            .ThenBy(candidate => candidate.Entry.Id)
            .ToList();

        ContentQueryRow[] rows = ordered.Skip(normalized.Skip).Take(normalized.Take).Select(candidate => new ContentQueryRow(
            candidate.Entry.Id,
            NameOf(candidate.Entry, candidate.Type),
            string.IsNullOrWhiteSpace(candidate.Entry.Path) ? null : candidate.Entry.Path,
            candidate.Type.Sys.Id,
            candidate.Type.Name,
            candidate.Entry.UpdatedUtc,
            publication: ContentfulSnapshotPilotEntries.PublicationOf(snapshot.GetPublicationState(candidate.Entry.Id)))).ToArray();

        // The total is the count after filtering and before paging, so callers can page through
        // the filtered set.
        return ContentQueryPage.Offset(ordered.Count, rows, normalized.Skip);
    }

    // An unnamed entry is listed under its content type's name.
    private static string NameOf(ContentfulSpaceSnapshot.EntryProjection entry, Cda.CdaContentType type) =>
        string.IsNullOrWhiteSpace(entry.Name) ? type.Name : entry.Name;
}
