using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful;

/// <summary>
/// The version-fenced asset deletion logic shared by media and the
/// composition device: each is an asset, and each is removed by the same fenced
/// step. A version mismatch is reported as a conflict rather than deleted, and
/// a published asset is unpublished and re-read before its draft is deleted.
/// </summary>
internal static class ContentfulFencedAssetDelete
{
    public static async Task<ContentfulAssetDeletion> DeleteAsync(
        ICmaGateway gateway,
        string assetSysId,
        int? fence,
        CmaCallContext context,
        CancellationToken ct,
        Func<CancellationToken, Task>? refuseBeforeChange = null)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        // State reads use the fencing-read form of the context; the version
        // checks below are what fence the changes.
        var fencing = context.ForFencingRead();
        var state = await gateway
            .GetAssetStateAsync(assetSysId, ct, fencing)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"Contentful asset {assetSysId} is no longer in the space.");
        // No fence means delete whatever version is current; with a fence, a mismatch returns a
        // conflict and leaves the asset as it is.
        if (fence is { } requested && state.Version != requested)
        {
            return ContentfulAssetDeletion.Conflict(state);
        }

        // The last point to refuse with nothing changed; after this, unpublish or delete may
        // already have happened.
        if (refuseBeforeChange is not null)
        {
            await refuseBeforeChange(ct).ConfigureAwait(false);
        }

        if (state.PublishedVersion is null)
        {
            await gateway
                .DeleteDraftAssetAsync(assetSysId, state.Version, ct, context)
                .ConfigureAwait(false);
            return ContentfulAssetDeletion.Deleted;
        }

        var unpublished = await gateway
            .UnpublishAssetAsync(assetSysId, state.Version, ct, context)
            .ConfigureAwait(false);
        // Once unpublished, every failure, cancellation included, is reported as a stop after
        // unpublish rather than thrown, so the caller learns the asset is left unpublished.
        try
        {
            ct.ThrowIfCancellationRequested();
            var current = await gateway.GetAssetStateAsync(assetSysId, ct, fencing)
                .ConfigureAwait(false);
            if (current is null)
            {
                // The asset is already gone.
                return ContentfulAssetDeletion.Deleted;
            }

            // Unpublishing bumps the version by exactly one; for example version 7 becomes 8. Any
            // other number means a concurrent change, so deletion stops.
            var expectedVersion = state.Version + 1;
            if (unpublished.Version != expectedVersion
                || current.Version != expectedVersion
                || current.PublishedVersion is not null)
            {
                return ContentfulAssetDeletion.StoppedAfterUnpublish(
                    unpublished.Version,
                    current,
                    null);
            }

            await gateway.DeleteDraftAssetAsync(
                    assetSysId,
                    current.Version,
                    ct,
                    context)
                .ConfigureAwait(false);
            return ContentfulAssetDeletion.Deleted;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The unpublish response's own state is used because no later read is known to have
            // succeeded.
            return ContentfulAssetDeletion.StoppedAfterUnpublish(
                unpublished.Version,
                unpublished.SysState ?? new CmaSysState(
                    unpublished.Version,
                    null,
                    null,
                    null),
                exception);
        }
    }
}
