/*
 * Lists a snapshot's assets as query rows. Each asset is paired with its deciding mime type and
 * the kind derived from it, optionally filtered by kind and by text, sorted, and cut to one offset
 * page. Kinds offers the full category list as an untruncated result.
 */
using Ixrovik.Content;
using Ixrovik.Extensions.Query;
using Ixrovik.Contentful.Contracts;

namespace Ixrovik.Contentful;

/// <summary>
/// Product-shaped file listing of the content space. Category ids are lowercase;
/// classification is from the deciding mime type.
/// </summary>
internal static class ContentfulAssetListing
{
    internal static ContentQueryTypesResult Kinds() => new(ContentfulAssetKinds.All, truncated: false);

    internal static ContentQueryResult Query(ContentfulSpaceSnapshot snapshot, ContentQueryRequest request)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(request);

        // Every later step reads skip, take, sort and filters from the normalized request, not the
        // raw one.
        ContentQueryRequest normalized = ContentQueryNormalization.NormalizeOffsetPaging(request);

        IEnumerable<(AssetListingProjection Asset, string Decisive, string Kind)> candidates = snapshot.ProjectAssetNodes()
            .Select(asset =>
            {
                string decisive = ContentfulMediaRoles.DecidingMimeType(asset.MimeType, asset.Extension);
                // A blank deciding MIME type is listed as octet-stream, as a listed file always names one.
                if (string.IsNullOrWhiteSpace(decisive)) decisive = "application/octet-stream";
                // Example: "Text/CSV; charset=utf-8" reduces to the essence "text/csv" and is
                // classed as spreadsheet, while the octet-stream fallback matches no rule and
                // becomes attachment.
                return (asset, decisive, kind: ContentfulAssetKinds.KindOf(decisive));
            });

        if (normalized.ContentTypeId is { } kind)
        {
            // This match ignores case, unlike IsKind, so a requested "Image" still matches the
            // lowercase id "image".
            candidates = candidates.Where(candidate => StringComparer.OrdinalIgnoreCase.Equals(candidate.Kind, kind));
        }

        if (normalized.Text is { } text)
        {
            // An asset without a file name can match only on its name.
            candidates = candidates.Where(candidate =>
                candidate.Asset.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || (candidate.Asset.FileName?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // When sorting by "updated", assets with no update time come last in either direction,
        // because false orders before true; any other sort value orders by name. Ties end in id
        // order, so equal keys still get a fixed order.
        List<(AssetListingProjection Asset, string Decisive, string Kind)> ordered =
            (normalized.SortBy == "updated"
                ? (normalized.SortDescending
                    ? candidates.OrderBy(candidate => candidate.Asset.UpdatedUtc is null).ThenByDescending(candidate => candidate.Asset.UpdatedUtc)
                    : candidates.OrderBy(candidate => candidate.Asset.UpdatedUtc is null).ThenBy(candidate => candidate.Asset.UpdatedUtc))
                : (normalized.SortDescending
                    ? candidates.OrderByDescending(candidate => candidate.Asset.Name, StringComparer.OrdinalIgnoreCase)
                    : candidates.OrderBy(candidate => candidate.Asset.Name, StringComparer.OrdinalIgnoreCase)))
            .ThenBy(candidate => candidate.Asset.Id)
            .ToList();

        // A negative size, width or height is reported as null.
        ContentQueryRow[] rows = ordered.Skip(normalized.Skip).Take(normalized.Take).Select(candidate => new ContentQueryRow(
            candidate.Asset.Id,
            candidate.Asset.Name,
            candidate.Asset.Path,
            candidate.Kind,
            ContentfulAssetKinds.NameOf(candidate.Kind),
            candidate.Asset.UpdatedUtc,
            new ContentQueryFile(
                candidate.Decisive,
                candidate.Asset.FileName,
                size: candidate.Asset.Size is >= 0 ? candidate.Asset.Size : null,
                width: candidate.Asset.Width is >= 0 ? candidate.Asset.Width : null,
                height: candidate.Asset.Height is >= 0 ? candidate.Asset.Height : null),
            publication: ContentfulSnapshotPilotEntries.PublicationOf(candidate.Asset.Publication))).ToArray();

        // The total is counted before skipping, so it covers every filtered match rather than just
        // this page.
        return ContentQueryPage.Offset(ordered.Count, rows, normalized.Skip);
    }
}
