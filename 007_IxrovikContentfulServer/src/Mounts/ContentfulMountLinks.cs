using System.Data.Common;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// Overlays linked-account credential acquisition with the Contentful mount's
/// space, environment, and mount-revision guard. A linked token is bound to
/// the exact connected mount environment, so a space or environment swap
/// cannot be followed by a write with a token stored for another one.
/// </summary>
internal static class ContentfulMountLinks
{
    /// <summary>
    /// Links a linked-account CMA token for the connected Contentful mount.
    /// The expected mount revision and store id must match the connected
    /// mount, and the stored token is bound to that exact space and environment.
    /// </summary>
    /// <param name="cmsUserId">The Contentful user id, recorded as the link identity.</param>
    internal static Task<LinkedCmsTokenRecord> LinkForMountAsync(
        this ILinkedCmsTokenVault vault,
        string mountKey,
        int expectedMountRevision,
        string expectedStoreId,
        Guid subjectId,
        string token,
        string? cmsUserId,
        string? cmsUserEmail,
        LinkedAccountOrigin origin,
        CancellationToken cancellationToken = default)
        => vault.LinkGuardedAsync(
            subjectId,
            "contentful",
            Guard(mountKey, expectedMountRevision, expectedStoreId),
            token,
            cmsUserId,
            cmsUserEmail,
            origin,
            cancellationToken);

    /// <summary>
    /// Unlinks a specific Contentful mount's credential row through the same
    /// mount-revision and store-id guard used by the link flow.
    /// </summary>
    internal static Task<bool> UnlinkForMountAsync(
        this ILinkedCmsTokenVault vault,
        LinkedCmsTokenRecord link,
        string mountKey,
        int expectedMountRevision,
        string expectedStoreId,
        CancellationToken cancellationToken = default)
        => vault.UnlinkGuardedAsync(
            link,
            Guard(mountKey, expectedMountRevision, expectedStoreId),
            cancellationToken);

    internal static LinkScopeGuard Guard(string mountKey, int expectedMountRevision, string expectedStoreId)
        => new(async (connection, transaction, cancellationToken) =>
        {
            var identity = Ixrovik.Integrations.Mounts.MountIdentity.Of("contentful", mountKey);
            // The binding is read under the lock inside the vault's transaction, so the mount
            // cannot change between this check and the token write.
            var binding = await ContentMountStorage.ReadBindingLockedAsync(connection, transaction, identity, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The Contentful mount is no longer connected.");
            // Both the revision and the store id must match; a matching revision with a swapped
            // space or environment is still refused.
            if (binding.MountRevision != expectedMountRevision || !string.Equals(binding.StoreId, expectedStoreId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The Contentful mount changed before the credential operation.");
            }

            // The scope comes from the settings read under the lock, tying the token to the
            // environment connected at commit time.
            return ContentfulMountCodec.LinkScopeOf(binding.SettingsJson);
        });
}
