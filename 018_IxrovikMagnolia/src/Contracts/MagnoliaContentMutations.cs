/*
 * Carries out structure writes on a Magnolia site (create, copy, move, positioned move, rename and
 * delete) plus the replay of their undo. Each write first checks what it can without a round trip
 * (names, store, coordinate), then resolves a parent through ParentAsync or a fenced target
 * through FencedAsync, sends one connector write through _writes as _reader.User, and turns the
 * answer into a MutationOutcome. Move, positioned move and rename all funnel into RelocateAsync;
 * create and copy share MadeAsync to bind the new node. Receipts carry a formatted
 * MagnoliaStructurePayload that ReplayAsync reads back to move, delete or re-import. After a
 * write, the successful paths and ReplayAsync drop cached nodes or subtrees in _reads so later
 * reads see the change.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The structure of a Magnolia site: creating, copying, moving, renaming and deleting its items,
/// each one connector write as the acting person's own linked Magnolia user, fenced by the item's
/// revision. A structure write's receipt carries a <see cref="MagnoliaStructurePayload"/>, from
/// which its undo moves the item back, deletes what it made, or puts back what it removed.
/// </summary>
internal sealed class MagnoliaContentMutations : IContentMutations
{
    /// <summary>The name a node takes when nothing is left of the name asked for.</summary>
    public const string FallbackName = "untitled";

    /// <summary>
    /// Suffix appended to refusal messages, so every refusal tells the caller the site was left as
    /// it was.
    /// </summary>
    private const string NothingChanged = "Nothing was changed.";

    /// <summary>
    /// Shared by NotOfferedAsync, which answers each operation the connector has no command for.
    /// </summary>
    private const string NotOffered = "Magnolia's connector offers no such change of an item. " + NothingChanged;

    /// <summary>
    /// Shared reads: the schema, roots, identities and node cache; writes clear cache entries here
    /// after they change the site.
    /// </summary>
    private readonly MagnoliaStoreReads _reads;
    /// <summary>
    /// The mount's reader: its User is the Magnolia user every write is sent as, and its Reads flag
    /// gates StoreRefusal.
    /// </summary>
    private readonly MountReader _reader;
    /// <summary>
    /// Sends connector writes; RunAsync takes a lane address and item fence, DeleteAsync a lane
    /// address and a fence ordinal.
    /// </summary>
    private readonly MagnoliaWrites _writes;
    private readonly ContentChangeFeed? _changes;

    internal MagnoliaContentMutations(MagnoliaStoreReads reads, MountReader reader, MagnoliaWrites writes, ContentChangeFeed? changes)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writes = writes ?? throw new ArgumentNullException(nameof(writes));
        // Unlike the other three dependencies, the change feed may be null and is not checked.
        _changes = changes;
    }

    /// <summary>The structure changes a Magnolia store makes, each as one connector write.</summary>
    internal static IReadOnlyList<StoreOperationCapability> Declared { get; } = new StoreOperationCapability[]
    {
        new(ContentOperation.Create, OperationGuarantee.Atomic),
        new(ContentOperation.Copy, OperationGuarantee.Atomic),
        new(ContentOperation.Move, OperationGuarantee.Atomic),
        new(ContentOperation.MoveToPosition, OperationGuarantee.Atomic),
        new(ContentOperation.Rename, OperationGuarantee.Atomic),
        new(ContentOperation.Delete, OperationGuarantee.Atomic),
    };

    /// <summary>What Magnolia keeps of a node's name (<see cref="MagnoliaNodeNames"/>).</summary>
    public string ProposeName(string requestedName) => MagnoliaNodeNames.Of(requestedName, FallbackName);

    /// <summary>Magnolia chooses the identity of every copy it makes: there is nothing to report.</summary>
    public IReadOnlyList<ContentCopyIdentity> CopiesMadeBy(MutationReceipt receipt)
    {
        // The receipt is still required non-null, even though the answer never depends on it.
        ArgumentNullException.ThrowIfNull(receipt);
        return Array.Empty<ContentCopyIdentity>();
    }

    public async Task<MutationOutcome> CreateAsync(ContentCreation request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The cheap refusals (a chosen id, initial field values, a name Magnolia would alter) come
        // before any read, so they cost no connector round trip.
        if (request.RequestedItemId is not null)
            return Refuse(MutationOutcome.RejectionKind.Applicability, "Magnolia chooses the identity of every node it makes; create the item without one. " + NothingChanged);
        if (request.InitialContent is { TouchedFields.Count: > 0 })
            return Refuse(MutationOutcome.RejectionKind.Applicability, "Magnolia makes a node empty; create the item, then save its fields. " + NothingChanged);
        if (NameRefusal(request.Name) is { } badName)
            return badName;

        // Resolves either a workspace root or a writable tree item or folder; any refusal is
        // returned unchanged.
        var (parent, refusal) = await ParentAsync(request.Parent, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
            return refusal;

        // The plan depends on the schema, the parent's workspace and the parent node's kind, which
        // is null when the parent is a workspace root.
        var (plan, planRefusal) = MagnoliaCreation.Of(_reads.Schema, parent!.Workspace, parent.Node?.Kind, request.TypeKey);
        if (plan is null)
            return Refuse(MutationOutcome.RejectionKind.Structural, planRefusal + " " + NothingChanged);

        // Under a workspace root the fence is null and the lane is the root's own address; under a
        // node, the lane is the node and the fence its current item token.
        var sent = await _writes.RunAsync(parent.Lane, parent.Fence, "create",
            new CreateRequest(parent.Workspace, parent.Uuid, request.Name, plan.PrimaryType, plan.Template, null),
            _reader.User, null, cancellationToken).ConfigureAwait(false);
        // MadeAsync reports failures against the parent coordinate, since no new coordinate exists
        // yet.
        return await MadeAsync(sent, parent.Workspace, request.Parent, ContentOperation.Create, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MutationOutcome> CopyAsync(ContentCopy request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A per-item copy is refused because Magnolia copies a node whole and picks every copy's
        // identity itself.
        if (request.IsPerItem)
            return Refuse(MutationOutcome.RejectionKind.Applicability, "Magnolia copies a node whole and chooses the copies' identities. " + NothingChanged);
        if (NameRefusal(request.Name) is { } badName)
            return badName;

        // The source is read before the parent, so a vanished source is reported even when the
        // parent is also bad.
        var source = await ItemAsync(request.Source, cancellationToken).ConfigureAwait(false);
        if (source is null)
            return Refuse(MutationOutcome.RejectionKind.Structural, "The item to copy no longer exists in Magnolia, or your Magnolia user may not read it. " + NothingChanged);
        var (parent, refusal) = await ParentAsync(request.Parent, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
            return refusal;
        // Workspace names compare ordinally; a copy across workspaces is refused before anything
        // is sent.
        if (!string.Equals(parent!.Workspace, source.Workspace, StringComparison.Ordinal))
            return Refuse(MutationOutcome.RejectionKind.Structural, "Magnolia copies an item only within its own workspace. " + NothingChanged);

        // The parent's fence goes into the expectation list when it has one; under a workspace
        // root the list is empty, so the copy is unfenced.
        var sent = await _writes.RunAsync(parent.Lane, parent.Fence, "copy",
            new CopyRequest(source.Workspace, source.Address.Uuid, parent.Uuid, request.Name, request.Position, request.IncludeDescendants,
                parent.Fence is { } fence ? [fence.ToString()] : []),
            _reader.User, null, cancellationToken).ConfigureAwait(false);
        return await MadeAsync(sent, parent.Workspace, request.Parent, ContentOperation.Copy, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MutationOutcome> MoveAsync(ContentMove request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null NewName keeps the current name; only a given name is checked against what
        // Magnolia would keep.
        if (request.NewName is { } newName && NameRefusal(newName) is { } badName)
            return badName;
        // Move passes no position, positioned move passes no name, and rename passes no parent;
        // RelocateAsync sends only what each supplies.
        return await RelocateAsync(request.Target, request.ExpectedRevision, request.NewParent, request.NewName, null,
            ContentOperation.Move, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MutationOutcome> MoveToPositionAsync(ContentPositionedMove request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return await RelocateAsync(request.Target, request.ExpectedRevision, request.NewParent, null, request.Position,
            ContentOperation.MoveToPosition, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MutationOutcome> RenameAsync(ContentRename request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (NameRefusal(request.NewName) is { } badName)
            return badName;
        return await RelocateAsync(request.Target, request.ExpectedRevision, null, request.NewName, null,
            ContentOperation.Rename, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MutationOutcome> DeleteAsync(ContentDeletion request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // FencedAsync guarantees on success that node and fence are set and that the expected
        // revision still matches the item.
        var (node, fence, refusal) = await FencedAsync(request.Target, request.ExpectedRevision, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
            return refusal;
        // Delete needs the remove right specifically; missing access data counts as no right.
        if (node!.Record.Access?.Remove != true)
            return Refuse(MutationOutcome.RejectionKind.Authorization, "Your Magnolia user may not delete this item. " + NothingChanged);

        // Delete fences on the fence's ordinal for the lane, while the request's expectation list
        // carries the full token.
        var sent = await _writes.DeleteAsync(node.Address, fence!.Ordinal, "delete",
            new DeleteRequest(node.Workspace, node.Address.Uuid, [fence.ToString()]), _reader.User, cancellationToken).ConfigureAwait(false);
        // A non-answer maps to a refusal or conflict against the requested target; the true flag
        // is passed through to MagnoliaWriteAnswers.
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
            return MagnoliaWriteAnswers.Of(sent, request.Target, ContentOperation.Delete, "item", true);

        // Both the node and its cached subtree are dropped, since the whole subtree is gone from
        // the site.
        _reads.ForgetNodes([node.Id]);
        _reads.ForgetSubtrees([node.Id]);
        // Magnolia exports what it removed; the export is what the undo imports back.
        var removed = answered.Answer.Export?.FirstOrDefault(export =>
            string.Equals(export.Uuid, node.Address.Uuid, StringComparison.OrdinalIgnoreCase));
        // The exported record is matched by uuid ignoring case; undo is offered only when it names
        // both a parent and data, fenced on the revision the delete was asked under, because the
        // item has no newer revision.
        var undo = removed is { Parent: { } parent, Data: { } data }
            ? (UndoAvailability)new UndoAvailability.Available(request.ExpectedRevision.Value)
            : new UndoAvailability.Unavailable("Magnolia did not export the deleted item, so it cannot be put back from here.");
        // The payload keeps the parent, position and data needed to import the subtree back; it is
        // null exactly when undo is unavailable.
        var payload = removed is { Parent: { } removedParent, Data: { } removedData }
            ? MagnoliaStructurePayload.Restoring(node.Workspace, node.Address.Uuid,
                new MagnoliaStructurePayload.Removed(removedParent, removed.Position, removedData)).Format()
            : null;
        // No new revision: the deleted item has none.
        return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Delete, request.Target, undo, null, payload, true));
    }

    public Task<MutationOutcome> RestoreAsync(ContentRestore request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Magnolia has no recycle bin, so a restore is refused outright; the deletion's own undo
        // is the way back.
        return Task.FromResult<MutationOutcome>(Refuse(MutationOutcome.RejectionKind.Applicability,
            "Magnolia keeps no recycle bin for a deleted item; undo the deletion instead. " + NothingChanged));
    }

    /// <summary>
    /// These operations share the Applicability refusal that the connector offers no such change.
    /// </summary>
    public Task<MutationOutcome> CreateFromBranchAsync(ContentBranchCreation request, CancellationToken cancellationToken = default) => NotOfferedAsync();

    public Task<MutationOutcome> AddVersionAsync(ContentVersionCreation request, CancellationToken cancellationToken = default) => NotOfferedAsync();

    public Task<MutationOutcome> RemoveVersionAsync(ContentVersionRemoval request, CancellationToken cancellationToken = default) => NotOfferedAsync();

    public Task<MutationOutcome> ChangeTypeAsync(ContentTypeChange request, CancellationToken cancellationToken = default) => NotOfferedAsync();

    public Task<MutationOutcome> LockAsync(ContentRef version, CancellationToken cancellationToken = default) => NotOfferedAsync();

    public Task<MutationOutcome> UnlockAsync(ContentRef version, CancellationToken cancellationToken = default) => NotOfferedAsync();

    public Task<MutationOutcome> ImportAsync(ContentImport request, CancellationToken cancellationToken = default) => NotOfferedAsync();

    public Task<MutationOutcome> SetThumbnailAsync(ContentThumbnailChange request, CancellationToken cancellationToken = default) => NotOfferedAsync();

    public Task<MutationOutcome> LinkTypeDefaultsAsync(ContentTypeDefaultsLink request, CancellationToken cancellationToken = default) => NotOfferedAsync();

    /// <summary>
    /// The undo of a structure write: the item moved back to where it stood, what a copy made
    /// deleted, what a deletion removed imported back, each fenced by the receipt's revision.
    /// </summary>
    internal async Task<MutationOutcome> ReplayAsync(MutationReceipt receipt, MagnoliaStructurePayload payload, CancellationToken cancellationToken)
    {
        // Replays a receipt made by this class: the payload says which undo to run and which node
        // it applies to.
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(payload);
        // The receipt's first touched coordinate is the one whose cache entries are dropped and
        // whose undo receipt is returned.
        var target = receipt.Touched[0];
        // The payload's uuid must be in hyphenated "D" form; any other form throws here.
        var node = NodeAddress.Of(payload.Workspace, Guid.ParseExact(payload.Uuid, "D"));
        // When the receipt's new revision does not parse as a Magnolia item revision, the fence is
        // null and the replayed write is sent unfenced with an empty expectation list.
        var fence = MagnoliaItemRevision.TryParse(receipt.NewRevision, out var revision) ? revision.Item : null;
        MutationSendResult<MutationAnswer> sent;
        switch (payload.Undo)
        {
            // A move undo without its MoveBack data falls through to the default refusal.
            case MagnoliaStructurePayload.MoveUndo when payload.Move is { } back:
                sent = await _writes.RunAsync(node, fence, "move",
                    new MoveRequest(node.Workspace, node.Uuid, back.Parent, back.Name, back.Position,
                        fence is null ? [] : [fence.ToString()]),
                    _reader.User, null, cancellationToken).ConfigureAwait(false);
                break;
            // Undoing a create and undoing a copy both delete the node made; without a fence the
            // ordinal is 0.
            case MagnoliaStructurePayload.DeleteUndo:
            case MagnoliaStructurePayload.UncopyUndo:
                sent = await _writes.DeleteAsync(node, fence?.Ordinal ?? 0, "delete",
                    new DeleteRequest(node.Workspace, node.Uuid, fence is null ? [] : [fence.ToString()]),
                    _reader.User, cancellationToken).ConfigureAwait(false);
                break;
            // Imports the exported subtree back under its old parent at its old position, with no
            // lane fence and no expectations, since the item no longer exists to fence on.
            case MagnoliaStructurePayload.RestoreUndo when payload.Restore is { } removed:
                sent = await _writes.RunAsync(node, null, "import",
                    new ImportRequest(node.Workspace, removed.Parent, removed.Data, removed.Position, []),
                    _reader.User, null, cancellationToken).ConfigureAwait(false);
                break;
            // Any other undo kind, or a kind missing its payload data, is refused without sending
            // anything.
            default:
                return Refuse(MutationOutcome.RejectionKind.Applicability, "This receipt's undo is not one Magnolia's connector replays. " + NothingChanged);
        }

        // The cache is cleared once the write has returned, whether or not it was answered.
        _reads.ForgetNodes([target.ItemId]);
        _reads.ForgetSubtrees([target.ItemId]);
        // The undo's own receipt offers no further undo.
        return sent is MutationSendResult<MutationAnswer>.Answered
            ? new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Undo, target,
                new UndoAvailability.Unavailable("The undo of a structure change is not itself undone from here."), null, null, true))
            : MagnoliaWriteAnswers.Of(sent, target, ContentOperation.Undo, "item", true);
    }

    /// <summary>A move, a rename, or both, of <paramref name="target"/> under its fence.</summary>
    private async Task<MutationOutcome> RelocateAsync(ContentRef target, RevisionToken expected, ContentRef? newParent, string? newName,
        int? position, ContentOperation operation, CancellationToken cancellationToken)
    {
        // The target must still hold the expected revision and be writable; otherwise the refusal
        // or conflict is returned as is.
        var (node, fence, refusal) = await FencedAsync(target, expected, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
            return refusal;

        // A null parent uuid leaves the item under its current parent in the move request.
        string? parentUuid = null;
        if (newParent is not null)
        {
            var (parent, parentRefusal) = await ParentAsync(newParent, cancellationToken).ConfigureAwait(false);
            if (parentRefusal is not null)
                return parentRefusal;
            // Workspace names compare ordinally; a move across workspaces is refused before
            // anything is sent.
            if (!string.Equals(parent!.Workspace, node!.Workspace, StringComparison.Ordinal))
                return Refuse(MutationOutcome.RejectionKind.Structural, "Magnolia moves an item only within its own workspace. " + NothingChanged);
            // A workspace root parent has no node, so this check only runs for node parents. The
            // trailing slash keeps siblings apart: moving /a/b under /a/b/c is refused, while
            // moving it under /a/bc is allowed.
            if (parent.Node is { } under && (under.Address.Equals(node.Address) || under.Path.StartsWith(node.Path + "/", StringComparison.Ordinal)))
                return Refuse(MutationOutcome.RejectionKind.Structural, "An item cannot be moved under itself or below itself. " + NothingChanged);
            parentUuid = parent.Uuid;
        }

        // FencedAsync returned without refusal, so node and fence are both set here.
        var sent = await _writes.RunAsync(node!.Address, fence, "move",
            new MoveRequest(node.Workspace, node.Address.Uuid, parentUuid, newName, position, [fence!.ToString()]),
            _reader.User, null, cancellationToken).ConfigureAwait(false);
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
            return MagnoliaWriteAnswers.Of(sent, target, operation, "item", true);

        // Both the node and its subtree are forgotten, since a move or rename changes every
        // descendant's path.
        _reads.ForgetNodes([node.Id]);
        _reads.ForgetSubtrees([node.Id]);
        // Only pages read a composition revision from the answer.
        var after = MagnoliaItemRevision.Of(answered.Answer, node.Address, node.Kind == MagnoliaNodeKind.Page);
        // The undo puts the item back where it stood: its parent, its name, and (for a positioned
        // move) its place among its siblings.
        var back = new MagnoliaStructurePayload.MoveBack(
            newParent is null ? null : node.Record.Parent,
            newName is null ? null : node.Name,
            null,
            null);
        // The undo is fenced on the revision after the change; if the answer names none, undo is
        // refused instead of sent unfenced.
        var undo = after is null
            ? (UndoAvailability)new UndoAvailability.Unavailable("Magnolia confirmed the change without naming the item's new revision, so its undo cannot be fenced.")
            : new UndoAvailability.Available(after.ToToken().Value);
        return new MutationOutcome.Succeeded(new MutationReceipt(operation, target, undo, after?.ToToken(),
            MagnoliaStructurePayload.MovingBack(node.Workspace, node.Address.Uuid, back).Format(), true));
    }

    /// <summary>The answer to a write that made one node: its new coordinate and revision, or the refusal.</summary>
    private async Task<MutationOutcome> MadeAsync(MutationSendResult<MutationAnswer> sent, string workspace, ContentRef parent,
        ContentOperation operation, CancellationToken cancellationToken)
    {
        // Failures are reported against the parent coordinate, with false passed through to
        // MagnoliaWriteAnswers.
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
            return MagnoliaWriteAnswers.Of(sent, parent, operation, "item", false);
        // The answer's uuid is joined to the workspace as "workspace:uuid" to form the new node's
        // address; when it is missing or unparsable the write still succeeded, so the receipt
        // reports success without undo and asks for a reload.
        if (answered.Answer.Uuid is not { } uuid || !NodeAddress.TryParse(workspace + ":" + uuid, out var made))
            return new MutationOutcome.Succeeded(new MutationReceipt(operation, parent,
                new UndoAvailability.Unavailable("Magnolia confirmed the change without naming the node it made, so it cannot be undone from here."),
                null, null, true, ["Magnolia confirmed the change without naming the node it made: reload to see it."]));

        // Binding ignores the caller's token, so a cancellation arriving after the write cannot
        // leave an already-made node unbound.
        var bound = await _reads.Identities.BindAsync([made], CancellationToken.None).ConfigureAwait(false);
        // A node that gets no identity is still reported as made, but with no coordinate it cannot
        // be undone.
        if (!bound.TryGetValue(made, out var id))
            return new MutationOutcome.Succeeded(new MutationReceipt(operation, parent,
                new UndoAvailability.Unavailable("The node Magnolia made has no identity Ixrovik shows, so it cannot be undone from here."),
                null, null, true, ["The node Magnolia made has no identity Ixrovik shows: reload to see it."]));

        // Forgetting the parent's subtree lets the next listing include the new child.
        _reads.ForgetSubtrees([parent.ItemId]);
        // The new coordinate keeps the parent's store and locale, is unversioned, and carries the
        // node address as its native id.
        var coordinate = new ContentRef(parent.StoreId, id, parent.Locale, VersionSelector.Unversioned, made.ToString());
        // Nodes made in the website workspace are treated as pages when reading the revision.
        var revision = MagnoliaItemRevision.Of(answered.Answer, made, workspace == NodeAddress.Website);
        return new MutationOutcome.Succeeded(new MutationReceipt(operation, coordinate,
            revision is null
                ? new UndoAvailability.Unavailable("Magnolia confirmed the change without naming the new node's revision, so its undo cannot be fenced.")
                : new UndoAvailability.Available(revision.ToToken().Value),
            revision?.ToToken(),
            MagnoliaStructurePayload.Deleting(workspace, made.Uuid).Format(), true));
    }

    /// <summary>A parent a node is made or moved under: a node of the site, or the root of one of its workspaces.</summary>
    private sealed record Parent(string Workspace, string Uuid, NodeAddress Lane, MagnoliaNode? Node, ItemToken? Fence);

    /// <summary>The parent <paramref name="reference"/> names, or the refusal.</summary>
    private async Task<(Parent? Parent, MutationOutcome? Refusal)> ParentAsync(ContentRef reference, CancellationToken cancellationToken)
    {
        // Coordinate checks (exact, this store, a linked person) come before any read.
        if (StoreRefusal(reference) is { } refused)
            return (null, refused);
        // A workspace root is no node to read: its workspace's root record is read instead.
        if (_reads.Roots.WorkspaceOf(reference.ItemId) is { } workspace)
        {
            var root = await _reads.WorkspaceRootAsync(_reader, workspace, cancellationToken).ConfigureAwait(false);
            if (root is null)
                return (null, Refuse(MutationOutcome.RejectionKind.Authorization, "Your Magnolia user may not read this workspace. " + NothingChanged));
            // Creating or moving at the top of a workspace needs write access on the root itself;
            // missing access data counts as none.
            if (root.Access?.Write != true)
                return (null, Refuse(MutationOutcome.RejectionKind.Authorization, "Your Magnolia user may not write at the top of this workspace. " + NothingChanged));
            // Root parents carry no node and no fence, so writes under them go unfenced.
            return (new Parent(workspace, root.Uuid, NodeAddress.Of(workspace, reference.ItemId), null, null), null);
        }

        var node = await ItemAsync(reference, cancellationToken).ConfigureAwait(false);
        // Only a tree item or a folder can be a parent; an unreadable node gives the same
        // structural refusal.
        if (node is null || !node.IsTreeItem && node.Kind != MagnoliaNodeKind.Folder)
            return (null, Refuse(MutationOutcome.RejectionKind.Structural, "The parent is no item of this Magnolia site that your Magnolia user may read. " + NothingChanged));
        if (node.Record.Access?.Write != true)
            return (null, Refuse(MutationOutcome.RejectionKind.Authorization, "Your Magnolia user may not write under this item. " + NothingChanged));
        // The fence is the parent's current item token, or null when its record yields no
        // revision.
        return (new Parent(node.Workspace, node.Address.Uuid, node.Address, node, MagnoliaItemRevision.Of(node.Record)?.Item), null);
    }

    /// <summary>The item <paramref name="target"/> names, read as it now stands, with its fence; or the refusal.</summary>
    private async Task<(MagnoliaNode? Node, ItemToken? Fence, MutationOutcome? Refusal)> FencedAsync(ContentRef target, RevisionToken expected,
        CancellationToken cancellationToken)
    {
        if (StoreRefusal(target) is { } refused)
            return (null, null, refused);
        // Workspace roots are never moved, renamed or deleted.
        if (_reads.Roots.IsRoot(target.ItemId))
            return (null, null, Refuse(MutationOutcome.RejectionKind.Structural, "A workspace of the Magnolia site is not moved, renamed or deleted. " + NothingChanged));
        // An expected token that does not parse as a Magnolia revision is refused before any read.
        if (!MagnoliaItemRevision.TryParse(expected, out var revision))
            return (null, null, new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem));

        // The node is re-read fresh, so the fence is checked against the site's current record.
        var node = await ItemAsync(target, cancellationToken).ConfigureAwait(false);
        if (node is null)
            return (null, null, Refuse(MutationOutcome.RejectionKind.Structural, "This item no longer exists in Magnolia, or your Magnolia user may not read it. " + NothingChanged));
        // A revision issued for another node is reported as not issued for this item rather than
        // as a change.
        if (!revision.Names(node.Address))
            return (null, null, new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem));
        // The fence is the revision the item holds now; a stale revision is a conflict, answered
        // with the current one.
        if (MagnoliaItemRevision.Of(node.Record) is not { } current
            || !string.Equals(current.Item.Own, revision.Item.Own, StringComparison.Ordinal))
            return (null, null, new MutationOutcome.Conflict(MagnoliaItemRevision.Of(node.Record)?.ToToken(), ContentRevisionConflictKind.Changed));
        // Write access is checked after the fence, so a stale revision is reported as a conflict
        // even when the user also lacks access.
        if (node.Record.Access?.Write != true)
            return (null, null, Refuse(MutationOutcome.RejectionKind.Authorization, "Your Magnolia user may not change this item. " + NothingChanged));
        // Returns the current item token, which matches the expected one in its own part.
        return (node, current.Item, null);
    }

    /// <summary>The node <paramref name="reference"/> names, read fresh.</summary>
    private async Task<MagnoliaNode?> ItemAsync(ContentRef reference, CancellationToken cancellationToken)
    {
        // Resolves the item id and locale to a node, then re-reads it by address; a null at either
        // step means the item is gone or unreadable.
        var node = await _reads.ItemAsync(_reader, reference.ItemId, reference.Locale, cancellationToken).ConfigureAwait(false);
        return node is null ? null : await _reads.FreshAsync(_reader, node.Address, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Why a coordinate is not this mount's to change, or null.</summary>
    private MutationOutcome? StoreRefusal(ContentRef reference)
    {
        // A moving coordinate (one that does not pin an exact item) is refused; changes must name
        // the coordinate a view answered with.
        if (reference.IsMoving)
            return Refuse(MutationOutcome.RejectionKind.Validation, "A change names an exact coordinate; reload and change the item the view answered with. " + NothingChanged);
        if (!StringComparer.Ordinal.Equals(reference.StoreId, _reads.StoreId))
            return Refuse(MutationOutcome.RejectionKind.Structural, "This coordinate does not belong to this Magnolia mount. " + NothingChanged);
        // Without a linked Magnolia user for the acting person, nothing is read or written.
        if (!_reader.Reads)
            return Refuse(MutationOutcome.RejectionKind.Authorization, MagnoliaEditableContent.NoPersonReason + " " + NothingChanged);
        return null;
    }

    /// <summary>Why Magnolia would not keep <paramref name="name"/> as it is, or null.</summary>
    private MutationOutcome? NameRefusal(string name) =>
        string.Equals(ProposeName(name), name, StringComparison.Ordinal)
            ? null
            : Refuse(MutationOutcome.RejectionKind.Validation,
                $"Magnolia does not keep the name '{name}' as it is; it would keep '{ProposeName(name)}'. {NothingChanged}");

    /// <summary>
    /// An already completed task, since nothing is sent for these operations.
    /// </summary>
    private static Task<MutationOutcome> NotOfferedAsync() =>
        Task.FromResult<MutationOutcome>(Refuse(MutationOutcome.RejectionKind.Applicability, NotOffered));

    /// <summary>
    /// Every refusal in this class goes through MagnoliaWriteAnswers.Refuse, so all of them share
    /// one outcome shape.
    /// </summary>
    private static MutationOutcome Refuse(MutationOutcome.RejectionKind kind, string message) => MagnoliaWriteAnswers.Refuse(kind, message);
}
