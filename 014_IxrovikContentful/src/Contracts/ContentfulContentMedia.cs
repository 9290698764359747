using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cma;
using Ixrovik.Media;
using Ixrovik.Security;

namespace Ixrovik.Contentful.Contracts;

// The binary reads and writes of a Contentful mount: assets are uploaded, replaced and deleted
// through the mount where there is one, and their files are read through the mount or, without
// one, from the attached asset files.
public sealed class ContentfulContentMedia : IContentMedia
{
    private readonly ContentfulMediaWriters? _writers;
    private readonly ContentfulAssetFiles? _files;
    private readonly IContentfulPilotEntries _entries;
    private readonly IContentAccess _access;
    private readonly MediaMetadataResolver _metadata;

    // The alternate text an asset reference fact reports: the asset's own `description`
    // field value.
    private readonly ContentfulBrowseValues? _values;
    private readonly TimeProvider _time;

    public ContentfulContentMedia(
        IContentfulPilotEntries entries,
        IContentAccess access,
        ContentfulMediaWriters? writers,
        MediaMetadataResolver? metadata = null,
        ContentfulBrowseValues? values = null,
        TimeProvider? time = null,
        ContentfulAssetFiles? files = null)
    {
        _writers = writers;
        _files = files;
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _metadata = metadata
            ?? new MediaMetadataResolver(imageDimensions: null, spool: null);
        _values = values;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Uploads depend on the writers' own flag, while replace and delete only need a mount, so a
    /// mount can take replaces and deletes but refuse uploads.
    /// </summary>
    public bool TakesUploads => _writers?.TakesUploads ?? false;

    // Replacing an asset's binary is its own operation: a mount without writers cannot.
    public bool TakesReplace => _writers?.Mount is not null;

    /// <summary>
    /// Both accessors throw when there are no writers or mount; only call them after TakesReplace
    /// or TakesUploads has been checked.
    /// </summary>
    private IContentfulMountAccessor Mount => _writers!.Mount!;

    private ActingSubject Actor => _writers!.Actor();

    public IEnumerable<StoreOperationCapability> DeclaredOperations()
    {
        if (TakesUploads)
        {
            yield return new StoreOperationCapability(
                ContentOperation.MediaUpload, OperationGuarantee.MultiStep);
        }

        if (TakesReplace)
        {
            yield return new StoreOperationCapability(
                ContentOperation.MediaReplace, OperationGuarantee.MultiStep);
        }

        if (TakesDelete)
        {
            yield return new StoreOperationCapability(
                ContentOperation.MediaDelete, OperationGuarantee.MultiStep);
        }
    }

    public async Task<MutationOutcome> ReplaceAsync(
        ContentRef medium,
        ContentMediaReplacement replacement,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(medium);
        ArgumentNullException.ThrowIfNull(replacement);

        if (!TakesReplace)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Applicability,
                "This mount replaces no asset binary.");
        }

        if (!StringComparer.Ordinal.Equals(medium.StoreId, _entries.StoreId))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation, "The medium is not of this store.");
        }

        if (ContentLocales.IsInvariant(medium))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                "A Contentful space has no unnamed (invariant) language.");
        }

        ContentfulPilotAsset? asset = _entries.FindAsset(medium.ItemId);
        if (asset is null)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                "The coordinate is not an asset of this store.");
        }

        // A binary that is processing has nothing to replace yet; a publish that finds no file is
        // the later refusal, so the first one is the one a caller can act on.
        if (string.IsNullOrEmpty(asset.Url))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                "The asset has no processed binary to replace yet.");
        }

        if (!_access.MayEdit(medium, subject: null))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Authorization,
                "The acting subject may not edit this asset.");
        }

        // The current revision is only fetched from the space when the known version does not
        // already match the expected token, so a match costs no network read.
        RevisionToken current = await CurrentRevisionAsync(
                asset, replacement.Expected, cancellationToken)
            .ConfigureAwait(false);
        // With no expected token the check is skipped entirely and the replace is unfenced; with
        // one, an unreadable current version counts as a conflict rather than a pass.
        if (replacement.Expected is not null
            && (current is null || !current.Equals(replacement.Expected)))
        {
            return new MutationOutcome.Conflict(current);
        }

        // The refusal the operation owns before the replacement is read: a subject that may not
        // write media is refused before any bytes are resolved.
        try
        {
            await Mount.WriteAsync(
                    provider => provider.EnsureCanWriteMediaAsync(
                        Actor, MediaOperation.Replace, cancellationToken))
                .ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException refused)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Authorization, refused.Message);
        }
        catch (ContentWriteException denied)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation, denied.Message);
        }

        // The written reference always uses the store's default locale and the unversioned
        // selector, whatever locale the medium named.
        ContentRef written = new(
            _entries.StoreId, medium.ItemId, _entries.DefaultLocale, VersionSelector.Unversioned);

        // Whether the write was dispatched to the space: an exception before it comes from the
        // resolve, not from the space.
        bool dispatched = false;

        try
        {
            using ResolvedMediaContent resolved = await _metadata.ResolveAsync(
                    asset.Name,
                    replacement.FileName,
                    replacement.Data,
                    replacement.DeclaredSize,
                    replacement.AlternateText,
                    _entries.DefaultLocale,
                    cancellationToken)
                .ConfigureAwait(false);
            // The spool is rewound after the resolve, which may have read it to measure the file;
            // without this the write would send from the end of the stream.
            resolved.Spool.Rewind();

            // The flag is set before the call rather than after it, so any exception thrown by the
            // write itself counts as past the dispatch and may become Uncertain rather than
            // Rejected.
            dispatched = true;
            MediaWriteReceipt receipt = await Mount.WriteAsync(
                    provider => provider.ReplaceMediaAsync(
                        Actor, medium.ItemId, resolved.Content, resolved.Spool.Stream, cancellationToken))
                .ConfigureAwait(false);

            ContentMediaFacts facts = new(
                written,
                ContentfulMediaRoles.AssetTypeKeyOf(resolved.Content.MimeType),
                resolved.Content.MimeType,
                receipt.ConsumedSize,
                string.IsNullOrEmpty(resolved.Content.Extension) ? null : resolved.Content.Extension,
                resolved.Content.Width,
                resolved.Content.Height,
                receipt.Url);

            return new MutationOutcome.Succeeded(new MutationReceipt(
                ContentOperation.MediaReplace,
                written,
                undo: new UndoAvailability.Unavailable(
                    "A binary replace is not undone; replace it again instead."),
                newRevision: null,
                isConfirmed: true,
                media: facts));
        }
        // The remote write's own outcomes first, so a typed failure is never relabelled by the
        // catch-alls below.
        catch (MediaRemoteWriteException exactOutcome) when (exactOutcome.Outcome
            == MediaRemoteOutcome.NoRemoteEffect)
        {
            // Nothing was written, so it is a refusal for the caller to retry or correct.
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation, exactOutcome.Message);
        }
        catch (MediaRemoteWriteException seen) when (seen.Outcome == MediaRemoteOutcome.OutcomeUnknown)
        {
            // Past the upload: the space may now carry the new binary, but its processing was not
            // confirmed.
            return new MutationOutcome.Partial(
                [
                    new MutationStep("the new binary was uploaded to the space", new MutationReceipt(
                        ContentOperation.MediaReplace,
                        written,
                        new UndoAvailability.Unavailable(
                            "The saga is parked; the provider's maintenance feedback names it."),
                        newRevision: null,
                        isConfirmed: true,
                        media: new ContentMediaFacts(
                            written,
                            ContentfulMediaRoles.AssetTypeKeyOf(replacement.MimeType),
                            replacement.MimeType,
                            replacement.DeclaredSize ?? 0),
                        ownerMove: null)),
                ],
                [new MutationStep("the asset's file is updated and its processing requested: " + seen.Message, null)],
                stoppedBy: null);
        }
        catch (ContentWriteException deterministic) when (deterministic is not MediaRemoteWriteException)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation, deterministic.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure before the write was dispatched, or one the write refuses deterministically,
            // wrote nothing; any other failure past the dispatch may have lost an acknowledgement.
            if (!dispatched || ex is InvalidOperationException or NotSupportedException)
            {
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Validation, ex.Message);
            }

            return new MutationOutcome.Uncertain(
                new MutationReceipt(
                    ContentOperation.MediaReplace,
                    written,
                    new UndoAvailability.Unavailable(
                        "The replace was not acknowledged: " + ex.Message),
                    newRevision: null,
                    isConfirmed: false),
                MutationProbeHandle.From("contentful-asset:" + medium.ItemId.ToString("N")));
        }
    }

    public async Task<MutationOutcome> UploadAsync(
        ContentMediaUpload request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!TakesUploads)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Applicability,
                "This mount serves its assets read-only and takes no upload.");
        }

        if (!StringComparer.Ordinal.Equals(request.StoreId, _entries.StoreId))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation, "The upload is not for this store.");
        }

        // The space places no folder and names no container; the mount is the medium's home, and a
        // folder the call named is refused rather than faked.
        if (request.Folder is not null)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Applicability, FolderRefusal);
        }

        // A mount with no asset collection has nowhere to put one; creating the collection is not
        // an upload's decision.
        ContentfulPilotMediaRoot? root = _entries.MediaRoot();
        if (root is null)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                "This store holds no asset collection to upload into.");
        }

        // Upload rights are checked as read access on the media root in the default locale, not as
        // edit access on an asset, since the asset does not exist yet.
        ContentRef owner = new(_entries.StoreId, root.ItemId, _entries.DefaultLocale, VersionSelector.Current);
        if (!_access.MayRead(owner, subject: null))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Authorization,
                "The acting subject does not reach this mount.");
        }

        // The refusal the operation owns before the id is minted or a byte is staged.
        try
        {
            await Mount.WriteAsync(
                    provider => provider.EnsureCanWriteMediaAsync(
                        Actor, MediaOperation.Upload, cancellationToken))
                .ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException refused)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Authorization, refused.Message);
        }
        catch (ContentWriteException denied)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation, denied.Message);
        }

        // The outcome's id is minted before the write, because the provider needs it before the
        // record exists.
        Guid itemId = Guid.NewGuid();
        ContentRef created = new(_entries.StoreId, itemId, _entries.DefaultLocale, VersionSelector.Unversioned);

        // Whether the asset may exist in the space by the time it fails: a failure after the
        // pending record is registered may leave the space holding a draft that the operation
        // never acknowledged.
        bool rowCreated = false;

        try
        {
            // The resolve runs before any network work. The filename is proposed from the asset's
            // name.
            using ResolvedMediaContent resolved = await _metadata.ResolveAsync(
                    ContentfulNames.Propose(request.Name),
                    request.FileName,
                    request.Data,
                    request.DeclaredSize,
                    request.AlternateText,
                    _entries.DefaultLocale,
                    cancellationToken)
                .ConfigureAwait(false);
            // Rewound for the same reason as in ReplaceAsync: the upload must send the stream from
            // its first byte.
            resolved.Spool.Rewind();

            (MediaWriteReceipt Receipt, int? Version) attached = await Mount.WriteAsync(
                    async provider =>
                    {
                        provider.RegisterPendingAsset(Actor, itemId, resolved.Content.Name);
                        // The flag is set right after the pending record is registered and before
                        // the attach, so a failure inside the attach is reported as Uncertain with
                        // a probe handle, not as a clean refusal.
                        rowCreated = true;
                        try
                        {
                            return await provider.AttachMediaAsync(
                                    Actor, itemId, resolved.Content, resolved.Spool.Stream,
                                    cancellationToken)
                                .ConfigureAwait(false);
                        }
                        catch (MediaRemoteWriteException verdict)
                            when (verdict.Outcome == MediaRemoteOutcome.NoRemoteEffect)
                        {
                            // Nothing was committed, so the pending record is discarded and the
                            // id is free again.
                            provider.DiscardPendingAsset(itemId);
                            // Clearing the flag before rethrowing matters only if the typed catch
                            // below does not take the exception; it keeps the catch-all from
                            // reporting an Uncertain draft for a record already discarded.
                            rowCreated = false;
                            // Rethrown unchanged so the outer AcknowledgedNegative catch
                            // classifies it, including the AccessDenied mapping by its inner
                            // exception.
                            throw;
                        }
                    })
                .ConfigureAwait(false);

            (MediaWriteReceipt receipt, int? version) = attached;

            ContentMediaFacts facts = new(
                created,
                ContentfulMediaRoles.AssetTypeKeyOf(resolved.Content.MimeType),
                resolved.Content.MimeType,
                receipt.ConsumedSize,
                string.IsNullOrEmpty(resolved.Content.Extension) ? null : resolved.Content.Extension,
                resolved.Content.Width,
                resolved.Content.Height,
                receipt.Url);

            return new MutationOutcome.Succeeded(new MutationReceipt(
                ContentOperation.MediaUpload,
                created,
                undo: new UndoAvailability.Unavailable(
                    "An upload is not undone; delete the asset instead."),
                newRevision: version is null
                    ? null
                    : ContentfulEditableContent.AssetRevision(version.Value),
                isConfirmed: true,
                warnings: request.Versioned
                    ? new[] { "Contentful keeps no versions; the asset was created unversioned." }
                    : null,
                media: facts));
        }
        // The same split as `ReplaceAsync`: a typed denial is the space's answer, and past the
        // upload the space may hold anything.
        catch (MediaRemoteWriteException refused) when (refused.Outcome
            == MediaRemoteOutcome.NoRemoteEffect)
        {
            // The provider wraps its own refusal as the inner exception, so only that case is
            // reported as AccessDenied; every other acknowledged negative is Invalid.
            return new MutationOutcome.Rejected(
                // A refusal the exception carries as the operation's own refusal.
                refused.InnerException is ContentOperationRefusedException
                    ? MutationOutcome.RejectionKind.Authorization
                    : MutationOutcome.RejectionKind.Validation,
                refused.Message);
        }
        catch (MediaRemoteWriteException seen) when (seen.Outcome == MediaRemoteOutcome.OutcomeUnknown)
        {
            return new MutationOutcome.Partial(
                [
                    new MutationStep("the binary was uploaded to the space", new MutationReceipt(
                        ContentOperation.MediaUpload,
                        created,
                        new UndoAvailability.Unavailable(
                            "The saga is parked; the provider's maintenance feedback names it."),
                        newRevision: null,
                        isConfirmed: true,
                        media: new ContentMediaFacts(
                            created,
                            ContentfulMediaRoles.AssetTypeKeyOf(request.MimeType),
                            request.MimeType,
                            request.DeclaredSize ?? 0),
                        ownerMove: null)),
                ],
                [new MutationStep("the asset is created and its processing requested: " + seen.Message, null)],
                stoppedBy: null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure before the pending record was registered wrote nothing at all; past it the
            // space may hold a draft.
            if (!rowCreated)
            {
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Validation, ex.Message);
            }

            return new MutationOutcome.Uncertain(
                new MutationReceipt(
                    ContentOperation.MediaUpload,
                    created,
                    new UndoAvailability.Unavailable(
                        "The upload was not acknowledged: " + ex.Message),
                    newRevision: null,
                    isConfirmed: false),
                MutationProbeHandle.From("contentful-asset:" + itemId.ToString("N")));
        }
    }

    // The asset's current space version, for the optimistic-concurrency check: the known version is
    // trusted only when its token is the expected one. Otherwise one read through the mount; when
    // that yields nothing, the known version stands.
    internal async Task<RevisionToken?> CurrentRevisionAsync(
        ContentfulPilotAsset asset, RevisionToken? expected, CancellationToken cancellationToken)
    {
        int? version = await CurrentVersionAsync(asset, expected, cancellationToken)
            .ConfigureAwait(false);
        return version is null ? null : ContentfulEditableContent.AssetRevision(version.Value);
    }

    internal async Task<int?> CurrentVersionAsync(
        ContentfulPilotAsset asset, RevisionToken? expected, CancellationToken cancellationToken)
    {
        int? known = asset.KnownVersion;
        if (expected is not null)
        {
            if (known is { } version && ContentfulEditableContent.AssetRevision(version).Equals(expected))
            {
                return known;
            }

            IContentfulMountAccessor? mount = _writers?.Mount;
            if (mount is not null)
            {
                int? fetched = await mount.ReadAsync(
                        provider => provider.CurrentAssetVersionAsync(
                            Actor, asset.ItemId, cancellationToken))
                    .ConfigureAwait(false);
                return fetched ?? known;
            }
        }

        return known;
    }

    // One place decides where a binary is read: through the mount where there is one, otherwise
    // from the attached asset files.
    public ContentMediaBinary? OpenBinary(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        if (!StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId)
            || reference.IsMoving)
        {
            return null;
        }

        // Contentful keeps no versions, so a versioned selector is nothing here, never a
        // different binary.
        if (!reference.Version.IsUnversioned)
        {
            return null;
        }

        if (_writers?.Mount is null && _files is null)
        {
            return null;
        }

        ContentfulPilotAsset? asset = _entries.FindAsset(reference.ItemId);
        if (asset is null)
        {
            return null;
        }

        if (!_access.MayRead(reference, subject: null))
        {
            return null;
        }

        IContentfulMountAccessor? mount = _writers?.Mount;
        if (mount is null)
        {
            return OpenFile(reference, asset, _files!);
        }

        // The asset's own blob first, then the blob of its initial upload; the first that exists
        // is the one served.
        Guid? served = new Guid?[]
            {
                asset.BlobId,
                ContentfulIds.AssetUploadBlob(asset.AssetSysId, "initial"),
            }
            .OfType<Guid>()
            .Distinct()
            .Cast<Guid?>()
            .FirstOrDefault(id => mount.Read(provider => provider.AssetBlobExists(id!.Value)));
        if (served is null)
        {
            return null;
        }

        // The file's length is the record's `size`; the MIME type is the record's own, or a
        // generic octet stream when it has none.
        return new ContentMediaBinary(
            reference,
            asset.MimeType ?? "application/octet-stream",
            () => mount.Read(provider => provider.OpenAssetBlob(served.Value)),
            size: asset.Size,
            fileName: FileNameOf(asset));
    }

    // The read from the attached asset files: the asset's shown file address is read, its size and
    // file name come from the asset's record, and the MIME type is decided from the record's type
    // and the extension (`ContentfulMediaRoles`).
    private ContentMediaBinary? OpenFile(
        ContentRef reference, ContentfulPilotAsset asset, ContentfulAssetFiles files)
    {
        string? address = ShownFileAddress(reference.ItemId, reference.Locale);
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        // The extension that stands in when the record names no type.
        string extension = (asset.Extension ?? string.Empty).Trim().TrimStart('.');
        return new ContentMediaBinary(
            reference,
            ContentfulMediaRoles.DecidingMimeType(asset.MimeType, extension),
            () =>
            {
                byte[]? data = files.Read(address);
                // A missing or zero-byte file is an empty medium, not a binary.
                return data is null || data.Length <= 0 ? null : new MemoryStream(data, writable: false);
            },
            size: asset.Size is { } size && size >= 0 ? asset.Size : null,
            fileName: FileNameOf(asset));
    }

    // The file's name: the asset's name, with its extension when it has one.
    private static string FileNameOf(ContentfulPilotAsset asset) => string.IsNullOrEmpty(asset.Extension)
        ? asset.Name
        : asset.Name + "." + asset.Extension;

    // The stores keep their media bare, without folders.
    public ContentMediaFolderType FolderType() => ContentMediaFolderType.NoFolders;

    // The one alternate text the surface has: the asset's own `description` field value.
    public ContentMediaAltText AltText() =>
        ContentMediaAltText.OnMedium(ContentfulAssetFields.FieldId("description"));

    public ContentMediaFacts? FactsOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        if (!StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
        {
            return null;
        }

        // A versioned selector names nothing here; a moving reference is read as the unversioned
        // asset.
        if (!reference.IsMoving && !reference.Version.IsUnversioned)
        {
            return null;
        }

        ContentfulPilotAsset? asset = _entries.FindAsset(reference.ItemId);
        if (asset is null)
        {
            return null;
        }

        // A moving reference is pinned to unversioned here, so the access check and the returned
        // facts name the exact asset rather than a moving selector.
        ContentRef exact = reference.IsMoving
            ? reference.WithVersion(VersionSelector.Unversioned)
            : reference;
        if (!_access.MayRead(exact, subject: null))
        {
            return null;
        }

        // The MIME type from the record's declared type, with the extension standing in.
        string extension = (asset.Extension ?? string.Empty).Trim().TrimStart('.');
        string mimeType = ContentfulMediaRoles.DecidingMimeType(asset.MimeType, extension);

        string? url = _entries.AssetUrl(reference.ItemId, reference.Locale);
        // The asset's own text in this exact locale; an empty reading is not a reading.
        string? alternateText = AlternateTextOf(exact);
        if (string.IsNullOrWhiteSpace(alternateText))
        {
            alternateText = null;
        }

        return new ContentMediaFacts(
            exact,
            ContentfulMediaRoles.AssetTypeKeyOf(mimeType),
            mimeType,
            asset.Size is { } size && size >= 0 ? size : 0,
            extension: extension.Length == 0 ? null : extension,
            width: asset.Width is { } width && width >= 0 ? width : null,
            height: asset.Height is { } height && height >= 0 ? height : null,
            previewAddress: string.IsNullOrWhiteSpace(url) ? null : url,
            alternateText: alternateText);
    }

    // The asset's own text in the exact locale: an unreadable or unvouched definition reads as no
    // text.
    private string? AlternateTextOf(ContentRef exact)
    {
        if (_values is null
            || string.IsNullOrWhiteSpace(exact.Locale)
            || ContentLocales.IsInvariant(exact.Locale))
        {
            return null;
        }

        ContentfulAssetValueRead? definition = _entries.AssetValueRead(exact.ItemId);
        // Text is read only when the value definition is vouched for as current against the
        // change-tracking interval; a stale one yields no alternate text rather than an old one.
        if (definition is null
            || !_values.Vouched(definition, _entries.ChangeTrackingInterval, _time.GetUtcNow()))
        {
            return null;
        }

        return definition.TextIn("description", exact.Locale);
    }

    // The preview address: the asset's shown file address, with the requested bounds as `w` and
    // `h` query parameters.
    public string? PreviewAddressOf(ContentRef reference, ContentMediaPreviewOptions options)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(options);

        if (!StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
        {
            return null;
        }

        if (_entries.FindAsset(reference.ItemId) is null || !_access.MayRead(reference, subject: null))
        {
            return null;
        }

        string? blobAddress = ShownFileAddress(reference.ItemId, reference.Locale);
        if (string.IsNullOrEmpty(blobAddress))
        {
            return null;
        }

        // An exact bound wins over a maximum; a bound that is absent or not positive is not sent,
        // and with none the unchanged address is returned.
        List<string> query = new();
        // An exact bound wins when positive; otherwise the maximum is used as is, and is dropped
        // below when it is not positive. For example Width 0 with MaxWidth 400 sends w=400.
        int? width = options.Width is { } exactWidth && exactWidth > 0 ? options.Width : options.MaxWidth;
        int? height = options.Height is { } exactHeight && exactHeight > 0 ? options.Height : options.MaxHeight;
        if (width is { } present && present > 0)
        {
            query.Add("w=" + present.ToString(CultureInfo.InvariantCulture));
        }

        if (height is { } presentHeight && presentHeight > 0)
        {
            query.Add("h=" + presentHeight.ToString(CultureInfo.InvariantCulture));
        }

        if (query.Count == 0)
        {
            return blobAddress;
        }

        // A separator is chosen so a signed or already parameterised URL keeps its query: "a?x=1"
        // becomes "a?x=1&w=400".
        return blobAddress + (blobAddress.Contains('?') ? "&" : "?") + string.Join("&", query);
    }

    // The address an asset's file is shown under: the locale's own URL, otherwise the first URL along
    // the locale's fallback chain, and last the default locale's when the chain did not reach it.
    private string? ShownFileAddress(Guid itemId, string locale)
    {
        string? downloadable = _entries.AssetUrl(itemId, locale);
        if (!string.IsNullOrWhiteSpace(downloadable))
        {
            return downloadable;
        }

        // Only a locale the space knows has a fallback chain to walk.
        if (string.IsNullOrWhiteSpace(locale)
            || !_entries.Locales.Contains(locale, StringComparer.Ordinal))
        {
            return null;
        }

        // The visited set starts with the requested locale, so a fallback chain that loops back
        // stops instead of cycling.
        HashSet<string> offers = new(StringComparer.OrdinalIgnoreCase) { locale };
        string? offered = _entries.LocaleFallback(locale);
        while (offered is not null && offers.Add(offered))
        {
            string? target = _entries.AssetUrl(itemId, offered);
            if (target is not null && target.Length > 0)
            {
                return target;
            }

            offered = _entries.LocaleFallback(offered);
        }

        // The default locale is tried last only if the chain never visited it; otherwise its URL
        // was already found empty.
        return offers.Contains(_entries.DefaultLocale)
            ? null
            : _entries.AssetUrl(itemId, _entries.DefaultLocale);
    }

    // The asset is deletable exactly where it is replaceable, so there is no second predicate to
    // drift from the first.
    public bool TakesDelete => TakesReplace;

    public async Task<MutationOutcome> DeleteAsync(
        ContentRef medium,
        RevisionToken? expected,
        bool permanent = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(medium);

        if (!TakesDelete)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Applicability,
                "This mount deletes no asset.");
        }

        if (!StringComparer.Ordinal.Equals(medium.StoreId, _entries.StoreId))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation, "The medium is not of this store.");
        }

        if (ContentLocales.IsInvariant(medium))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                "A Contentful space has no unnamed (invariant) language.");
        }

        ContentfulPilotAsset? asset = _entries.FindAsset(medium.ItemId);
        if (asset is null)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                "The coordinate is not an asset of this store; an entry is deleted through the structural face.");
        }

        if (!_access.MayEdit(medium, subject: null))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Authorization,
                "The acting subject may not delete this asset.");
        }

        // A fenced delete of an asset whose media write is still in flight would race that write,
        // so it is refused here and retried once the write settles.
        if (expected is not null && Mount.Read(provider => provider.HasMediaWriteInProgress(medium.ItemId)))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation, StillProcessingRefusal);
        }

        // The observed version, read before the fenced delete.
        int? currentVersion = await CurrentVersionAsync(asset, expected, cancellationToken).ConfigureAwait(false);
        RevisionToken? current = currentVersion is null
            ? null
            : ContentfulEditableContent.AssetRevision(currentVersion.Value);
        if (expected is not null && (current is null || !current.Equals(expected)))
        {
            return new MutationOutcome.Conflict(current);
        }

        // The fence is the observed version only for a fenced delete; an unfenced call passes null
        // and the provider deletes whatever version it finds.
        int? fence = expected is null ? null : currentVersion;
        ContentRef deleted = new(_entries.StoreId, medium.ItemId, _entries.DefaultLocale, VersionSelector.Unversioned);

        // The outcome is decided inside the write: the delete is only stated once it has actually
        // happened.
        ContentfulAssetDeletion outcome;
        try
        {
            outcome = await Mount.WriteAsync(
                    provider => provider.DeleteMediaAsync(Actor, medium.ItemId, fence, cancellationToken))
                .ConfigureAwait(false);
        }
        catch (CmaVersionConflictException)
        {
            // A version conflict raised by the provider carries no current version, so the
            // conflict reports none and the caller must re-read.
            return new MutationOutcome.Conflict(null);
        }
        catch (ContentOperationRefusedException refused)
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Authorization, refused.Message);
        }
        catch (Exception deterministic) when (deterministic is ContentWriteException
            or InvalidOperationException or NotSupportedException)
        {
            // A deterministic refusal: no delete was attempted.
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation, deterministic.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Uncertain: the asset may or may not already be deleted; the caller re-reads rather
            // than trusting either answer.
            return new MutationOutcome.Uncertain(
                new MutationReceipt(
                    ContentOperation.Delete,
                    deleted,
                    new UndoAvailability.Unavailable("The delete was not acknowledged: " + ex.Message),
                    newRevision: null,
                    isConfirmed: false),
                MutationProbeHandle.From("contentful-asset:" + medium.ItemId.ToString("N")));
        }

        switch (outcome.Kind)
        {
            case ContentfulAssetDeletionKind.Conflict:
                // Here the provider reports the version it saw, so the conflict carries that
                // revision as the new expected token.
                return new MutationOutcome.Conflict(
                    ContentfulEditableContent.AssetRevision(outcome.Current!.Version));
            case ContentfulAssetDeletionKind.StoppedAfterUnpublish:
                // The unpublish happened but the delete did not.
                int unpublished = outcome.UnpublishedVersion!.Value;
                // The unpublish is reported as done with its version, while the delete is listed
                // as not done; the step text differs by whether a failure was recorded.
                return new MutationOutcome.Partial(
                    [
                        new MutationStep(
                            UnpublishedNotDeletedStep,
                            new MutationReceipt(
                                ContentOperation.Unpublish,
                                deleted,
                                new UndoAvailability.Unavailable(
                                    "A half-completed delete is not reversible by replay."),
                                ContentfulEditableContent.AssetRevision(unpublished),
                                isConfirmed: true)),
                    ],
                    [
                        new MutationStep(
                            outcome.Failure is null
                                ? ChangedAfterUnpublishStep
                                : FailedAfterUnpublishStep + " " + outcome.Failure.Message,
                            null),
                    ],
                    stoppedBy: null);
        }

        // Deleted outright: a space keeps no recoverable copy of a deleted asset.
        return new MutationOutcome.Succeeded(
            new MutationReceipt(
                ContentOperation.Delete,
                deleted,
                undo: new UndoAvailability.Unavailable(NoRecoverableCopyReason),
                newRevision: null,
                isConfirmed: true,
                warnings: permanent ? null : new[] { RecoverableRequestWarning }));
    }

    // Contentful spaces keep their assets without folders, so an upload that names one is refused.
    public const string FolderRefusal =
        "This store keeps its media without folders: an upload names no folder.";
    internal const string NoRecoverableCopyReason =
        "A Contentful space keeps no recoverable copy of a deleted asset; archive an asset to keep it recoverable.";
    internal const string StillProcessingRefusal =
        "The space is still processing the asset's file; try again in a moment. Nothing was deleted.";
    internal const string UnpublishedNotDeletedStep = "The asset was unpublished.";
    internal const string ChangedAfterUnpublishStep =
        "The asset was not deleted: it changed in the space while it was being deleted, so it was kept as an unpublished draft. Review it, then delete it again or publish it.";
    internal const string FailedAfterUnpublishStep =
        "The asset was not deleted: the delete did not complete after the asset was unpublished, so it was kept as an unpublished draft. Review it, then delete it again or publish it.";
    internal const string RecoverableRequestWarning =
        "This store has no recycle bin; the asset was deleted outright.";
}
