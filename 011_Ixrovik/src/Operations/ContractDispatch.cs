using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Structure;
using Ixrovik.Naming;

namespace Ixrovik.Operations;

/// <summary>
/// Whether a call was answered from a contract backend, and how.
///
/// <para>
/// <b>Handled</b> means the call belonged to a contract store.
/// <b>Not handled</b> means it did not belong to any contract store and
/// takes the editor's normal route, untouched.
/// </para>
/// </summary>
public sealed class ContractDispatchResult
{
    private ContractDispatchResult(bool handled, string error)
    {
        Handled = handled;
        Error = error;
    }

    /// <summary>Whether the call belonged to a contract store.</summary>
    public bool Handled { get; }

    /// <summary>
    /// Why the store refused, or <c>null</c> if it succeeded (or if
    /// <see cref="Handled"/> is false).
    /// </summary>
    public string? Error { get; }

    /// <summary>The call was answered and the store accepted it.</summary>
    public static ContractDispatchResult Ok() => new(true, null);

    /// <summary>The call was answered and the store refused it.</summary>
    public static ContractDispatchResult Failed(string error)
    {
        // Failed is always handled, so an empty reason would look like success to callers that
        // test Error for null.
        if (string.IsNullOrWhiteSpace(error))
            throw new ArgumentException("A refusal says why.", nameof(error));
        return new ContractDispatchResult(true, error);
    }

    /// <summary>The call did not belong to a contract store.</summary>
    public static ContractDispatchResult NotHandled { get; } = new(false, null);
}

/// <summary>
/// A bulk copy, resolved but not yet executed.
/// </summary>
public sealed class ContractMultiCopyPlan
{
    /// <summary>
    /// Both the copy and the refusal can exist at once: when beyond is true the plan keeps every
    /// resolved input but carries a refusal, so callers must check Refusal before running it.
    /// </summary>
    internal ContractMultiCopyPlan(
        ContentBackend backend,
        ICopyOrderExtension order,
        ContentRef parent,
        IReadOnlyList<ContentRef> sources,
        IReadOnlyList<string> names,
        bool deep,
        int start,
        bool beyond)
    {
        Backend = backend;
        Order = order;
        Parent = parent;
        Sources = sources;
        Names = names;
        Deep = deep;
        Start = start;
        // Start lies past the parent's last child, so the copy is refused before anything is
        // written.
        Refusal = beyond ? "The position is beyond the parent's children; nothing was written." : null;
    }

    /// <summary>
    /// A plan refused while resolving has no backend, order or parent; Parent is null here despite
    /// its type, so readers must check Refusal first.
    /// </summary>
    private ContractMultiCopyPlan(string refusal)
    {
        Backend = null;
        Order = null;
        Parent = null!;
        // Empty lists, not null, so callers can enumerate a refused plan without a guard.
        Sources = Array.Empty<ContentRef>();
        Names = Array.Empty<string>();
        Refusal = refusal;
    }

    internal static ContractMultiCopyPlan Refused(string refusal)
        => new(refusal);

    internal ContentBackend? Backend { get; }
    internal ICopyOrderExtension? Order { get; }
    internal ContentRef Parent { get; }
    internal IReadOnlyList<ContentRef> Sources { get; }
    internal IReadOnlyList<string> Names { get; }
    internal bool Deep { get; }
    internal int Start { get; }

    /// <summary>
    /// Why the copy cannot run, or <c>null</c> if it can.
    /// </summary>
    public string? Refusal { get; }

    /// <summary>The store the copy runs against, or <c>null</c> if refused.</summary>
    public string? BackendId => Backend?.BackendId;
}

/// <summary>
/// The result of a bulk copy against one store.
/// </summary>
public sealed class ContractMultiCopy
{
    internal ContractMultiCopy(string? error, string? incomplete, IReadOnlyList<Guid> copies)
    {
        Error = error;
        Incomplete = incomplete;
        Copies = copies;
    }

    /// <summary>Why the copy was refused.</summary>
    public string? Error { get; }

    /// <summary>Why the copy stopped part-way, or <c>null</c> if it completed.</summary>
    public string? Incomplete { get; }

    /// <summary>The copies, in source order.</summary>
    public IReadOnlyList<Guid> Copies { get; }
}

/// <summary>
/// A bulk delete, resolved but not yet executed.
/// </summary>
public sealed class ContractDeletionPlan
{
    /// <summary>
    /// Targets, Names and Media run in parallel, one entry per target; Covered can hold more items
    /// than Targets because it also lists what the delete takes with it.
    /// </summary>
    internal ContractDeletionPlan(
        ContentBackend backend,
        IReadOnlyList<ContentRef> targets,
        IReadOnlyList<string> names,
        IReadOnlyList<Guid> covered,
        bool permanent,
        IReadOnlyList<bool> media)
    {
        Backend = backend;
        Targets = targets;
        Names = names;
        Covered = covered;
        Permanent = permanent;
        Media = media;
    }

    internal ContentBackend Backend { get; }
    internal IReadOnlyList<ContentRef> Targets { get; }
    internal IReadOnlyList<string> Names { get; }
    internal bool Permanent { get; }

    /// <summary>
    /// Per target, whether it is a media item.
    /// </summary>
    internal IReadOnlyList<bool> Media { get; }

    /// <summary>The targets that are media items, in order.</summary>
    public IReadOnlyList<Guid> DeletingAsMedia =>
        Targets.Where((_, i) => Media[i]).Select(target => target.ItemId).ToList();

    /// <summary>The store the deletion runs against.</summary>
    public string BackendId => Backend.BackendId;

    /// <summary>The targets, in order.</summary>
    public IReadOnlyList<Guid> Deleting => Targets.Select(target => target.ItemId).ToList();

    /// <summary>Every item the deletion covers.</summary>
    public IReadOnlyList<Guid> Covered { get; }
}

/// <summary>
/// The result of a bulk delete against one store.
/// </summary>
public sealed class ContractMultiDeletion
{
    internal ContractMultiDeletion(
        string? error,
        string? incomplete,
        IReadOnlyList<Guid> deleted)
    {
        Error = error;
        Incomplete = incomplete;
        Deleted = deleted;
    }

    /// <summary>Why the deletion was refused.</summary>
    public string? Error { get; }

    /// <summary>Why the deletion stopped part-way, or <c>null</c> if it completed.</summary>
    public string? Incomplete { get; }

    /// <summary>The deleted items, in order.</summary>
    public IReadOnlyList<Guid> Deleted { get; }
}

/// <summary>
/// A bulk placement, resolved but not yet executed.
/// </summary>
public sealed class ContractMultiPlacementPlan
{
    /// <summary>
    /// Arriving runs parallel to Items, one flag per item.
    /// </summary>
    internal ContractMultiPlacementPlan(
        ContentBackend backend,
        ContentRef parent,
        IReadOnlyList<ContentRef> items,
        IReadOnlyList<bool> arriving,
        IReadOnlyList<string> names,
        int index)
    {
        Backend = backend;
        Parent = parent;
        Items = items;
        Arriving = arriving;
        Names = names;
        Index = index;
    }

    internal ContentBackend Backend { get; }
    internal ContentRef Parent { get; }
    internal IReadOnlyList<ContentRef> Items { get; }
    internal IReadOnlyList<bool> Arriving { get; }
    internal IReadOnlyList<string> Names { get; }
    internal int Index { get; }

    /// <summary>The store the placement runs against.</summary>
    public string BackendId => Backend.BackendId;
}

/// <summary>
/// The result of a bulk placement against one store.
/// </summary>
public sealed class ContractMultiPlacement
{
    internal ContractMultiPlacement(
        string? error,
        string? incomplete,
        int receipts,
        IReadOnlyList<Guid> placed)
    {
        Error = error;
        Incomplete = incomplete;
        Receipts = receipts;
        Placed = placed;
    }

    /// <summary>Why a move was refused.</summary>
    public string? Error { get; }

    /// <summary>Why the placement stopped part-way, or <c>null</c> if it completed.</summary>
    public string? Incomplete { get; }

    /// <summary>The number of applied receipts.</summary>
    public int Receipts { get; }

    /// <summary>The placements that were made, in order.</summary>
    public IReadOnlyList<Guid> Placed { get; }
}

/// <summary>
/// Like ContractDispatchResult: NotHandled means the legacy route; a handled result holds either an
/// error or a receipt with its backend id, never both.
/// </summary>
public sealed class ContractPlacement
{
    private ContractPlacement(bool handled, string? error, MutationReceipt? receipt, string? backendId)
    {
        Handled = handled;
        Error = error;
        Receipt = receipt;
        BackendId = backendId;
    }

    public bool Handled { get; }
    public string? Error { get; }
    public MutationReceipt? Receipt { get; }

    /// <summary>The store the placement ran against.</summary>
    public string? BackendId { get; }

    internal static ContractPlacement Placed(MutationReceipt receipt, string backendId)
        => new(true, null, receipt, backendId);

    /// <summary>
    /// A failed placement has no receipt and no backend id.
    /// </summary>
    internal static ContractPlacement Failed(string error)
        => new(true, error, null, null);

    public static ContractPlacement NotHandled { get; } = new(false, null, null, null);
}

/// <summary>
/// The result of detaching clones against one store.
/// </summary>
public sealed class ContractUnclone
{
    public ContractUnclone(string? error, string? incomplete, int detached)
    {
        Error = error;
        Incomplete = incomplete;
        Detached = detached;
    }

    /// <summary>Why the detach was refused.</summary>
    public string? Error { get; }

    /// <summary>Why the detach stopped part-way, or <c>null</c> if it completed.</summary>
    public string? Incomplete { get; }

    /// <summary>The number of items detached.</summary>
    public int Detached { get; }
}

/// <summary>
/// The routing decision for an editing call. Every decision records
/// <em>why</em> it routed the way it did.
/// </summary>
public sealed class EditingRouteDecision
{
    private EditingRouteDecision(EditingRoute route, string reason, string? backendId)
    {
        Route = route;
        Reason = reason;
        BackendId = backendId;
    }

    /// <summary>Which way the call goes.</summary>
    public EditingRoute Route { get; }

    /// <summary>Why -- both ways carry one.</summary>
    public string Reason { get; }

    /// <summary>The backend taken; null when the call stays on the legacy route.</summary>
    public string? BackendId { get; }

    /// <summary>Whether the call takes the contract path.</summary>
    public bool IsContract => Route == EditingRoute.Contract;

    public static EditingRouteDecision Legacy(string reason)
        => new(EditingRoute.Legacy, reason, null);

    /// <summary>
    /// Every contract decision carries the same fixed reason, because reaching it means every check
    /// passed; the backend id must be present so the caller knows which store to call.
    /// </summary>
    public static EditingRouteDecision Contract(string backendId)
        => new(EditingRoute.Contract, $"the store, the operation and every field kind are covered",
            backendId ?? throw new System.ArgumentNullException(nameof(backendId)));

    public override string ToString() => $"{Route}: {Reason}";
}

/// <summary>
/// Decides whether an editing call takes the contract path or the legacy path.
/// </summary>
public static class ContractEditingRoute
{
    /// <summary>
    /// A field write: the operation must be covered, the store must support
    /// it, and every touched field kind must be one the contract carries.
    /// </summary>
    public static EditingRouteDecision Decide(
        ContentBackend? backend,
        ContentOperation operation,
        IEnumerable<ContentFieldKind> fieldKinds = null)
    {
        // The checks run in order and the first miss decides, so the reason recorded is the
        // earliest one that failed.
        if (backend is null)
            return EditingRouteDecision.Legacy("no contract backend is registered for this store");

        // The global coverage list is checked before the store's own capabilities, so an uncovered
        // operation is never reported as missing from the store.
        if (!CoveredOperations.Contains(operation))
            return EditingRouteDecision.Legacy(
                $"the operation is {operation}, which no editing contract covers; it takes the old path in full");

        if (!backend.Capabilities.Supports(operation))
            return EditingRouteDecision.Legacy(
                $"the store declares {operation} structurally absent");

        // A null field-kind list counts as touching no fields, so an operation with no fields can
        // still go to the contract.
        IReadOnlyList<ContentFieldKind> unsupported =
            CoveredFieldKinds.Uncovered((fieldKinds ?? Enumerable.Empty<ContentFieldKind>()).ToList());

        if (unsupported.Count > 0)
            return EditingRouteDecision.Legacy(
                $"the patch touches field kind(s) the contract does not carry: {string.Join(", ", unsupported)}; no field save writes them");

        return EditingRouteDecision.Contract(backend.BackendId);
    }

    /// <summary>
    /// A composition change, on a store that declares any composition operation.
    /// </summary>
    public static EditingRouteDecision DecideComposition(ContentBackend? backend)
    {
        if (backend is null)
            return EditingRouteDecision.Legacy("no contract backend is registered for this store");

        // Without a composition engine the store routes legacy even if its capabilities list
        // composition operations.
        if (backend.Composition is null
            || !CompositionOperations.AnyDeclared(backend.Capabilities))
            return EditingRouteDecision.Legacy("the store declares every composition operation absent");

        return EditingRouteDecision.Contract(backend.BackendId);
    }

    /// <summary>
    /// A structural change on a store that declares the contract's mutation operations.
    /// </summary>
    public static EditingRouteDecision DecideStructural(
        ContentBackend? backend, ContentOperation operation, bool targetHasDescendants = false)
    {
        if (backend is null)
            return EditingRouteDecision.Legacy("no contract backend is registered for this store");

        // Checked against the mutation set, not CoveredOperations, so pilot and composition
        // operations never route here.
        if (!MutationOperations.Contains(operation))
            return EditingRouteDecision.Legacy(
                $"the operation is {operation}, which the structural contract does not cover");

        // A delete whose target has descendants routes to the contract only
        // when the store declares that its delete takes the descendants too.
        if (operation == ContentOperation.Delete && targetHasDescendants
            && !MutationOperations.DeletesDescendants(backend.Capabilities))
            return EditingRouteDecision.Legacy(
                "the delete target has descendants and this store does not declare that its delete takes them with it");

        // The mutation engine must also be wired; absence routes legacy.
        if (backend.Mutations is null || !backend.Capabilities.Supports(operation))
            return EditingRouteDecision.Legacy(
                $"the store declares {operation} structurally absent");

        return EditingRouteDecision.Contract(backend.BackendId);
    }

    /// <summary>
    /// The full decision for a patch: the view must hold a facet for every
    /// touched field, then <see cref="Decide"/> rules on the field kinds.
    /// </summary>
    public static EditingRouteDecision DecideForPatch(
        ContentBackend? backend,
        ContentOperation operation,
        EditingView view,
        FieldPatch patch)
    {
        if (view is null) throw new System.ArgumentNullException(nameof(view));
        if (patch is null) throw new System.ArgumentNullException(nameof(patch));

        // Fields missing from the view are gathered first; view.Field(name).Kind below relies on
        // every touched field being present.
        IReadOnlyList<string> missing = patch.TouchedFields
            .Where(name => view.Field(name) is null).ToList();

        // A patch with even one missing field goes legacy as a whole, so the patch is never split
        // across routes.
        if (missing.Count > 0)
            return EditingRouteDecision.Legacy(
                $"the contract view does not carry the field(s): {string.Join(", ", missing)}; they keep their old route");

        return Decide(backend, operation, patch.TouchedFields.Select(name => view.Field(name).Kind));
    }

    /// <summary>
    /// Whether a field is a content field.
    /// </summary>
    public static bool IsContentField(string fieldName)
        => ContentFieldNames.IsContentField(fieldName);

    /// <summary>
    /// The contract operation an <see cref="EditOperation"/> maps to, or
    /// <c>null</c> if its shape is not one the contract covers.
    /// </summary>
    public static ContentOperation? PilotOperationOf(EditOperation? operation)
    {
        switch (operation)
        {
            // Each case maps only shapes the contract can take in one call; a multi-item move,
            // copy or delete, a positioned move or a remove that also deletes datasources fall
            // through to null and route legacy.
            case EditFieldOperation: return ContentOperation.Save;
            case PublishItemOperation publish:
                // Any verb other than "unpublish", compared ignoring case, counts as publish,
                // including null or an unknown verb.
                return string.Equals(publish.Verb, "unpublish", StringComparison.OrdinalIgnoreCase)
                    ? ContentOperation.Unpublish
                    : ContentOperation.Publish;
            case AddComponentOperation add:
                return add.HasDatasourceCreationIntent
                    ? ContentOperation.CompositionCompoundCreate
                    : ContentOperation.CompositionAdd;
            case MoveComponentsOperation move when move.ComponentIds is { Count: 1 }:
                return ContentOperation.CompositionMove;
            // A remove that also deletes datasources has more than one effect, so it does not map
            // to RemoveComponent.
            case RemoveComponentsOperation remove when remove.DatasourceDeletes is null or { Count: 0 }:
                return ContentOperation.CompositionRemove;
            case PasteComponentsOperation paste when paste.SourceComponentIds is { Count: > 0 }:
                return ContentOperation.CompositionPaste;
            case RenameItemOperation: return ContentOperation.Rename;
            case CreateItemOperation create:
                // An empty branch id is treated as no branch.
                return create.BranchId is { } b && b != System.Guid.Empty
                    ? ContentOperation.CreateFromBranch
                    : ContentOperation.Create;
            case CopyItemsOperation copy when copy.SourceItemIds is { Count: 1 }:
                return ContentOperation.Copy;
            // A target index means a positioned move, which MoveItem does not carry.
            case MoveItemsOperation move when move.ItemIds is { Count: 1 } && !move.TargetIndex.HasValue:
                return ContentOperation.Move;
            case DeleteItemsOperation delete when delete.Items is { Count: 1 }:
                return ContentOperation.Delete;
            default:
                return null;
        }
    }

    /// <summary>
    /// The full decision for an edit operation: map its shape
    /// (<see cref="PilotOperationOf"/>), then apply <see cref="Decide"/>.
    /// </summary>
    public static EditingRouteDecision DecideFor(
        ContentBackend? backend,
        EditOperation? operation,
        IEnumerable<ContentFieldKind> fieldKinds)
    {
        ContentOperation? mapped = PilotOperationOf(operation);
        // The reason names the runtime type, or "none" for a null operation.
        if (mapped is null)
            return EditingRouteDecision.Legacy(
                $"the operation is {operation?.GetType().Name ?? "none"}, which no editing contract covers; it takes the old path in full");

        // DecideFor routes structural shapes (rename, create, copy, move, delete) through Decide,
        // not DecideStructural, so the descendant and mutation-engine checks do not apply on this
        // path.
        return Decide(backend, mapped.Value, fieldKinds);
    }

    /// <summary>
    /// The pilot operations.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ContentOperation> PilotOperations { get; } =
        new System.Collections.Generic.List<ContentOperation>
        {
            ContentOperation.Save,
            ContentOperation.Publish,
            ContentOperation.Unpublish,
        }.AsReadOnly();

    /// <summary>
    /// The operations the editing contract carries: the pilot operations,
    /// the declared composition operations and the declared mutation
    /// operations. Any other operation takes the legacy route.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ContentOperation> CoveredOperations { get; } =
        System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(
            System.Linq.Enumerable.Concat(PilotOperations, CompositionOperations.Declared),
            MutationOperations.Declared)).AsReadOnly();
}
