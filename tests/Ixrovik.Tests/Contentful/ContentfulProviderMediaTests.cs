/*
 * Drives the media side of the item provider against a fake management gateway. It covers
 * registering and discarding a pending asset in the space snapshot, the version-fenced delete with
 * its conflict and unpublish paths, the media listing, the following of notified changes, and the
 * undo notice of a delete. Provider wires a fresh empty snapshot and a Space into each provider,
 * and hands the snapshot back so a test can inspect nodes. Space answers the gateway calls through
 * a DispatchProxy from its own mutable state and records each draft delete. A test sets the space
 * up before a call and reads Deleted afterwards.
 */
using System.Reflection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Extensions.Query;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixrovik.Tests.Contentful;

/// <summary>
/// How the provider keeps a new asset, deletes one by its version fence, lists its space, follows the
/// changes the space notifies it of, and what it says an undo of a delete loses.
/// </summary>
public class ContentfulProviderMediaTests
{
    /// <summary>
    /// The acting person passed to every provider call in these tests.
    /// </summary>
    internal static readonly ActingSubject Editor = new(ActingSubjectKind.Person, "p1", "editor");

    /// <summary>
    /// The store id derived from the same binding values as the provider's options. The change
    /// notices and references below carry it, and a reference naming another store gets no undo
    /// notice.
    /// </summary>
    internal static readonly string StoreId = new ContentfulStoreBinding("space1", "master", "master").StoreId;

    [Fact]
    public void APendingAssetIsNamedByItsItemIdAndDiscardedWhenNothingWasCommitted()
    {
        using var provider = Provider(new Space(), out var snapshot);
        var itemId = Guid.NewGuid();

        // The item starts as a pending asset with nothing committed.
        provider.RegisterPendingAsset(Editor, itemId, "Logo");

        var node = snapshot.GetNode(itemId)!;
        // The sys id is the item id's compact form, so the space's id maps back to the same item.
        Assert.Equal(itemId.ToString("N"), node.AssetSysId);
        Assert.Equal(itemId, ContentfulIds.Asset(node.AssetSysId!));
        Assert.Contains(itemId, snapshot.GetMediaItemIds());
        // Registering the same item id twice is refused.
        Assert.Throws<InvalidOperationException>(() => provider.RegisterPendingAsset(Editor, itemId, "Logo"));
        // A pending asset is not counted as a media write in progress, and blob queries for ids
        // that were never registered answer false and null.
        Assert.False(provider.HasMediaWriteInProgress(itemId));
        Assert.False(provider.AssetBlobExists(Guid.NewGuid()));
        Assert.Null(provider.OpenAssetBlob(Guid.NewGuid()));

        // With nothing committed, discarding removes the node from the snapshot.
        provider.DiscardPendingAsset(itemId);
        Assert.Null(snapshot.GetNode(itemId));
    }

    [Fact]
    public async Task AFencedDeleteRemovesOnlyTheVersionItWasFencedAt()
    {
        // The space holds version 3, so fence 3 is current and fence 2 is stale.
        var space = new Space { Version = 3 };
        using var provider = Provider(space, out var snapshot);
        var itemId = Guid.NewGuid();
        provider.RegisterPendingAsset(Editor, itemId, "Logo");

        // A stale fence is a conflict that carries the version the space holds, and nothing is deleted.
        var stale = await provider.DeleteMediaAsync(Editor, itemId, fence: 2, CancellationToken.None);
        Assert.Equal(ContentfulAssetDeletionKind.Conflict, stale.Kind);
        Assert.Equal(3, stale.Current!.Version);
        Assert.Empty(space.Deleted);
        Assert.NotNull(snapshot.GetNode(itemId));

        // The matching fence deletes the draft at that version. The delete is recorded as the
        // compact sys id paired with 3, and the node leaves the snapshot.
        var deleted = await provider.DeleteMediaAsync(Editor, itemId, fence: 3, CancellationToken.None);
        Assert.Equal(ContentfulAssetDeletionKind.Deleted, deleted.Kind);
        Assert.Equal([(itemId.ToString("N"), 3)], space.Deleted);
        Assert.Null(snapshot.GetNode(itemId));

        // A published asset is unpublished first; a change seen after the unpublish stops the delete.
        var published = Guid.NewGuid();
        provider.RegisterPendingAsset(Editor, published, "Banner");
        space.Published = 2;
        space.ChangedAfterUnpublish = true;
        // Trace: the space still holds version 3. The unpublish raises it to 4 and reports 4, then
        // the simulated change moves it to 5. The delete therefore stops, reports
        // UnpublishedVersion 4, records no delete and keeps the node. A null fence means no
        // version was given by the caller.
        var stopped = await provider.DeleteMediaAsync(Editor, published, fence: null, CancellationToken.None);
        Assert.Equal(ContentfulAssetDeletionKind.StoppedAfterUnpublish, stopped.Kind);
        Assert.Equal(4, stopped.UnpublishedVersion);
        Assert.NotNull(snapshot.GetNode(published));
    }

    [Fact]
    public async Task TheDeleteRefusesWhatIsNoAssetAndAMountThatCannotWrite()
    {
        using var provider = Provider(new Space(), out _);
        // The content root is a structural projection item, not an asset.
        await Assert.ThrowsAsync<NotSupportedException>(
            () => provider.DeleteMediaAsync(Editor, ContentfulIds.Root, null, CancellationToken.None));

        // Built without a snapshot, this provider refuses to register an asset and serves no
        // listing, although its gateway is the same kind of fake.
        using var unloaded = new ContentfulItemProvider(Options(), NullLogger.Instance, cmaGateway: new Space().Gateway());
        Assert.Throws<InvalidOperationException>(() => unloaded.RegisterPendingAsset(Editor, Guid.NewGuid(), "Logo"));
        Assert.False(unloaded.ServesListing(Editor, ContentfulIds.MediaRoot));
    }

    [Fact]
    public async Task TheListingServesTheMediaRootAndTheRootWithTheirOwnKinds()
    {
        using var provider = Provider(new Space(), out _);
        var itemId = Guid.NewGuid();
        provider.RegisterPendingAsset(Editor, itemId, "Logo");

        // Once a snapshot is loaded, both the media root and the content root are served.
        Assert.True(provider.ServesListing(Editor, ContentfulIds.MediaRoot));
        Assert.True(provider.ServesListing(Editor, ContentfulIds.Root));
        // The media root offers the file kinds, the root the space's content types, any other scope none.
        Assert.Equal(ContentfulAssetKinds.All.Select(kind => kind.Id), provider.EntryTypesBelow(ContentfulIds.MediaRoot).Types.Select(kind => kind.Id));
        Assert.Empty(provider.EntryTypesBelow(ContentfulIds.Root).Types);
        Assert.Empty(provider.EntryTypesBelow(ContentfulIds.BlocksRoot).Types);

        // Take 10 leaves room for more rows, so the single row shows that the registered asset is
        // the whole media listing.
        var media = await provider.QueryEntriesAsync(Editor,
            new ContentQueryRequest { ScopeId = ContentfulIds.MediaRoot, Take = 10 }, CancellationToken.None);
        var row = Assert.Single(media.Rows);
        Assert.Equal(itemId, row.Id);
        // A file not yet typed is listed as a plain binary.
        Assert.Equal("application/octet-stream", row.File.MimeType);
    }

    [Fact]
    public async Task ANotifiedDeleteWithdrawsAKnownAssetAndAnnouncesItOnlyWhenAsked()
    {
        using var provider = Provider(new Space(), out var snapshot);
        // Each announcement is recorded as the item id and whether the item is gone.
        var announced = new List<(Guid ItemId, bool Gone)>();
        using var subscription = provider.SubscribeShownChanges((itemId, gone) => announced.Add((itemId, gone)));
        var kept = Guid.NewGuid();
        var removed = Guid.NewGuid();
        provider.RegisterPendingAsset(Editor, kept, "Kept");
        provider.RegisterPendingAsset(Editor, removed, "Removed");

        // A change of an asset the store never knew is passed over.
        await provider.FollowNotifiedChangesAsync([Change(Guid.NewGuid(), InboundChangeKind.Deleted)], announce: true);
        Assert.Empty(announced);

        // With announce false, the asset is withdrawn from the snapshot but the subscriber hears
        // nothing.
        await provider.FollowNotifiedChangesAsync([Change(kept, InboundChangeKind.Deleted)], announce: false);
        Assert.Null(snapshot.GetNode(kept));
        Assert.Empty(announced);

        // An archive is handled like a delete: the asset is withdrawn and announced as gone.
        await provider.FollowNotifiedChangesAsync([Change(removed, InboundChangeKind.Archived)], announce: true);
        Assert.Null(snapshot.GetNode(removed));
        Assert.Equal([(removed, true)], announced);
    }

    [Fact]
    public async Task TheUndoNoticeOfADeleteNamesWhatAnAssetLoses()
    {
        using var provider = Provider(new Space(), out _);
        var itemId = Guid.NewGuid();
        provider.RegisterPendingAsset(Editor, itemId, "Logo");

        // A registered asset in this store reports that no recoverable copy exists, so an undo
        // could not bring its content back.
        Assert.Equal(ContentfulContentMedia.NoRecoverableCopyReason,
            await provider.DeletionUndoNoticeAsync(Editor, Reference(StoreId, itemId)));
        // The same item id under another store id gets no notice from this provider.
        Assert.Null(await provider.DeletionUndoNoticeAsync(Editor, Reference("contentful:other/master", itemId)));
        // A structural item loses nothing an undo could bring back.
        Assert.Null(await provider.DeletionUndoNoticeAsync(Editor, Reference(StoreId, ContentfulIds.MediaRoot)));
    }

    internal static ContentRef Reference(string storeId, Guid itemId) =>
        new(storeId, itemId, "en-US", VersionSelector.Unversioned);

    /// <summary>
    /// The resource id is the compact form of the item id, which matches how pending assets are
    /// named. The three middle values are null.
    /// </summary>
    private static InboundChange Change(Guid itemId, InboundChangeKind kind) =>
        new(StoreId, "asset", itemId.ToString("N"), itemId, kind, null, null, null, "delivery-" + itemId.ToString("N"));

    /// <summary>
    /// Gives only a space id and a management token; StoreId above is built for the same space.
    /// </summary>
    private static ContentfulOptions Options() => new() { SpaceId = "space1", ManagementToken = "cma-token" };

    internal static ContentfulItemProvider Provider(Space space, out ContentfulSpaceSnapshot snapshot)
    {
        var options = Options();
        // The snapshot starts empty, so a test sees only the assets it registers.
        snapshot = ContentfulSpaceSnapshot.Empty(options);
        return new ContentfulItemProvider(options, NullLogger.Instance, snapshot, space.Gateway());
    }

    /// <summary>
    /// The asset states a space answers the fenced delete with: its version, its published version,
    /// and whether it changes right after an unpublish.
    /// </summary>
    internal sealed class Space
    {
        /// <summary>
        /// Starts at 1. The fenced-delete test raises it to 3, and the unpublish answer moves it
        /// further.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>
        /// Null means not published; GetAssetStateAsync hands this back as the published version.
        /// </summary>
        public int? Published { get; set; }

        public bool ChangedAfterUnpublish { get; set; }

        /// <summary>
        /// Each draft delete the provider sent, as the asset id and the version passed with it.
        /// </summary>
        public List<(string AssetId, int Version)> Deleted { get; } = [];

        public ICmaGateway Gateway()
        {
            // DispatchProxy.Create builds an ICmaGateway whose calls all land in Answers.Invoke.
            // The Space is attached after creation because the proxy is made without constructor
            // arguments.
            var gateway = DispatchProxy.Create<ICmaGateway, Answers>();
            ((Answers)(object)gateway).Space = this;
            return gateway;
        }

        /// <summary>
        /// Dispatches on the method name alone and reads arguments only for the delete. Each answer
        /// is a completed task of the type the caller awaits. Any method not listed throws
        /// NotSupportedException, so a call the provider was not expected to make surfaces as an
        /// error.
        /// </summary>
        internal object? Answer(string method, object?[] args)
        {
            switch (method)
            {
                case nameof(ICmaGateway.TryGetAssetVersionAsync):
                    return Task.FromResult<int?>(Version);
                case nameof(ICmaGateway.GetAssetStateAsync):
                    return Task.FromResult<CmaSysState?>(new CmaSysState(Version, Published));
                case nameof(ICmaGateway.DeleteDraftAssetAsync):
                    Deleted.Add(((string)args[0]!, (int)args[1]!));
                    return Task.CompletedTask;
                case nameof(ICmaGateway.UnpublishAssetAsync):
                    // Unpublishing raises the version and clears the published version. The
                    // returned asset carries the raised value.
                    Version++;
                    Published = null;
                    var unpublished = Version;
                    // Simulates another write landing right after the unpublish, which leaves the
                    // space one version ahead of what was returned.
                    if (ChangedAfterUnpublish)
                    {
                        Version++;
                    }

                    return Task.FromResult(new CmaAsset(unpublished, new System.Text.Json.Nodes.JsonObject()));
                default:
                    throw new NotSupportedException(method + " is not answered by this space.");
            }
        }
    }

    internal class Answers : DispatchProxy
    {
        /// <summary>
        /// Set by Gateway right after the proxy is created.
        /// </summary>
        internal Space Space { get; set; } = null!;

        /// <summary>
        /// Hands each interface call to the Space by name, and turns null arguments into an empty
        /// array.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            Space.Answer(targetMethod!.Name, args ?? []);
    }
}
