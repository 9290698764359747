/*
 * Drives RenderingsComponentProvider.UndoComponentDatasourceAddAsync against PageStore, a test
 * store that implements the layout readers and the compound layout-and-delete writer.
 * UndoOfAcknowledgedAdd rebuilds what an earlier add leaves behind: the forward request, the
 * layout receipt with the added component and its preimage token, and the datasource creation
 * receipt. The provider reads the editable layout, removes the component, and sends one request
 * that sets the layout and deletes the datasource under the expected page revision. The store's
 * answer then decides whether the undo completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Extensions.Layout;
using Ixrovik.Operations;
using Ixrovik.Tests.ComponentProviders;
using Ixrovik.Tests.Sql;
using Xunit;

namespace Ixrovik.Tests.Operations;

/// <summary>
/// Undoing a component added together with its new datasource: the page layer loses the component
/// and the datasource is deleted in one compound write, and the undo stands only on the store's own
/// acknowledgement that the layer is back at its preimage.
/// </summary>
public class RenderingsDatasourceAddUndoTests
{
    private const string Store = "master";
    /// <summary>
    /// These ids are generated once and shared by PageStore and the undo request, so the ids each
    /// side reports match.
    /// </summary>
    private static readonly Guid PageId = Guid.NewGuid();
    private static readonly Guid ComponentTypeId = Guid.NewGuid();
    private static readonly Guid ParentId = Guid.NewGuid();
    private static readonly Guid ChildId = Guid.NewGuid();
    private static readonly Guid TemplateId = Guid.NewGuid();
    private static readonly Guid ComponentUid = Guid.NewGuid();

    private static ContentEditCoordinate Coordinate(Guid itemId) => new ContentEditCoordinate(new ContentItemAddress(Store, itemId), "en", 1);

    /// <summary>The page store: its final layer holds the added component; the compound delete
    /// writer records what it was asked to write and answers with or without the restored layer.</summary>
    private sealed class PageStore : ILayoutReader, IEditableLayoutReader, IConditionalLayoutLeafDeleteWriter
    {
        /// <summary>
        /// Each test sets this to choose whether the writer's result includes the restored layer.
        /// </summary>
        public bool AcknowledgesRestoredLayer { get; init; }
        /// <summary>
        /// Written holds the last request passed to the writer and stays null until the writer is
        /// called.
        /// </summary>
        public ContentLayoutLeafDeleteRequest Written { get; private set; }

        /// <summary>
        /// These read answers are empty; the layout the tests inspect comes from
        /// GetEditableLayoutAsync.
        /// </summary>
        public LayoutDocument GetLayout(string storeId, Guid itemId, string language, int? version, LayoutKind kind) => new LayoutDocument();
        public Guid? GetDefaultDeviceId(string storeId) => null;

        public Task<ContentEditableLayoutSnapshot> GetEditableLayoutAsync(ContentEditCoordinate coordinate, LayoutKind kind, CancellationToken cancellationToken = default)
        {
            // The snapshot holds one device with the added component on "main" at revision
            // "page-rev-2", the same revision the undo request's layout receipt names.
            var layout = new LayoutDocument(hasDefinition: true) { Kind = kind };
            var device = new DeviceLayout { DeviceId = Guid.NewGuid() };
            device.Renderings.Add(new RenderingLayout(kind) { Uid = ComponentUid, RenderingId = ComponentTypeId, Placeholder = "main" });
            layout.Devices.Add(device);
            return Task.FromResult(new ContentEditableLayoutSnapshot(coordinate, layout, "page-rev-2", null, "store-preimage"));
        }

        public Task<ContentLayoutLeafDeleteResult> SetLayoutAndDeleteLeavesAsync(ContentLayoutLeafDeleteRequest request, CancellationToken cancellationToken = default)
        {
            Written = request;
            // The store expects exactly one delete; Single throws otherwise.
            var delete = request.Deletes.Single().Delete;
            // The receipt reports the datasource as deleted, with a backup holding its header
            // (ChildId, "Hero", TemplateId) and its parent.
            var deleted = new ContentConditionalDeleteReceipt(delete, new ContentConditionalWriteReceipt(delete.Coordinate, null, deleted: true),
                new ContentRootBackup(delete.Coordinate.Item, new ContentItemHeader(ChildId, "Hero", TemplateId), ParentId, Guid.Empty,
                    new Dictionary<Guid, string>(), Array.Empty<ContentRootBackupLocale>()));
            // The restored layer carries the same preimage token the forward add recorded, with
            // hasDefinition false.
            var restored = AcknowledgesRestoredLayer
                ? new ContentLayoutOwnLayerPreimage(request.PageCoordinate, LayoutKind.Final, "own-layer-preimage", hasDefinition: false)
                : null;
            // The result carries the new page revision "page-rev-3", the delete receipt, the
            // optional restored layer and an atomic guarantee.
            return Task.FromResult(new ContentLayoutLeafDeleteResult(
                new ContentConditionalWriteReceipt(request.PageCoordinate, "page-rev-3"), new[] { deleted }, restored, ContentWriteGuarantee.Atomic));
        }

        /// <summary>
        /// Restoring a leaf is not part of this path, so calling it throws.
        /// </summary>
        public Task<ContentConditionalWriteReceipt> RestoreLeafAsync(ContentRootRestoreRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }


    /// <summary>
    /// The descriptor is the Home page in master, "en", version 1, and the payloads reuse the
    /// RenderingsDatasourceAddTests helper.
    /// </summary>
    private static RenderingsComponentProvider Provider(PageStore store) => new RenderingsComponentProvider(
        new ContentItemDescriptor(PageId, "Home", "Home", "/home", Store, "en", 1, Guid.NewGuid(), "Page", Guid.NewGuid(), false),
        store, new SqlDatabaseFixture.TraceLog(), layoutPayloads: new RenderingsDatasourceAddTests.Payloads());

    // The undo request as the forward add's acknowledgement leaves it: the component on "main",
    // its new datasource below the parent, and a final layer that had no definition before.
    private static ComponentDatasourceAddUndoRequest UndoOfAcknowledgedAdd()
    {
        // The forward add started from page revision "page-rev-1", placed the component at index 0
        // of "main", and created ChildId named "Hero" under ParentId, expecting parent revision
        // "parent-rev".
        var forward = new ComponentDatasourceAddRequest(Coordinate(PageId), LayoutKind.Final, "page-rev-1", ComponentTypeId, ComponentUid.ToString(), "main", 0,
            new ComponentDatasourceCreateParticipant(new ContentTemplateRootCreateRequest(Coordinate(ParentId), TemplateId, ChildId, "Hero"), "parent-rev"));
        // The datasource string is the child id in braces, matching the DataSourceItem reference.
        var component = new ComponentData
        {
            Id = ComponentUid.ToString(),
            Placeholder = "main",
            LayoutKind = LayoutKind.Final,
            RenderingItem = new ContentItemReference { Id = ComponentTypeId, StoreId = Store },
            RenderingDefinition = new ComponentPresentationData { Datasource = "{" + ChildId + "}" },
            DataSourceItem = new ContentItemReference { Id = ChildId, StoreId = Store, Language = "en", Version = 1, ParentId = ParentId, TemplateId = TemplateId, Name = "Hero" }
        };
        // The layout receipt records the page at "page-rev-2" after the add, together with the
        // own-layer preimage token.
        var layout = new ComponentDatasourceLayoutReceipt(
            new ComponentLayoutWriteResult(new ContentConditionalWriteReceipt(Coordinate(PageId), "page-rev-2"), LayoutKind.Final, null, component, "own-layer-preimage"),
            0, 1, false);
        // The creation receipt records the child's and the parent's coordinates and revisions,
        // plus the template and the name.
        var creation = new ComponentDatasourceCreationReceipt(
            new ContentCreationReceipt(Coordinate(ChildId), Coordinate(ParentId), "child-rev"),
            new ComponentDatasourceParentReceipt(Coordinate(ParentId), "parent-rev"), TemplateId, "Hero");
        return new ComponentDatasourceAddUndoRequest(forward, layout, creation);
    }

    [Fact]
    public async Task Undo_takes_the_component_out_and_deletes_the_created_datasource_in_one_write()
    {
        var store = new PageStore { AcknowledgesRestoredLayer = true };

        var result = await Provider(store).UndoComponentDatasourceAddAsync(UndoOfAcknowledgedAdd());

        // In the written layout, the sole device no longer holds the component.
        Assert.Empty(store.Written.Layout.Devices.Single().Renderings);
        Assert.Equal(Coordinate(ChildId), store.Written.Deletes.Single().Delete.Coordinate);
        // The compound write is conditioned on "page-rev-2", the revision the add left, not on
        // "page-rev-1".
        Assert.Equal("page-rev-2", store.Written.ExpectedPageRevision);
        // The result takes its preimage from the store's acknowledgement.
        Assert.Equal("own-layer-preimage", result.RestoredLayer.OpaquePreimage);
        Assert.False(result.RestoredLayer.HasDefinition);
    }

    [Fact]
    public async Task Undo_the_store_did_not_acknowledge_as_restored_is_not_completed_from_the_request()
    {
        var store = new PageStore { AcknowledgesRestoredLayer = false };

        // Without the store's acknowledgement, the provider throws ArgumentException for its
        // "result" parameter instead of filling in the restored layer from the request's own
        // preimage.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => Provider(store).UndoComponentDatasourceAddAsync(UndoOfAcknowledgedAdd()));

        // The write was already sent before the refusal, so the refusal concerns the store's
        // answer, not a skipped write.
        Assert.NotNull(store.Written);
        Assert.Equal("result", refused.ParamName);
    }
}
