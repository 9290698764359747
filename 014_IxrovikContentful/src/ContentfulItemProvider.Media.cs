using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider
{
    /// <summary>
    /// Records a new asset, before its bytes are attached, as a pending node under the media root.
    /// Its sys id is the item id's 32-digit compact form, so the id maps back to the same item.
    /// </summary>
    internal void RegisterPendingAsset(ActingSubject actor, Guid itemId, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        EnsureWritable();
        // The write is refused here, before any record exists, when the acting identity may not write.
        CaptureSubjectForWrite(actor);
        var snapshot = _snapshot ?? throw new InvalidOperationException("Contentful snapshot is not loaded.");
        if (snapshot.GetNode(itemId) is not null)
        {
            throw new InvalidOperationException($"Contentful item {itemId} already exists.");
        }

        var assetSysId = itemId.ToString("N");
        MutateProjection(() => snapshot.AddPendingAssetNode(itemId, name, assetSysId));
        // Kept, so the item id resolves to its sys id until the space lists the asset.
        IssuedIds?.Issue(StoreIdForIds, ContentfulIssuedIdKind.Asset, assetSysId);
    }

    /// <summary>
    /// Drops a pending asset whose upload committed nothing; an asset that already holds a binary
    /// stays.
    /// </summary>
    internal void DiscardPendingAsset(Guid itemId)
    {
        if (_snapshot?.GetNode(itemId) is not { AssetSysId: not null, Asset: null })
        {
            return;
        }

        _acceptedAssetWrites.TryRemove(itemId, out _);
        MutateProjection(() => _snapshot?.RemoveNode(itemId));
    }

    /// <summary>
    /// The asset's version as the space holds it now, read fresh; null when the item is no asset of
    /// this space or the space no longer holds it.
    /// </summary>
    internal async Task<int?> CurrentAssetVersionAsync(ActingSubject actor, Guid itemId, CancellationToken ct)
    {
        if (_gateway is null)
        {
            return null;
        }

        await AdmitAsync(actor, [itemId], ct).ConfigureAwait(false);
        var assetSysId = _snapshot?.ResolveAssetSysId(itemId) ?? AssetSysIdOf(itemId, null);
        if (assetSysId is null)
        {
            return null;
        }

        return await _gateway.TryGetAssetVersionAsync(
                assetSysId, ct, new CmaCallContext(actor).ForFencingRead())
            .ConfigureAwait(false);
    }

    /// <summary>Whether the bytes of the blob are held: retained from an upload, or served by the space.</summary>
    internal bool AssetBlobExists(Guid blobId) =>
        _pendingAssetBinaries.ContainsKey(blobId) || _snapshot?.GetBlob(blobId) is not null;

    /// <summary>
    /// The blob's bytes: the retained copy of an upload still in flight, else the file the space
    /// serves; null when neither holds it.
    /// </summary>
    internal Stream? OpenAssetBlob(Guid blobId)
    {
        if (_pendingAssetBinaries.TryGetValue(blobId, out var pending))
        {
            return pending.OpenRead();
        }

        if (_snapshot?.GetBlob(blobId) is not { } blob || string.IsNullOrWhiteSpace(blob.Url))
        {
            return null;
        }

        var data = _assetFiles.Read(blob.Url);
        return data is null ? null : new MemoryStream(data, writable: false);
    }

    /// <summary>Whether an upload or replace of the asset has not settled yet.</summary>
    internal bool HasMediaWriteInProgress(Guid itemId) =>
        _assetSagas.TryGetValue(itemId, out var saga) && !saga.IsCompleted;

    /// <summary>
    /// Deletes an asset by the fenced step: with a fence, only at that version. A deleted asset
    /// leaves the projection; any other outcome records the state the space reported.
    /// </summary>
    internal async Task<ContentfulAssetDeletion> DeleteMediaAsync(
        ActingSubject actor, Guid itemId, int? fence, CancellationToken ct)
    {
        EnsureWritable();
        var gateway = _gateway
            ?? throw new InvalidOperationException("Contentful media writes are not configured.");
        var subject = CaptureSubjectForWrite(actor);
        await AdmitAsync(actor, [itemId], ct).ConfigureAwait(false);
        var snapshot = _snapshot ?? throw new InvalidOperationException("Contentful snapshot is not loaded.");
        var node = snapshot.GetNode(itemId)
            ?? throw new InvalidOperationException($"Item {itemId} is not part of the Contentful projection.");
        if (node.AssetSysId is not { } assetSysId)
        {
            throw new NotSupportedException($"'{node.Path}' is not a Contentful asset node.");
        }

        // A missing or insufficient token is reported before the space is asked anything.
        await _tokenSelector.SelectAsync(subject, CmaOperation.AssetDelete, ct).ConfigureAwait(false);
        var outcome = await ContentfulFencedAssetDelete.DeleteAsync(
                gateway, assetSysId, fence, new CmaCallContext(subject), ct)
            .ConfigureAwait(false);
        if (outcome.Kind == ContentfulAssetDeletionKind.Deleted)
        {
            _acceptedAssetWrites.TryRemove(itemId, out _);
            MutateProjection(() => _snapshot?.RemoveNode(itemId));
        }
        else if (outcome.Current is { } current)
        {
            MutateProjection(() => _snapshot?.SetPublicationState(itemId, current));
        }

        return outcome;
    }
}
