/*
 * Requests and receipts for creating a subtree under a destination parent, either by copying a
 * source item graph or by expanding a branch. Each request carries the revision tokens for its
 * source and its destination parent. ContentCreatedGraphReceipt takes the node list reported for a
 * finished creation and accepts it only if it forms a forest below the destination parent. That
 * forest's parent links must mirror the source parents of its nodes. Partial evidence keeps
 * whatever nodes were acknowledged along with a reason the outcome is uncertain, and an undo
 * request pairs a full receipt with a delete mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Operations;
using Ixrovik.Utils;

namespace Ixrovik.Content
{
    public sealed class ContentGraphCopyRequest
    {
        public ContentGraphCopyRequest(
            ContentEditCoordinate source,
            string sourceRevision,
            ContentEditCoordinate destinationParent,
            string destinationParentRevision,
            Guid rootItemId,
            string name,
            bool deep = true)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
            DestinationParent = destinationParent
                ?? throw new ArgumentNullException(nameof(destinationParent));
            // Both coordinates go through the shared store check before any revision or name is
            // validated.
            ContentArguments.RequireSameStore(source, destinationParent);
            // A blank token on either side throws ContentRevisionRequiredException, separate from
            // the ArgumentException cases for the root.
            if (string.IsNullOrWhiteSpace(sourceRevision)) throw new ContentRevisionRequiredException();
            if (string.IsNullOrWhiteSpace(destinationParentRevision)) throw new ContentRevisionRequiredException();
            // The caller supplies the identity of the root to be created, so it must be non-empty.
            if (rootItemId == Guid.Empty) throw new ArgumentException("A created root identity is required.", nameof(rootItemId));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A created root name is required.", nameof(name));
            SourceRevision = sourceRevision;
            DestinationParentRevision = destinationParentRevision;
            RootItemId = rootItemId;
            Name = name;
            Deep = deep;
        }

        public ContentEditCoordinate Source { get; }
        public string SourceRevision { get; }
        public ContentEditCoordinate DestinationParent { get; }
        public string DestinationParentRevision { get; }
        public Guid RootItemId { get; }
        public string Name { get; }
        public bool Deep { get; }
    }

    public sealed class ContentBranchGraphCreateRequest
    {
        public ContentBranchGraphCreateRequest(
            ContentEditCoordinate branch,
            string branchRevision,
            ContentEditCoordinate destinationParent,
            string destinationParentRevision,
            Guid rootItemId,
            string name)
        {
            Branch = branch ?? throw new ArgumentNullException(nameof(branch));
            DestinationParent = destinationParent
                ?? throw new ArgumentNullException(nameof(destinationParent));
            // Same validation order as the copy request, with the branch taking the place of the
            // source.
            ContentArguments.RequireSameStore(branch, destinationParent);
            if (string.IsNullOrWhiteSpace(branchRevision)) throw new ContentRevisionRequiredException();
            if (string.IsNullOrWhiteSpace(destinationParentRevision)) throw new ContentRevisionRequiredException();
            if (rootItemId == Guid.Empty) throw new ArgumentException("A created root identity is required.", nameof(rootItemId));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A created root name is required.", nameof(name));
            BranchRevision = branchRevision;
            DestinationParentRevision = destinationParentRevision;
            RootItemId = rootItemId;
            Name = name;
        }

        public ContentEditCoordinate Branch { get; }
        public string BranchRevision { get; }
        public ContentEditCoordinate DestinationParent { get; }
        public string DestinationParentRevision { get; }
        public Guid RootItemId { get; }
        public string Name { get; }
    }

    public sealed class ContentCreatedNodeReceipt
    {
        public ContentCreatedNodeReceipt(
            ContentEditCoordinate createdCoordinate,
            ContentItemAddress parent,
            ContentEditCoordinate sourceCoordinate,
            ContentItemAddress sourceParent,
            Guid templateId,
            Guid branchId,
            string name,
            string expectedRevision)
        {
            CreatedCoordinate = createdCoordinate ?? throw new ArgumentNullException(nameof(createdCoordinate));
            Parent = parent ?? throw new ArgumentNullException(nameof(parent));
            SourceCoordinate = sourceCoordinate ?? throw new ArgumentNullException(nameof(sourceCoordinate));
            SourceParent = sourceParent ?? throw new ArgumentNullException(nameof(sourceParent));
            // All three addresses are compared ordinally against the created coordinate's store.
            if (!string.Equals(createdCoordinate.Item.StoreId, parent.StoreId, StringComparison.Ordinal)
                || !string.Equals(createdCoordinate.Item.StoreId, sourceCoordinate.Item.StoreId, StringComparison.Ordinal)
                || !string.Equals(createdCoordinate.Item.StoreId, sourceParent.StoreId, StringComparison.Ordinal))
            {
                throw new ArgumentException("Created node, parent and source must use the same exact store.");
            }
            if (templateId == Guid.Empty) throw new ArgumentException("An exact template identity is required.", nameof(templateId));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("The created node name is required.", nameof(name));
            if (string.IsNullOrWhiteSpace(expectedRevision)) throw new ContentRevisionRequiredException();
            TemplateId = templateId;
            // Unlike the template identity, the branch identity is not validated, so Guid.Empty is
            // accepted.
            BranchId = branchId;
            Name = name;
            ExpectedRevision = expectedRevision;
        }

        public ContentEditCoordinate CreatedCoordinate { get; }
        public ContentItemAddress Parent { get; }
        public ContentEditCoordinate SourceCoordinate { get; }
        public ContentItemAddress SourceParent { get; }
        public Guid TemplateId { get; }
        public Guid BranchId { get; }
        public string Name { get; }
        public string ExpectedRevision { get; }
    }

    public sealed class ContentCreatedGraphReceipt
    {
        public ContentCreatedGraphReceipt(
            ContentCreatedGraphOperationKind operationKind,
            ContentWriteGuarantee guarantee,
            ContentEditCoordinate destinationParent,
            Guid rootItemId,
            IReadOnlyList<ContentCreatedNodeReceipt> nodes,
            string warning = null)
        {
            DestinationParent = destinationParent ?? throw new ArgumentNullException(nameof(destinationParent));
            if (rootItemId == Guid.Empty) throw new ArgumentException("A created root identity is required.", nameof(rootItemId));
            if (nodes == null || nodes.Count == 0 || nodes.Any(node => node == null))
                throw new ArgumentException("A created graph needs at least one non-null node.", nameof(nodes));
            if (warning != null && string.IsNullOrWhiteSpace(warning))
                throw new ArgumentException("A warning cannot be blank.", nameof(warning));
            // The list is materialized once so that every later check and the stored Nodes see the
            // same sequence.
            var materialized = nodes.ToArray();
            string store = destinationParent.Item.StoreId;
            if (materialized.Any(node => !string.Equals(node.CreatedCoordinate.Item.StoreId, store, StringComparison.Ordinal)))
                throw new ArgumentException("Every created node must use the destination parent's exact store.", nameof(nodes));
            // Unique created identities and unique source identities keep the two ToDictionary
            // calls below from throwing on duplicate keys.
            if (materialized.Select(node => node.CreatedCoordinate.Item.ItemId).Distinct().Count() != materialized.Length)
                throw new ArgumentException("Every created node identity must be unique.", nameof(nodes));
            if (materialized.Select(node => node.SourceCoordinate.Item.ItemId).Distinct().Count() != materialized.Length)
                throw new ArgumentException("Every source node may map to only one created node.", nameof(nodes));
            var byId = materialized.ToDictionary(node => node.CreatedCoordinate.Item.ItemId);
            var bySource = materialized.ToDictionary(node => node.SourceCoordinate.Item.ItemId);
            // The declared root must be one of the nodes, and its parent address must equal the
            // destination parent's item address.
            if (!byId.TryGetValue(rootItemId, out ContentCreatedNodeReceipt declaredRoot) || !declaredRoot.Parent.Equals(destinationParent.Item))
                throw new ArgumentException("The graph root must exist directly below the exact destination parent.", nameof(rootItemId));
            // Top-level nodes are those whose parent is the destination parent, so this set always
            // includes the root.
            var topLevel = new HashSet<Guid>(
                materialized.Where(node => node.Parent.Equals(destinationParent.Item)).Select(node => node.CreatedCoordinate.Item.ItemId));
            // Any operation kind other than Branch must produce exactly one top-level node, which
            // is the root.
            if (topLevel.Count > 1 && operationKind != ContentCreatedGraphOperationKind.Branch)
                throw new ArgumentException("Only a branch expansion creates more than one top-level item.", nameof(nodes));
            // Every node below the top level must have a parent that is itself a created node in
            // this list.
            if (materialized.Where(node => !topLevel.Contains(node.CreatedCoordinate.Item.ItemId))
                .Any(node => !byId.ContainsKey(node.Parent.ItemId)))
                throw new ArgumentException("Every non-root created node must have a parent in the same graph.", nameof(nodes));
            // Each node walks up through its parents until it reaches a top-level node. If it
            // revisits a node or finds no parent in the list, the graph is rejected. For example,
            // with C under B under top-level A, the walk from C visits C, B, A and stops. If B's
            // parent were C instead, the walk from C would revisit C and throw.
            foreach (var start in materialized)
            {
                var seen = new HashSet<Guid>();
                var current = start;
                while (!topLevel.Contains(current.CreatedCoordinate.Item.ItemId))
                {
                    if (!seen.Add(current.CreatedCoordinate.Item.ItemId)
                        || !byId.TryGetValue(current.Parent.ItemId, out current))
                        throw new ArgumentException("The created graph must be connected and acyclic.", nameof(nodes));
                }
            }
            // Source-side roots are nodes whose source parent is not the source of any node in the
            // list. Their created nodes must be exactly the top-level set, by both count and
            // membership.
            var topLevelSources = materialized.Where(node => !bySource.ContainsKey(node.SourceParent.ItemId)).ToArray();
            if (topLevelSources.Length != topLevel.Count || topLevelSources.Any(node => !topLevel.Contains(node.CreatedCoordinate.Item.ItemId)))
                throw new ArgumentException("The source mapping must contain one root mapped to the created root.", nameof(nodes));
            // All top-level nodes must share one source parent identity.
            if (topLevelSources.Select(node => node.SourceParent.ItemId).Distinct().Count() != 1)
                throw new ArgumentException("Every top-level item must come from a prototype of the same definition.", nameof(nodes));
            // Each inner node's source parent must map to a created node, and that created node
            // must be the inner node's created parent. For example, with source S2 under S1 and
            // created C1 from S1, the node created from S2 must have C1 as its parent.
            foreach (ContentCreatedNodeReceipt node in materialized.Where(node => !topLevel.Contains(node.CreatedCoordinate.Item.ItemId)))
            {
                if (!bySource.TryGetValue(node.SourceParent.ItemId, out ContentCreatedNodeReceipt sourceParent)
                    || node.Parent.ItemId != sourceParent.CreatedCoordinate.Item.ItemId)
                    throw new ArgumentException("Created parent mapping must match the source graph.", nameof(nodes));
            }
            OperationKind = operationKind;
            // The guarantee is passed through ContentWriteGuarantees.RequireKnown before it is
            // stored.
            Guarantee = ContentWriteGuarantees.RequireKnown(guarantee);
            RootItemId = rootItemId;
            Nodes = Array.AsReadOnly(materialized);
            // The root comes first, followed by the other top-level identities in node order. For
            // example, top-level nodes [X, R, Y] with root R give [R, X, Y].
            TopLevelItemIds = Array.AsReadOnly(new[] { rootItemId }.Concat(
                materialized.Select(node => node.CreatedCoordinate.Item.ItemId)
                    .Where(id => id != rootItemId && topLevel.Contains(id))).ToArray());
            Warning = warning;
        }
        public ContentCreatedGraphOperationKind OperationKind { get; }
        public ContentWriteGuarantee Guarantee { get; }
        public ContentEditCoordinate DestinationParent { get; }
        public Guid RootItemId { get; }
        public IReadOnlyList<ContentCreatedNodeReceipt> Nodes { get; }
        public IReadOnlyList<Guid> TopLevelItemIds { get; }
        public string Warning { get; }
        /// <summary>
        /// Single cannot fail here, because the constructor proved the root is present and that
        /// created identities are unique.
        /// </summary>
        public ContentCreatedNodeReceipt Root => Nodes.Single(node => node.CreatedCoordinate.Item.ItemId == RootItemId);
    }

    public sealed class ContentCreatedGraphPartialEvidence
    {
        public ContentCreatedGraphPartialEvidence(
            ContentEditCoordinate destinationParent,
            string reason,
            IReadOnlyList<ContentCreatedNodeReceipt> acknowledgedNodes = null)
        {
            DestinationParent = destinationParent ?? throw new ArgumentNullException(nameof(destinationParent));
            if (string.IsNullOrWhiteSpace(reason))
                throw new ArgumentException("An uncertainty reason is required.", nameof(reason));
            // A null list becomes empty. Only nulls and the store are checked, so the acknowledged
            // nodes need not form a connected graph.
            var nodes = (acknowledgedNodes ?? Array.Empty<ContentCreatedNodeReceipt>()).ToArray();
            if (nodes.Any(node => node == null || !string.Equals(node.CreatedCoordinate.Item.StoreId, destinationParent.Item.StoreId, StringComparison.Ordinal)))
                throw new ArgumentException("Partial graph evidence must use the destination parent's store.", nameof(acknowledgedNodes));
            AcknowledgedNodes = Array.AsReadOnly(nodes);
            Reason = reason;
        }
        public ContentEditCoordinate DestinationParent { get; }
        public IReadOnlyList<ContentCreatedNodeReceipt> AcknowledgedNodes { get; }
        public string Reason { get; }
    }

    public sealed class ContentCreatedGraphUndoRequest
    {
        public ContentCreatedGraphUndoRequest(ContentCreatedGraphReceipt originalReceipt, ContentDeleteMode mode = ContentDeleteMode.Hard)
        {
            OriginalReceipt = originalReceipt ?? throw new ArgumentNullException(nameof(originalReceipt));
            // Only Hard and Recycle are accepted; any other value, including an undefined cast,
            // throws.
            if (mode != ContentDeleteMode.Hard && mode != ContentDeleteMode.Recycle)
                throw new ArgumentOutOfRangeException(nameof(mode));
            Mode = mode;
        }
        public ContentCreatedGraphReceipt OriginalReceipt { get; }
        public ContentDeleteMode Mode { get; }
    }
}
