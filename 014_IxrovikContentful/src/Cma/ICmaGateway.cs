/*
 * Declares the management-API calls the program makes, and only the entry read, replace, create
 * and unconditional delete and the four asset-upload steps have no body. Every other member has a
 * default, so a gateway gains a capability by overriding it. Most defaults throw
 * NotSupportedException, three return null, and TryGetProcessedAssetAsync and
 * DeleteDraftAssetAsync fall back to other members. The upload steps chain by value:
 * UploadBinaryAsync yields the upload ID that CreateAssetAsync takes, CreateAssetAsync returns the
 * version that ProcessAssetAsync takes, and TryGetAssetUrlAsync returns null until processing is
 * ready.
 */
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// A caller must expect NotSupportedException from any member with a throwing default unless the
/// concrete gateway overrides it; catching it lets a caller fall back instead of failing.
/// </summary>
public interface ICmaGateway
{
    Task<CmaEntry> GetEntryAsync(string entryId, CancellationToken ct = default,
        CmaCallContext? context = null);

    /// <summary>
    /// The version is the entry version the caller expects, as in the other versioned writes here;
    /// a following write should take its version from the returned entry, not from the input.
    /// </summary>
    Task<CmaEntry> PutEntryAsync(string entryId, int version, JsonObject fields,
        CancellationToken ct = default, CmaCallContext? context = null);

    /// <summary>Partially updates an entry from one ordered operation array.</summary>
    Task<CmaEntry> PatchEntryAsync(string entryId, int version, JsonArray operations,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not patch entries.");

    /// <summary>Creates an entry with client-generated ID.</summary>
    Task<CmaEntry> CreateEntryAsync(string entryId, string contentTypeId,
        JsonObject fields, CancellationToken ct = default, CmaCallContext? context = null);

    /// <summary>Deletes an entry (204 No Content). Conditional deletion uses
    /// <see cref="DeleteEntryAsync(string, int, CancellationToken, CmaCallContext?)"/>.</summary>
    Task DeleteEntryAsync(string entryId, CancellationToken ct = default,
        CmaCallContext? context = null);

    /// <summary>Conditionally deletes an entry at the expected version.</summary>
    Task DeleteEntryAsync(string entryId, int version, CancellationToken ct = default,
        CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not support conditional entry deletion.");

    /// <summary>Uploads asset binary, returns an opaque upload ID.</summary>
    Task<string> UploadBinaryAsync(Stream stream, long length,
        CancellationToken ct = default, CmaCallContext? context = null);

    /// <summary>Creates an unpublished asset draft, returns the asset version.</summary>
    Task<int> CreateAssetAsync(string assetId, string title, string fileName,
        string contentType, string uploadId, string locale,
        CancellationToken ct = default, CmaCallContext? context = null);

    /// <summary>Kicks off asset processing (202 Accepted).</summary>
    Task ProcessAssetAsync(string assetId, string locale, int version,
        CancellationToken ct = default, CmaCallContext? context = null);

    /// <summary>Returns the processed asset URL, or null if processing is not ready.</summary>
    Task<string?> TryGetAssetUrlAsync(string assetId, string locale,
        CancellationToken ct = default, CmaCallContext? context = null);

    /// <summary>Publishes an entry at the already-verified draft version.</summary>
    Task<CmaEntry> PublishEntryAsync(string entryId, int version,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException();

    /// <summary>Unpublishes an entry without a version precondition.</summary>
    Task<CmaEntry> UnpublishEntryAsync(string entryId,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException();

    /// <summary>Unpublishes an entry at the expected version.</summary>
    Task<CmaEntry> UnpublishEntryAsync(string entryId, int version,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not support conditional entry unpublish.");

    /// <summary>Archives an entry at the already-verified version.</summary>
    Task<CmaEntry> ArchiveEntryAsync(string entryId, int version,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException();

    /// <summary>Reverses one archive at the given version.</summary>
    Task<CmaEntry> UnarchiveEntryAsync(string entryId, int version,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException();

    /// <summary>
    /// These four asset moves take the expected version and return the updated asset, whose Version
    /// a follow-up move needs; their defaults throw without a message. Unlike entries, assets have
    /// only a versioned unpublish.
    /// </summary>
    Task<CmaAsset> PublishAssetAsync(string assetId, int version,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException();

    Task<CmaAsset> UnpublishAssetAsync(string assetId, int version,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException();

    Task<CmaAsset> ArchiveAssetAsync(string assetId, int version,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException();

    Task<CmaAsset> UnarchiveAssetAsync(string assetId, int version,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException();

    /// <summary>
    /// Deletes an asset with no version check; its throwing default also makes
    /// DeleteDraftAssetAsync throw on a gateway that overrides neither.
    /// </summary>
    Task DeleteAssetAsync(string assetId, CancellationToken ct = default,
        CmaCallContext? context = null)
        => throw new NotSupportedException();

    /// <summary>
    /// The default drops version and forwards to DeleteAssetAsync, so a gateway that overrides only
    /// DeleteAssetAsync deletes the draft whatever its version; override this member for the
    /// version to count.
    /// </summary>
    Task DeleteDraftAssetAsync(string assetId, int version, CancellationToken ct = default,
        CmaCallContext? context = null)
        => DeleteAssetAsync(assetId, ct, context);

    /// <summary>
    /// Takes the same values as CreateAssetAsync plus the expected version, and like creation
    /// returns an int version.
    /// </summary>
    Task<int> UpdateAssetFileAsync(string assetId, string title, string fileName,
        string contentType, string uploadId, string locale, int version,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException();

    /// <summary>Reads one asset's processed URL plus its CMA version. The default reads
    /// the URL only and reports no version.</summary>
    Task<(string? Url, int? Version)> TryGetProcessedAssetAsync(string assetId,
        string locale, CancellationToken ct = default, CmaCallContext? context = null)
    {
        // The default body is not itself async; it returns the local function's task, so a failure
        // from TryGetAssetUrlAsync, even one thrown before its first await, reaches the caller
        // through that task.
        return Read();

        async Task<(string? Url, int? Version)> Read()
        {
            // Nothing after the await needs the caller's synchronization context, so the
            // continuation does not resume on it.
            var url = await TryGetAssetUrlAsync(assetId, locale, ct, context).ConfigureAwait(false);
            // Version is always null on this path even when Url is set, so a null Version here
            // means not reported; TryGetAssetVersionAsync likewise defaults to null.
            return (url, null);
        }
    }

    /// <summary>Reads an asset's current version. Gateways that cannot read assets
    /// return null.</summary>
    Task<int?> TryGetAssetVersionAsync(string assetId, CancellationToken ct = default,
        CmaCallContext? context = null)
        => Task.FromResult<int?>(null);

    /// <summary>
    /// The asset's <c>sys.state</c> as a full GET reports it (<see cref="CmaSysState"/>).
    /// <c>null</c> where the state cannot be read.
    /// </summary>
    Task<CmaSysState?> GetAssetStateAsync(string assetId, CancellationToken ct = default,
        CmaCallContext? context = null)
        => Task.FromResult<CmaSysState?>(null);

    /// <summary>Reads a full asset envelope.</summary>
    Task<CmaAsset> GetAssetAsync(string assetId, CancellationToken ct = default,
        CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not read single assets.");

    /// <summary>Updates asset non-file content with optimistic concurrency.</summary>
    Task<CmaAsset> PutAssetAsync(string assetId, int version, JsonObject fields,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not write asset fields.");

    /// <summary>Creates the tag when absent and reports whether this call created it.</summary>
    Task<bool> EnsureTagAsync(string tagId, string name, CancellationToken ct = default,
        CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not keep tags.");

    /// <summary>Replaces an asset's tag set while preserving every other field.</summary>
    Task<CmaAsset> PutAssetTagsAsync(string assetId, int version, JsonObject fields,
        IReadOnlyList<string> tagIds, CancellationToken ct = default,
        CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not tag assets.");

    /// <summary>
    /// The returned record's IsPending tells whether the new action's Status reads "scheduled".
    /// </summary>
    Task<CmaScheduledAction> CreateScheduledActionAsync(string entryId,
        CmaScheduledActionKind action, DateTimeOffset scheduledFor,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not support scheduled actions.");

    /// <summary>
    /// Filtering the list on IsPending separates actions still scheduled from those with any other
    /// Status, such as "canceled".
    /// </summary>
    Task<IReadOnlyList<CmaScheduledAction>> GetScheduledActionsAsync(string entryId,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not support scheduled actions.");

    /// <summary>
    /// Cancels by action ID alone, with no version, even though each record carries one.
    /// </summary>
    Task<CmaScheduledAction> CancelScheduledActionAsync(string actionId,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not support scheduled actions.");

    /// <summary>
    /// Returns null by default rather than throwing, so null means the gateway cannot read editor
    /// interfaces, which is distinct from an empty list.
    /// </summary>
    Task<IReadOnlyList<CmaEditorInterface>?> GetEditorInterfacesAsync(
        CancellationToken ct = default, CmaCallContext? context = null)
        => Task.FromResult<IReadOnlyList<CmaEditorInterface>?>(null);

    /// <summary>
    /// The read arrives already checked: CmaDocumentRead's constructor admits only a collection
    /// from its fixed list and rejects a blank id or an id without a collection. For collection
    /// "entries", id "abc" and parameter limit=1 its ToString gives "entries/abc?limit=1"; for a
    /// null collection it gives "space".
    /// </summary>
    Task<JsonObject> ReadDocumentAsync(CmaDocumentRead read, CancellationToken ct = default,
        CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not serve management document reads.");

    /// <summary>
    /// The result is a nullable bool, so a caller has true, false and null to handle; the default
    /// throws instead of returning null.
    /// </summary>
    Task<bool?> SpaceAdministratorAsync(CancellationToken ct = default,
        CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not read space memberships.");

    /// <summary>
    /// The four comment members all throw by default; update and delete take the comment's expected
    /// version, while list and create take none.
    /// </summary>
    Task<CmaCommentListing> GetEntryCommentsAsync(string entryId, CancellationToken ct = default,
        CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not serve entry comments.");

    Task<CmaCommentCreateResult> CreateEntryCommentAsync(CmaCommentCreate comment,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not serve entry comments.");

    /// <summary>
    /// Body and status are both required, so changing only the status still means passing the body.
    /// </summary>
    Task<CmaCommentWriteResult> UpdateEntryCommentAsync(string entryId, string commentId,
        int version, CmaCommentDocument body, CmaCommentStatus status,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not serve entry comments.");

    Task<CmaCommentWriteResult> DeleteEntryCommentAsync(string entryId, string commentId,
        int version, CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not serve entry comments.");

    Task<CmaSpaceUserRead> GetSpaceUserAsync(string userId,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not serve space users.");

    /// <summary>
    /// Paging is by offset: skip counts the snapshots passed over and limit caps the page, so the
    /// third page of 20 is skip 40, limit 20.
    /// </summary>
    Task<CmaEntrySnapshotPage> GetEntrySnapshotsAsync(string entryId, int skip, int limit,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not read entry snapshots.");

    /// <summary>
    /// Reads one snapshot by its ID within the entry, such as an ID taken from a page that
    /// GetEntrySnapshotsAsync returned.
    /// </summary>
    Task<CmaEntrySnapshot> GetEntrySnapshotAsync(string entryId, string snapshotId,
        CancellationToken ct = default, CmaCallContext? context = null)
        => throw new NotSupportedException("The gateway does not read entry snapshots.");
}
