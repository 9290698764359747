/*
 * Declares nested data shapes and small helpers for the partial ContentfulItemProvider: records
 * for slot preimages, copy planning, archived nodes and creation fields, a disposable subscription
 * handle, and a pending asset binary backed by a file path. These types hold data or wrap one
 * resource each and share no state with one another.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;

namespace Ixrovik.Contentful;

/// <summary>The Contentful content source.</summary>
public sealed partial class ContentfulItemProvider :
    IContentfulMediaUploadStatement,
    IContentfulPublishingStatement,
    IDisposable,
    IContentfulHierarchyReadStatement,
    IContentfulHierarchyWriteStatement,
    IContentfulCreationStatement,
    IContentfulLocalesStatement,
    IContentfulLayoutReadStatement,
    IContentfulLayoutWriteStatement,
    IContentfulCurrentEntries
{
    // SlotPreimageV1 is the JSON envelope of a slot's store-tagged preimage.

    private sealed record SlotPreimageV1(string Store, Guid Item, string Entry, string? Locale, Dictionary<string, JsonNode?> Cells);

    internal sealed record DecodedSlotPreimage(bool Legacy, string PageLocale, IReadOnlyList<SlotPreimageCell> Cells);

    private sealed record CopyNode(Guid ItemId, string EntryId, CdaContentType Type, CmaEntry Pair, string Name, int Depth, int Order);

    private sealed record PlannedCopy(Guid SourceItemId, Guid CopyId, CdaContentType Type, int Depth, string Name,
        ContentEditCoordinate Parent, JsonObject Fields, JsonObject? Stated);

    private sealed record ArchivedNode(bool IsAsset, string SysId, int Version, ContentfulSpaceSnapshot.Node Node);

    private sealed class ChangeSubscription : IDisposable
    {
        private long _id;
        private ContentfulItemProvider? _owner;

        public ChangeSubscription(ContentfulItemProvider owner, long id)
        {
            _owner = owner;
            _id = id;
        }

        /// <summary>
        /// Interlocked.Exchange clears the owner atomically, so only the first Dispose call, even
        /// under concurrent calls, reaches OnChangeSubscriptionDisposed with the id; every later
        /// call sees null and does nothing.
        /// </summary>
        public void Dispose() =>
            Interlocked.Exchange(ref _owner, null)?.OnChangeSubscriptionDisposed(_id);
    }

    private sealed class PendingAssetBinary
    {
        public PendingAssetBinary(Guid itemId, Guid blobId, string path, long length)
        {
            ItemId = itemId;
            BlobId = blobId;
            Path = path;
            Length = length;
        }

        public Guid ItemId { get; }
        public Guid BlobId { get; }
        public string Path { get; }
        public long Length { get; }

        /// <summary>
        /// Each call opens a new asynchronous, sequential-scan stream with an 81920-byte buffer
        /// that the caller must dispose; sharing read, write and delete lets other handles use or
        /// remove the file while this stream is open.
        /// </summary>
        public Stream OpenRead() => new FileStream(Path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 81920,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        /// <summary>
        /// Any exception from File.Delete is swallowed, so a failed delete leaves the file on disk
        /// with no error raised.
        /// </summary>
        public void TryDelete()
        {
            try
            {
                File.Delete(Path);
            }
            catch
            {
            }
        }
    }

    private sealed partial record CreationFields(JsonObject Fields,
        List<(Guid Id, string Kind, string Locale)> LocalValues,
        int SortOrder, CdaContentTypeField? NameField, CdaContentTypeField ParentField);
}
