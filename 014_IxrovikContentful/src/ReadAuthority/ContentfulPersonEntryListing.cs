using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Extensions.Query;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The person-projection file source: `list` over the person store. The media root serves the
/// person's own assets; the root and structural folders (content-type folders and entry
/// folders) serve entries. Selection is `sort` (`updated` or name), `order`, content type and
/// `q`. At the root, an exact id of a listed entry given as `q` on the first page answers with
/// that one row.
/// </summary>
internal static partial class ContentfulPersonEntryListing
{
    /// <summary>The pinned leaf — queries under the projection's own read lease.</summary>
    internal static Task<ContentQueryResult> QueryAsync(
        ContentfulAuthorizedProjection projection,
        ContentfulScopedPersonReads reads,
        ContentQueryRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(projection);
        // The projection's store id and read entry become the lease, so this overload shares every
        // rule of the lease-based one.
        return QueryAsync(
            new Lease(projection.Provenance.Mount.StoreId, projection.EnterRead),
            reads,
            request,
            cancellationToken);
    }

    /// <summary>The leaf under an explicit lease. No scope is an empty page; the media root lists
    /// assets; the root first tries the id rung (first page only) and otherwise lists entries,
    /// narrowed to a content type or a parent entry by a structural folder. A continuation the
    /// store rejects is reported as a continuation failure.</summary>
    internal static async Task<ContentQueryResult> QueryAsync(
        Lease lease,
        ContentfulScopedPersonReads reads,
        ContentQueryRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(request);
        var normalized = ContentQueryNormalization.Normalize(request);
        if (normalized.ScopeId is not {} scope)
        {
            return ContentQueryPage.Empty();
        }

        // Any sort other than "updated", including none, sorts by name.
        var byName = normalized.SortBy != "updated";
        var typeFilter = normalized.ContentTypeId;
        try
        {
            if (scope == ContentfulIds.MediaRoot)
            {
                var spec = new ContentfulAssetListingSpec(
                    typeFilter,
                    normalized.Text,
                    byName,
                    normalized.SortDescending);
                var answer = await reads.ListAssetsAsync(
                    spec,
                    ContentfulListingPaging.Offset,
                    normalized.Take,
                    normalized.Continuation,
                    normalized.Skip,
                    cancellationToken).ConfigureAwait(false);
                return Page(answer, AssetRows(lease, reads, answer));
            }

            // The id rung runs only at the root and only on the first page; a request carrying a
            // continuation always falls through to the ordinary listing, so paging never mixes the
            // single-row answer with listed rows.
            if (scope == ContentfulIds.Root && normalized.Text is { } name
                && normalized.Continuation is null
                && await EntryByIdAsync(lease, reads, name, typeFilter, cancellationToken)
                    .ConfigureAwait(false)
                    is { } single)
            {
                // The id match is one row in total, so a skip past it still reports the total of 1
                // but yields no rows; a skip of 0 shows the row.
                return ContentQueryPage.Offset(
                    total: 1,
                    normalized.Skip == 0 ? [single] : [],
                    normalized.Skip);
            }

            IReadOnlyList<string>? types = typeFilter is null ? null : [typeFilter];
            string? parent = null;
            if (scope != ContentfulIds.Root)
            {
                var type = (await reads.ModelAsync(cancellationToken).ConfigureAwait(false))
                    .Types
                    .FirstOrDefault(type =>
                        ContentfulIds.BlocksFolder(type.Id) == scope);
                if (type is not null)
                {
                    // A structural content-type folder pins the type; a type filter naming a
                    // different type narrows to an empty type list rather than widening to both.
                    types = typeFilter is null
                        || StringComparer.Ordinal.Equals(typeFilter, type.Id)
                            ? [type.Id]
                            : [];
                }
                else if (await reads.EntrySysIdAsync(scope, cancellationToken).ConfigureAwait(false)
                    is not { } folder)
                {
                    return ContentQueryPage.Empty();
                }
                else
                {
                    parent = folder;
                }
            }

            var spec2 = new ContentfulEntryListing(
                types,
                parent,
                normalized.Text,
                byName,
                normalized.SortDescending);
            var quick = await reads.ListEntriesAsync(
                spec2,
                ContentfulListingPaging.Offset,
                normalized.Take,
                normalized.Continuation,
                normalized.Skip,
                cancellationToken).ConfigureAwait(false);
            return Page(quick, EntryRows(lease, reads, quick));
        }
        catch (ArgumentException)
            when (normalized.Continuation is { } bad)
        {
            throw new ContentQueryContinuationException(bad);
        }
    }

    /// <summary>The id rung: an exact id token (a GUID or a sys id) of a LISTED entry is one row.
    /// First page only (the caller owns that); spends no model, opens no content type, yields a
    /// row or absence.</summary>
    private static async Task<ContentQueryRow?> EntryByIdAsync(
        Lease lease,
        ContentfulScopedPersonReads reads,
        string text,
        string? typeFilter,
        CancellationToken cancellationToken)
    {
        var token = text.Trim();
        // A GUID is taken as the item id itself; anything else must pass the sys id shape check
        // and is mapped to an item id, keeping the raw token as its sys id.
        var target = Guid.TryParse(token, out var identity)
            ? new ContentfulPrefetchTarget(identity, null)
            : LooksLikeSysId(token)
                ? new ContentfulPrefetchTarget(ContentfulIds.Entry(token), token)
                : null;
        if (target is null)
        {
            return null;
        }

        // The target is prefetched before the sys id lookup so the check below sees the entry if
        // the store holds it.
        await reads.EnsureAsync([target], cancellationToken).ConfigureAwait(false);
        // An id the store does not resolve to an entry yields no row, letting the text fall back
        // to an ordinary name search.
        if (await reads.EntrySysIdAsync(target.ItemId, cancellationToken).ConfigureAwait(false)
            is not string)
        {
            return null;
        }

        // The row must also appear in the listed snapshot; an entry known to the store but not
        // listed never answers the id rung.
        var row = Listed(lease, reads).Find(target.ItemId);
        if (row is null)
        {
            return null;
        }
        // The type filter still applies to an id match, so a matching id of another content type
        // is absent rather than shown.
        if (typeFilter is not null
            && !StringComparer.Ordinal.Equals(typeFilter, row.ContentType.Sys.Id))
        {
            return null;
        }

        var record = string.IsNullOrWhiteSpace(row.Name) ? row.ContentType.Name : row.Name;
        return new ContentQueryRow(
            row.ItemId,
            record,
            path: null,
            contentTypeId: row.ContentType.Sys.Id,
            contentTypeName: row.ContentType.Name,
            updatedUtc: row.UpdatedUtc);
    }

    /// <summary>A sys id: at most 64 characters of ASCII letters, digits, '-', '.' or '_',
    /// containing at least one digit, so a plain word never takes the id rung.</summary>
    private static bool LooksLikeSysId(string token) =>
        token.Length <= 64 && token.Any(char.IsAsciiDigit) &&
        token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>The shared page cut: the rows, the answer's continuation, its total (clamped to
    /// the int range) and its truncation flag.</summary>
    private static ContentQueryResult Page(
        ContentfulListingAnswer answer,
        IReadOnlyList<ContentQueryRow> rows) => ContentQueryPage.Cursor(
            rows,
            answer.Continuation,
            answer.Total is { } total ? (int)Math.Min(total, int.MaxValue) : null,
            answer.Truncated);

    /// <summary>Entry rows: NAME = the entry's own name (content-type name fallback for an
    /// unnamed entry), TYPE = its content type's id and name, DATE = the entry's update stamp.
    /// Listed ids the snapshot does not hold are skipped.</summary>
    private static List<ContentQueryRow> EntryRows(
        Lease lease,
        ContentfulScopedPersonReads reads,
        ContentfulListingAnswer answer)
    {
        var entries = Listed(lease, reads);
        var rows = new List<ContentQueryRow>(answer.Rows.Count);
        foreach (var listed in answer.Rows)
        {
            if (entries.Find(listed.ItemId) is not { } entry)
            {
                continue; // Defensive: the projection folds exactly its recorded ids.
            }

            var name = string.IsNullOrWhiteSpace(entry.Name)
                ? entry.ContentType.Name
                : entry.Name;
            rows.Add(new ContentQueryRow(
                entry.ItemId,
                name,
                path: null,
                contentTypeId: entry.ContentType.Sys.Id,
                contentTypeName: entry.ContentType.Name,
                updatedUtc: entry.UpdatedUtc));
        }

        return rows;
    }

    /// <summary>Asset rows under media-kind labels: the deciding MIME type (octet-stream when
    /// none) names the KIND, which is the row's content type, with the kind's display name as
    /// the type name; the file carries that MIME type, the file name in the default locale
    /// (falling back to name plus extension) and the non-negative size, width and height; the
    /// status is the document's publication state, else the asset's own.</summary>
    private static List<ContentQueryRow> AssetRows(
        Lease lease,
        ContentfulScopedPersonReads reads,
        ContentfulListingAnswer answer)
    {
        var assets = Listed(lease, reads);
        var language = assets.DefaultLocale;
        var rows = new List<ContentQueryRow>(answer.Rows.Count);
        foreach (var listed in answer.Rows)
        {
            if (assets.FindAsset(listed.ItemId) is not { } asset)
            {
                continue;
            }

            var mime = ContentfulMediaRoles.DecidingMimeType(asset.MimeType, asset.Extension);
            // A blank deciding MIME type is replaced with octet-stream so every asset row still
            // gets a kind.
            if (string.IsNullOrWhiteSpace(mime))
            {
                mime = "application/octet-stream";
            }

            var kind = ContentfulAssetKinds.KindOf(mime);
            // The localized file name wins; otherwise name plus extension with any leading dots
            // stripped, e.g. "logo" and ".png" give "logo.png"; with no extension the file name
            // stays null.
            var fileName = FileNameOf(listed.Document, language)
                ?? (string.IsNullOrWhiteSpace(asset.Extension)
                    ? null
                    : $"{asset.Name}.{asset.Extension.TrimStart('.')}");
            rows.Add(new ContentQueryRow(
                asset.ItemId,
                asset.Name,
                path: null,
                contentTypeId: kind,
                contentTypeName: ContentfulAssetKinds.NameOf(kind),
                updatedUtc: asset.UpdatedUtc,
                file: new ContentQueryFile(
                    mimeType: mime,
                    fileName: fileName,
                    size: asset.Size is >= 0 ? asset.Size : null,
                    width: asset.Width is >= 0 ? asset.Width : null,
                    height: asset.Height is >= 0 ? asset.Height : null),
                publication: PublicationOf(listed.Document) ?? asset.Publication));
        }

        return rows;
    }

    // The person store's entries and assets, each snapshot read taken under the lease.
    private static ContentfulSnapshotPilotEntries Listed(
        Lease lease,
        ContentfulScopedPersonReads reads) => new(
        lease.StoreId,
        () =>
        {
            // Each snapshot read enters the lease and releases it as soon as the snapshot
            // reference is taken.
            using var _ = lease.Enter();
            return reads.View().Snapshot;
        });

    private static string? FileNameOf(JsonObject document, string locale) =>
        document["fields"]?["file"]?[locale]?["fileName"] is JsonValue { } value
        && value.TryGetValue<string>(out var name) && name.Trim().Length > 0
            ? name.Trim()
            : null;

    /// <summary>The publication a listed document's sys block states; null when it states no version.</summary>
    private static ContentPublishState? PublicationOf(JsonObject? document)
    {
        if (document?["sys"] is not JsonObject sys || Int(sys, "version") is not { } version)
            return null;
        var publishedAt = (sys["publishedAt"] as JsonValue)?.TryGetValue<string>(out var text) == true
            && DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed
                : (DateTimeOffset?)null;
        return ContentfulItemProvider.MapPublicationState(new ContentfulSpaceSnapshot.PublicationState(
            Int(sys, "publishedVersion"), publishedAt, version, Archived: Int(sys, "archivedVersion") is not null));

        static int? Int(JsonObject sys, string name)
            => (sys[name] as JsonValue)?.TryGetValue<int>(out var value) == true ? value : null;
    }

    internal sealed record Lease(string StoreId, Func<IDisposable> Enter);
}
