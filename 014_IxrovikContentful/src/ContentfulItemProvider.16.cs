/*
 * Keeps a picked image as the thumbnail of each content type, resolves those thumbnails to sized
 * image addresses, and decides whether a caller may read or write through a linked personal
 * account. A thumbnail write first compares the caller's expected revision with the stored one. It
 * then maps the picked item id to an asset sys id, tags that asset through the management gateway,
 * and writes the row. Address lookups register each thumbnail asset in `_namedSysIds` and admit it
 * synchronously before building addresses from `_snapshot`. The refusal checks return null to
 * allow a call, or a message to refuse it.
 */
using System.Collections.Concurrent;
using Ixrovik.Content;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.Reader;
using Ixrovik.Content.Contracts;
using Ixrovik.Thumbnails;
using Ixrovik.Users;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulPublishingStatement, IDisposable, IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulLocalesStatement, IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, IContentfulCurrentEntries
{
    /// <summary>
    /// Yields Stale on a revision mismatch, and MediumNotHeld when the picked item maps to no asset
    /// sys id or the gateway answers 404. Otherwise it yields Written or Stale, whichever the row
    /// store reports. A null `mediumItemId` clears the thumbnail: no gateway call is made and the
    /// row is written with no asset.
    /// </summary>
    internal async Task<ContentfulTypeThumbnailWrite> SetTypeThumbnailAsync(ActingSubject actor, string contentTypeId, long expectedRevision, Guid? mediumItemId, string? mediumNativeId, string? alternateText, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contentTypeId);
        var thumbnails = TypeThumbnails ?? throw new InvalidOperationException(
            "This mount keeps no type thumbnails.");

        // Read-then-write: a conflict is refused and reported, never last-write-wins.
        var current = await thumbnails.FindAsync([contentTypeId], cancellationToken).ConfigureAwait(false);
        // A missing row counts as revision 0, so a first write must pass 0; with no row and
        // `expectedRevision` 3, the result is Stale carrying 0.
        var currentRevision = current.TryGetValue(contentTypeId, out var presentation) ? presentation.Revision : 0L;
        if (currentRevision != expectedRevision)
        {
            return new ContentfulTypeThumbnailWrite(ContentfulTypeThumbnailOutcome.Stale, currentRevision);
        }

        // The caller's own actor is recorded unless a medium is picked, in which case the subject
        // captured for the write is used for both the gateway calls and the row.
        var subject = actor;
        string? assetSysId = null;
        if (mediumItemId is { } picked)
        {
            // The picked item id maps to its asset's sys id, and the mount's tag goes on
            // the asset if it is not there.
            subject = CaptureSubjectForWrite(actor);
            var context = new CmaCallContext(subject);
            var sourceGateway = _gateway ?? throw new InvalidOperationException(
                "This mount has no management gateway.");

            // Tries the in-memory mappings first and queries the issued-id store only when none of
            // them matches.
            assetSysId = AssetSysIdOf(picked, mediumNativeId) ?? await IssuedAssetSysIdAsync(picked, cancellationToken).ConfigureAwait(false);
            if (assetSysId is null)
            {
                return new ContentfulTypeThumbnailWrite(ContentfulTypeThumbnailOutcome.MediumNotHeld, currentRevision);
            }

            CmaAsset sourced;
            try
            {
                sourced = await sourceGateway.GetAssetAsync(assetSysId, cancellationToken, context).ConfigureAwait(false);
            }
            catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return new ContentfulTypeThumbnailWrite(ContentfulTypeThumbnailOutcome.MediumNotHeld, currentRevision);
            }

            // After one successful ensure, the flag lets later writes on this thumbnails object
            // skip the call; if the ensure throws, the flag stays unset.
            if (!thumbnails.TagKnown)
            {
                await sourceGateway.EnsureTagAsync(
                    "ixrovikThumbnail",
                    "Ixrovik thumbnail",
                    cancellationToken,
                    context).ConfigureAwait(false);
                thumbnails.TagKnown = true;
            }

            // The put sends the asset version just read and keeps the existing tags with the
            // thumbnail tag appended, so an asset that already has the tag is left untouched.
            if (!sourced.TagIds.Contains("ixrovikThumbnail", StringComparer.Ordinal))
            {
                await sourceGateway.PutAssetTagsAsync(
                    assetSysId,
                    sourced.Version,
                    sourced.Fields,
                    [.. sourced.TagIds, "ixrovikThumbnail"],
                    cancellationToken,
                    context).ConfigureAwait(false);
            }

            // Kept, so this asset's item id resolves to its sys id between discoveries.
            IssuedIds?.Issue(StoreIdForIds, ContentfulIssuedIdKind.Asset, assetSysId);
        }

        // The author is recorded as the subject id, else the user name, else the subject kind's
        // name. Alternate text is dropped when no asset is set.
        var write = await thumbnails.Rows.SetAsync(
            new ComponentThumbnailChange(
                thumbnails.ScopeKey,
                contentTypeId,
                expectedRevision,
                assetSysId,
                assetSysId is null ? null : alternateText,
                subject.SubjectId ?? subject.UserName ?? subject.Kind.ToString(),
                DateTime.UtcNow),
            cancellationToken).ConfigureAwait(false);

        return new ContentfulTypeThumbnailWrite(
            write.Written ? ContentfulTypeThumbnailOutcome.Written : ContentfulTypeThumbnailOutcome.Stale,
            write.Revision);
    }

    /// <summary>
    /// Returns an empty ordinal map when no thumbnail store is mounted, no ids are asked for, or
    /// the found rows name no media. Otherwise it blocks the calling thread until the assets are
    /// admitted, so the snapshot can serve their file urls.
    /// </summary>
    internal IReadOnlyDictionary<string, string> TypeThumbnailAddresses(ActingSubject actor, IReadOnlyCollection<string> contentTypeIds)
    {
        var thumbnails = TypeThumbnails;
        if (thumbnails is null || contentTypeIds.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var records = thumbnails.Find(contentTypeIds);
        var media = ContentfulTypeThumbnails.MediaOf(records);
        if (media.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        foreach (var assetId in media)
        {
            // Keyed by the item id derived from the sys id, so that id can later be turned back
            // into the asset's kind and sys id.
            _namedSysIds[ContentfulIds.Asset(assetId)] = (ContentfulResourceKind.Asset, assetId);
        }

        var targets = media
            .Select(assetId => new ContentfulPrefetchTarget(ContentfulIds.Asset(assetId), null, false, false))
            .ToList();
        // Runs AdmitAsync on the thread pool and waits on it synchronously, with no cancellation.
        Task.Run(() => AdmitAsync(actor, targets, CancellationToken.None)).GetAwaiter().GetResult();

        return ContentfulTypeThumbnails.AddressesIn(records, _snapshot, 512);
    }

    /// <summary>
    /// Yields null when the token parses to no item id, no snapshot is loaded, or the asset has no
    /// file url in the default locale. Otherwise it yields that url sized to 512 by 512.
    /// </summary>
    internal string? ThumbnailAddressOf(string thumbnailToken)
    {
        if (ContentfulIds.TryParse(thumbnailToken) is not { } itemId || _snapshot is not { } snapshot)
        {
            return null;
        }

        var fileUrl = snapshot.AssetFileUrl(itemId, snapshot.DefaultLocale);
        return string.IsNullOrWhiteSpace(fileUrl) ? null : ContentfulImageAddress.Sized(fileUrl, 512, 512);
    }

    /// <summary>
    /// Each candidate is accepted only if deriving an asset item id from it gives back `itemId`,
    /// checked in this order: the supplied native id, a known id of Asset kind, then the guid's
    /// 32-digit hyphen-free "N" form.
    /// </summary>
    private string? AssetSysIdOf(Guid itemId, string? nativeId)
    {
        if (!string.IsNullOrWhiteSpace(nativeId) && ContentfulIds.Asset(nativeId) == itemId)
        {
            return nativeId;
        }

        if (KnownIdOf(itemId) is (ContentfulResourceKind.Asset, var knownSysId))
        {
            return knownSysId;
        }

        var compact = itemId.ToString("N");
        return ContentfulIds.Asset(compact) == itemId ? compact : null;
    }

    /// <summary>
    /// Yields null when no issued-id store is mounted, the item has no entry, or the entry's kind
    /// is not Asset.
    /// </summary>
    private async Task<string?> IssuedAssetSysIdAsync(Guid itemId, CancellationToken cancellationToken)
    {
        if (IssuedIds is null)
        {
            return null;
        }

        var issued = await IssuedIds.FindAsync(StoreIdForIds, [itemId], cancellationToken).ConfigureAwait(false);
        return issued.TryGetValue(itemId, out var issuedId) && issuedId.Kind == ContentfulIssuedIdKind.Asset
            ? issuedId.SysId
            : null;
    }

    /// <summary>
    /// Null means the write may go ahead. With linked attribution off, every subject passes. With
    /// it on, a missing or non-person subject gets the fixed message, and any other subject passes
    /// only if the resolver raises no refusal; the resolver's result is not used here.
    /// </summary>
    internal string? LinkedWriteRefusalFor(ActingSubject? subject)
    {
        if (!_options.RequiresLinkedUserAttribution)
        {
            return null;
        }

        if (subject is null || subject.Kind != ActingSubjectKind.Person)
        {
            return "Contentful write refused because the acting identity is unknown. Sign in with a verified account and try again.";
        }

        try
        {
            LinkedUserCredentialResolver.Resolve(_options, _linkedTokenSource, subject, _logger);
            return null;
        }
        catch (ContentOperationRefusedException exception)
        {
            return exception.Message;
        }
    }

    internal bool ReadsAsPerson => _options.RequiresLinkedUserAttribution;

    /// <summary>
    /// Review guests are consulted first: a subject with a guest entry passes even if it is not a
    /// person, and a guest refusal is returned as is. Unlike the write check, this one also
    /// requires a non-blank subject id before calling the resolver.
    /// </summary>
    internal string? LinkedReadRefusalFor(ActingSubject? subject)
    {
        if (!_options.RequiresLinkedUserAttribution)
        {
            return null;
        }

        var guests = ReviewGuests;
        if (guests is not null)
        {
            if (guests.GuestFor(subject) is not null)
            {
                return null;
            }

            var refusal = guests.RefusalFor(subject);
            if (refusal is not null)
            {
                return refusal;
            }
        }

        if (subject is null || subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId))
        {
            // The message names the space, environment and database so a refused reader can tell
            // which mount refused.
            return $"Contentful space {_options.SpaceId}/{_options.Environment} (database {_options.Database}) is read only "
                + "as the acting person, with that person's own linked account; this call acts for no verified person.";
        }

        try
        {
            LinkedUserCredentialResolver.Resolve(_options, _linkedTokenSource, subject, _logger);
            return null;
        }
        catch (ContentOperationRefusedException exception)
        {
            return exception.Message;
        }
    }

    // How long a sweep gives an admission whose rendition is not published yet.
    private static readonly TimeSpan AbsentBound = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching when
    /// reading.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions AdmissionJson =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// The system principal of this mount's own management work, which no visitor triggered.
    /// </summary>
    internal static readonly ActingSubject MountService =
        new(ActingSubjectKind.System, null, "contentful mount service");

    /// <summary>
    /// How often the published side re-reads the space's locale chains.
    /// </summary>
    internal static readonly TimeSpan DefaultLocaleCheckInterval = TimeSpan.FromMinutes(2);

    internal sealed record ContentfulLinkProbe(bool Linked, string? Revision);

    /// <summary>
    /// The cell's field, field id, linked ids and a presence flag come from the constructor; every
    /// other property is set through init by the read that builds the cell.
    /// </summary>
    internal sealed record ContentfulSlotCell(CdaContentTypeField? Field, Guid FieldId, IReadOnlyList<Guid> Ids, bool Present)
    {
        internal string? CellLocale { get; init; }

        /// <summary>
        /// How this cell's linkage is to be shown, set by the read.
        /// </summary>
        internal ContentfulCellState State { get; init; } = ContentfulCellState.Links;

        /// <summary>Where the shown links are literally written.</summary>
        internal FieldValueOrigin Origin { get; init; } = FieldValueOrigin.Own;

        internal string? OriginLocale { get; init; }

        /// <summary>
        /// The named links behind the cell; empty where there are none.
        /// </summary>
        internal IReadOnlyList<string> Dependencies { get; init; } = Array.Empty<string>();

        /// <summary>
        /// The sweep's comparison key for this cell's linkage.
        /// </summary>
        internal string? Digest { get; init; }

        /// <summary>
        /// Digests keyed by the targets on the cell.
        /// </summary>
        internal IReadOnlyDictionary<string, string> DependencyDigests { get; init; } = new Dictionary<string, string>();

        internal string? ShownWithoutOwn { get; init; }

        /// <summary>
        /// True for every origin other than Own, so a cell left at the default Origin never counts
        /// as inherited.
        /// </summary>
        internal bool Inherits => Origin != FieldValueOrigin.Own;
    }

    internal sealed partial record ContentfulSlotLayoutRead(
        ContentEditCoordinate Coordinate,
        string? Revision,
        string? ReadOnlyReason,
        IReadOnlyList<ContentfulSlotCell> Slots,
        IReadOnlyDictionary<Guid, string>? Unavailable = null);
}
