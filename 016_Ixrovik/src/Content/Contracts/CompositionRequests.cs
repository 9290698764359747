using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// Copying one placed component for a later paste: the exact page the
    /// composition was read from, and the instance key the read carries.
    /// The copy records coordinates, not content.
    /// </summary>
    public sealed class CompositionPasteSource
    {
        public CompositionPasteSource(ContentRef page, string instanceKey)
        {
            Page = page ?? throw new ArgumentNullException(nameof(page));
            // A moving page selector would let the paste resolve against a different page version
            // from the one the copy was taken from.
            if (page.IsMoving)
            {
                throw new ArgumentException(
                    "A pasted component names the exact page it was copied from.",
                    nameof(page));
            }
            InstanceKey = ContentArguments.Required(instanceKey, nameof(instanceKey));
        }

        public ContentRef Page { get; }

        /// <summary>The placement's key on that page, as the read carried it.</summary>
        public string InstanceKey { get; }
    }

    /// <summary>
    /// Copies of components placed somewhere else, inserted by one
    /// compare-and-set mutation at one position in the target slot. Every
    /// source belongs to the page's own store and is named once.
    /// </summary>
    public sealed class CompositionPaste : CompositionRequest
    {
        public CompositionPaste(ContentRef page, RevisionToken expectedRevision,
            string slotKey, int position, IEnumerable<CompositionPasteSource> sources,
            string? layer = null)
            : base(page, expectedRevision, layer)
        {
            SlotKey = ContentArguments.Required(slotKey, nameof(slotKey));
            // Only a negative position is refused here; an upper bound depends on the slot's
            // current length, which these arguments do not include.
            if (position < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            Position = position;
            if (sources is null)
            {
                throw new ArgumentNullException(nameof(sources));
            }
            // The sources are materialised once, so a lazy sequence is enumerated a single time
            // and every check sees the same items.
            var copies = sources.ToList();
            if (copies.Count == 0)
            {
                throw new ArgumentException("A paste names at least one component.", nameof(sources));
            }
            if (copies.Any(source => source is null))
            {
                throw new ArgumentException("A pasted component cannot be null.", nameof(sources));
            }
            // Source pages are compared to the target store ordinally, so store ids that differ
            // only in case count as different stores.
            if (copies.Any(source => !string.Equals(source.Page.StoreId, page.StoreId, StringComparison.Ordinal)))
            {
                throw new ArgumentException(
                    "A paste copies components of the page's own store.", nameof(sources));
            }
            // Identity is the pair: a placement key may repeat across pages,
            // so a copy is named together with its source page.
            if (copies
                    .Select(source => (source.Page.ItemId, source.InstanceKey.ToUpperInvariant()))
                    .Distinct()
                    .Count() != copies.Count)
            {
                throw new ArgumentException("A pasted component is named once.", nameof(sources));
            }
            Sources = copies.AsReadOnly();
        }

        /// <summary>
        /// The target slot's key on the page (as read).
        /// </summary>
        public string SlotKey { get; }

        /// <summary>
        /// Insertion position within the target slot's list after the
        /// paste (0 = first).
        /// </summary>
        public int Position { get; }

        /// <summary>
        /// The components copied, in the order they enter the slot from
        /// <see cref="Position"/>.
        /// </summary>
        public IReadOnlyList<CompositionPasteSource> Sources { get; }
    }

    /// <summary>
    /// A change to a page's composition as one compare-and-set mutation:
    /// the exact page as read, the revision its read answered, and an
    /// optional layer.
    /// </summary>
    public abstract class CompositionRequest
    {
        /// <summary>
        /// Being private protected, this constructor can only be called by derived types in this
        /// assembly, which keeps the set of composition requests closed.
        /// </summary>
        private protected CompositionRequest(ContentRef page, RevisionToken expectedRevision,
            string? layer)
        {
            Page = page ?? throw new ArgumentNullException(nameof(page));
            if (page.IsMoving)
            {
                throw new ArgumentException(
                    "A composition mutation names the exact page it was read from.",
                    nameof(page));
            }
            ExpectedRevision = expectedRevision ?? throw new ArgumentNullException(nameof(expectedRevision));
            // A null layer means all layers; only a non-null but blank value is refused.
            if (layer is not null && string.IsNullOrWhiteSpace(layer))
            {
                // A named layer is the exact key the read carries; blank must
                // not smuggle in as some "no-layer" spelling distinct from
                // omitting the argument.
                throw new ArgumentException(
                    "A layer cannot be blank; omit it instead.", nameof(layer));
            }
            Layer = layer;
        }

        public ContentRef Page { get; }
        public RevisionToken ExpectedRevision { get; }

        /// <summary>
        /// The layer-scoped intent: the layer's key as the read reports it,
        /// null = all layers.
        /// </summary>
        public string? Layer { get; }
    }

    /// <summary>
    /// Places an existing item as a component into a slot at a position,
    /// guarded against the page's revision having moved since it was read.
    /// </summary>
    public sealed class CompositionAdd : CompositionRequest
    {
        public CompositionAdd(ContentRef page, RevisionToken expectedRevision,
            string slotKey, string componentKey, int position, string? layer = null,
            string? name = null, MadeItemRevision? reuse = null)
            : base(page, expectedRevision, layer)
        {
            SlotKey = ContentArguments.Required(slotKey, nameof(slotKey));
            ComponentKey = ContentArguments.Required(componentKey, nameof(componentKey));
            if (position < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            Position = position;
            if (name is not null && string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A name cannot be blank; omit it instead.", nameof(name));
            }
            Name = name;
            // The reuse is checked against the page only after the base constructor has validated
            // that page, so page is known to be non-null and exact here.
            Reuse = CompositionReuse.Checked(page, reuse);
        }

        /// <summary>
        /// A caller-made item revision to reuse; null = none. It must be of
        /// the page's own store and not the page itself.
        /// </summary>
        public MadeItemRevision? Reuse { get; }

        /// <summary>
        /// The name to apply to the component inside the slot; null =&gt;
        /// leave it as it is.
        /// </summary>
        public string? Name { get; }

        /// <summary>
        /// The slot's key on the page (as read).
        /// </summary>
        public string SlotKey { get; }

        /// <summary>The existing item, by key.</summary>
        public string ComponentKey { get; }

        /// <summary>
        /// Insertion position within the slot's list after the add
        /// (0 = first).
        /// </summary>
        public int Position { get; }
    }

    /// <summary>
    /// Takes placements out of their slots by instance key, guarded
    /// like the other composition mutations.
    /// </summary>
    public sealed class CompositionRemove : CompositionRequest
    {
        public CompositionRemove(ContentRef page, RevisionToken expectedRevision,
            IEnumerable<string> instanceKeys, bool removeOwnedContent = false,
            string? layer = null,
            IReadOnlyDictionary<string, RevisionToken>? contentRevisions = null)
            : base(page, expectedRevision, layer)
        {
            if (instanceKeys is null)
            {
                throw new ArgumentNullException(nameof(instanceKeys));
            }
            var keys = instanceKeys.ToList();
            if (keys.Count == 0)
            {
                // A removal that names nothing has nothing to do: refuse
                // rather than succeed with an empty receipt.
                throw new ArgumentException(
                    "A removal names at least one placement.", nameof(instanceKeys));
            }
            if (keys.Any(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException(
                    "A placement key cannot be blank.", nameof(instanceKeys));
            }
            // Keys are compared ignoring case, so "Slot1" and "slot1" count as a duplicate.
            if (keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != keys.Count)
            {
                // Two names for one placement are the same request twice.
                throw new ArgumentException("A placement may appear only once.", nameof(instanceKeys));
            }
            InstanceKeys = keys.AsReadOnly();
            RemoveOwnedContent = removeOwnedContent;
            // Each guard key must be one of the named placements, compared ignoring case; the
            // dictionary's own comparer is not consulted, so two keys differing only in case can
            // both pass.
            if (contentRevisions is not null)
            {
                foreach (var guard in contentRevisions)
                {
                    if (guard.Value is null)
                    {
                        throw new ArgumentException(
                            "A content revision cannot be null; leave the placement out instead.",
                            nameof(contentRevisions));
                    }
                    if (!keys.Contains(guard.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException(
                            "A content revision names a placement the removal does not.", nameof(contentRevisions));
                    }
                }
            }
            // When no guards are given, one shared empty dictionary is used, so ContentRevisions
            // is never null.
            ContentRevisions = contentRevisions ?? EmptyContentRevisions;
        }

        /// <summary>The instance keys to remove — one or many, by explicit list.
        /// Keys are the backend's own identifiers, as the page's composition
        /// read carries them.</summary>
        public IReadOnlyList<string> InstanceKeys { get; }

        /// <summary>
        /// Content revisions guarding the removal, keyed by placement: a
        /// subset of the placements the removal names (absent = unguarded).
        /// </summary>
        public IReadOnlyDictionary<string, RevisionToken> ContentRevisions { get; }

        /// <summary>
        /// Delete the component's owned content too, or leave it in the
        /// store. Default false.
        /// </summary>
        public bool RemoveOwnedContent { get; }

        private static readonly IReadOnlyDictionary<string, RevisionToken> EmptyContentRevisions =
            new Dictionary<string, RevisionToken>();
    }

    /// <summary>
    /// Moves <see cref="InstanceKey"/>'s placement to <see cref="Position"/>
    /// within the named slot (which may be the one it is already in),
    /// guarded like the other composition mutations.
    /// </summary>
    public sealed class CompositionMove : CompositionRequest
    {
        public CompositionMove(ContentRef page, RevisionToken expectedRevision,
            string instanceKey, string slotKey, int position, string? layer = null)
            : base(page, expectedRevision, layer)
        {
            InstanceKey = ContentArguments.Required(instanceKey, nameof(instanceKey));
            SlotKey = ContentArguments.Required(slotKey, nameof(slotKey));
            if (position < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            Position = position;
        }

        /// <summary>The placement to move, by key.</summary>
        public string InstanceKey { get; }

        /// <summary>The slot to move it to, by key (as read; may be the one
        /// it is already in).</summary>
        public string SlotKey { get; }

        /// <summary>
        /// 0-based position within the target slot's list after the move.
        /// </summary>
        public int Position { get; }
    }

    /// <summary>
    /// Restores what a composition mutation's receipt recorded on the page
    /// it touched — the whole receipt, or only the placements
    /// <see cref="PutBack"/> names.
    /// </summary>
    public sealed class CompositionRestore : CompositionRequest
    {
        public CompositionRestore(ContentRef page, RevisionToken expectedRevision,
            MutationReceipt receipt, string? layer = null,
            IEnumerable<CompositionPutBack>? putBack = null)
            : base(page, expectedRevision, layer)
        {
            Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
            // Only receipts whose operation is one of the composition verbs can be restored;
            // receipts from other operations are refused.
            if (!CompositionOperations.Contains(receipt.Operation))
            {
                throw new ArgumentException(
                    "Only a composition mutation's receipt restores a composition.", nameof(receipt));
            }
            // Touched.Contains relies on ContentRef equality, so the page must match a touched
            // coordinate exactly, version included.
            if (!receipt.Touched.Contains(page))
            {
                throw new ArgumentException(
                    "The receipt did not touch the page it is asked to restore.", nameof(receipt));
            }
            // When putBack is omitted, PutBack stays null, meaning the whole receipt is restored;
            // an empty list is refused so the two cases cannot be confused.
            if (putBack is not null)
            {
                var placements = putBack.ToList();
                if (placements.Count == 0)
                {
                    // A put-back that names nothing has nothing to do.
                    throw new ArgumentException(
                        "A put-back names at least one placement; omit it to restore the whole receipt.",
                        nameof(putBack));
                }
                if (placements.Any(p => p is null))
                {
                    throw new ArgumentException(
                        "A put-back placement cannot be null.", nameof(putBack));
                }
                // Put-back entries are unique by instance key ignoring case; slot and position are
                // not part of that identity.
                if (placements.Select(p => p.InstanceKey).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                        != placements.Count)
                {
                    throw new ArgumentException(
                        "A placement may be put back only once.", nameof(putBack));
                }
                PutBack = placements.AsReadOnly();
            }
        }

        /// <summary>The composition mutation's receipt being undone.</summary>
        public MutationReceipt Receipt { get; }

        /// <summary>
        /// The placement subset to put back (absent = every placement the
        /// receipt recorded).
        /// </summary>
        public IReadOnlyList<CompositionPutBack>? PutBack { get; }
    }

    /// <summary>
    /// One entry of a composition restore's put-back subset: where a
    /// removed placement is re-added.
    /// </summary>
    public sealed class CompositionPutBack
    {
        public CompositionPutBack(string instanceKey, string slotKey, int position)
        {
            InstanceKey = ContentArguments.Required(instanceKey, nameof(instanceKey));
            SlotKey = ContentArguments.Required(slotKey, nameof(slotKey));
            if (position < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            Position = position;
        }

        /// <summary>The removed placement's key.</summary>
        public string InstanceKey { get; }

        /// <summary>The slot it is re-added in.</summary>
        public string SlotKey { get; }

        /// <summary>
        /// Insertion position within <see cref="SlotKey"/>'s list after the
        /// put back (0 = first).
        /// </summary>
        public int Position { get; }
    }

    /// <summary>
    /// Creates one content item and adds a component with it into a slot
    /// in one compare-and-set mutation.
    /// </summary>
    public sealed class CompositionCompoundCreate : CompositionRequest
    {
        public CompositionCompoundCreate(ContentRef page, RevisionToken expectedRevision,
            string slotKey, string componentKey, int position,
            string contentTypeKey, string contentName,
            FieldPatch? initialContent = null, string? layer = null,
            MadeItemRevision? reuse = null)
            : base(page, expectedRevision, layer)
        {
            SlotKey = ContentArguments.Required(slotKey, nameof(slotKey));
            ComponentKey = ContentArguments.Required(componentKey, nameof(componentKey));
            if (position < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            Position = position;
            ContentTypeKey = ContentArguments.Required(contentTypeKey, nameof(contentTypeKey));
            ContentName = ContentArguments.Required(contentName, nameof(contentName));
            InitialContent = initialContent;
            // When Reuse is set it stands in for creating the content, yet ContentTypeKey and
            // ContentName are still required.
            Reuse = CompositionReuse.Checked(page, reuse);
        }

        /// <summary>
        /// A caller-made item revision to reuse in place of creating the
        /// content; null = create it. It must be of the page's own store and
        /// not the page itself.
        /// </summary>
        public MadeItemRevision? Reuse { get; }

        /// <summary>
        /// The slot: the placeholder key the composition read reports.
        /// </summary>
        public string SlotKey { get; }

        /// <summary>
        /// The component to place.
        /// </summary>
        public string ComponentKey { get; }

        /// <summary>
        /// Insertion position within the slot list after the verb
        /// (0 = first).
        /// </summary>
        public int Position { get; }

        /// <summary>The new item's content type.</summary>
        public string ContentTypeKey { get; }

        /// <summary>The new item's name.</summary>
        public string ContentName { get; }

        /// <summary>
        /// Optional field values set at creation (<see cref="FieldPatch"/>
        /// rules); null = the backend's defaults.
        /// </summary>
        public FieldPatch? InitialContent { get; }
    }

    /// <summary>
    /// What a component-content create prepares before the commit: the
    /// exact parent, the content type, and the prospective item's identity
    /// and exact name.
    /// </summary>
    public sealed class CompositionContentPreparation
    {
        public CompositionContentPreparation(ContentRef parent, string contentTypeKey,
            Guid contentItemId, string contentName)
        {
            Parent = parent ?? throw new ArgumentNullException(nameof(parent));
            if (parent.IsMoving)
            {
                throw new ArgumentException(
                    "A preparation names the exact parent it was read from; a moving selector is a lookup request.",
                    nameof(parent));
            }
            ContentTypeKey = ContentArguments.Required(contentTypeKey, nameof(contentTypeKey));
            // Guid.Empty cannot name the prospective item, and it may not reuse the parent's id
            // either.
            if (contentItemId == Guid.Empty)
            {
                throw new ArgumentException(
                    "A prospective item identity is required.", nameof(contentItemId));
            }
            if (contentItemId == parent.ItemId)
            {
                throw new ArgumentException(
                    "The prospective item must differ from its parent.", nameof(contentItemId));
            }
            // The name must already be trimmed and contain no NUL, so " Hero" or "Hero " is
            // refused rather than silently trimmed.
            if (string.IsNullOrWhiteSpace(contentName)
                || !string.Equals(contentName, contentName.Trim(), StringComparison.Ordinal)
                || contentName.IndexOf('\0') >= 0)
            {
                throw new ArgumentException(
                    "An exact prospective item name is required.", nameof(contentName));
            }
            ContentItemId = contentItemId;
            ContentName = contentName;
        }

        public ContentRef Parent { get; }

        public string ContentTypeKey { get; }

        public Guid ContentItemId { get; }

        public string ContentName { get; }
    }

    /// <summary>
    /// One exact field identity permitted by a prepared component content
    /// create. <see cref="TypeKey"/> may be empty but not null.
    /// </summary>
    public sealed class CompositionContentField
    {
        public CompositionContentField(Guid fieldId, string name, string typeKey)
        {
            if (fieldId == Guid.Empty)
            {
                throw new ArgumentException("A field identity is required.", nameof(fieldId));
            }
            if (string.IsNullOrWhiteSpace(name)
                || !string.Equals(name, name.Trim(), StringComparison.Ordinal)
                || name.IndexOf('\0') >= 0)
            {
                throw new ArgumentException("An exact field name is required.", nameof(name));
            }
            // An empty type key is allowed, but a null one or one containing NUL is refused.
            if (typeKey is null || typeKey.IndexOf('\0') >= 0)
            {
                throw new ArgumentException(
                    "A field type key is required (it may be empty).", nameof(typeKey));
            }
            FieldId = fieldId;
            Name = name;
            TypeKey = typeKey;
        }

        public Guid FieldId { get; }

        public string Name { get; }

        public string TypeKey { get; }
    }

    /// <summary>
    /// Prepare-time evidence bound to one commit: the preparation, the
    /// parent's revision, and the writable fields, each identity once.
    /// </summary>
    public sealed class CompositionContentPlan
    {
        public CompositionContentPlan(CompositionContentPreparation request,
            RevisionToken parentRevision, IEnumerable<CompositionContentField> writableFields)
        {
            Request = request ?? throw new ArgumentNullException(nameof(request));
            ParentRevision = parentRevision ?? throw new ArgumentNullException(nameof(parentRevision));
            if (writableFields is null)
            {
                throw new ArgumentNullException(nameof(writableFields));
            }
            var fields = writableFields.ToList();
            if (fields.Any(field => field is null))
            {
                throw new ArgumentException("A writable field cannot be null.", nameof(writableFields));
            }
            // Fields must be unique by FieldId only; two fields with different ids may share a
            // name.
            if (fields.Select(field => field.FieldId).Distinct().Count() != fields.Count)
            {
                throw new ArgumentException(
                    "Writable field identities must be unique.", nameof(writableFields));
            }
            WritableFields = fields.AsReadOnly();
        }

        public CompositionContentPreparation Request { get; }

        public RevisionToken ParentRevision { get; }

        public IReadOnlyList<CompositionContentField> WritableFields { get; }
    }

    /// <summary>
    /// The checks a caller-made revision must pass to be accepted in place
    /// of making a fresh one (<see cref="CompositionAdd.Reuse"/>,
    /// <see cref="CompositionCompoundCreate.Reuse"/>): it must be of the
    /// page's own store and not the page itself.
    /// </summary>
    internal static class CompositionReuse
    {
        internal static MadeItemRevision? Checked(ContentRef page, MadeItemRevision? reuse)
        {
            if (reuse is null)
            {
                return null;
            }
            // The store ids must match ordinally, so they must agree in case as well.
            if (!string.Equals(reuse.Item.StoreId, page.StoreId, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Reused content belongs to the page's own store.", nameof(reuse));
            }
            if (reuse.Item.ItemId == page.ItemId)
            {
                throw new ArgumentException("Reused content is not the page itself.", nameof(reuse));
            }
            return reuse;
        }
    }

    /// <summary>
    /// The operation kinds of the composition verbs.
    /// </summary>
    public static class CompositionOperations
    {
        /// <summary>
        /// Each call wraps the same backing array in a fresh read-only view, so callers cannot
        /// alter All.
        /// </summary>
        public static IReadOnlyList<ContentOperation> Declared => Array.AsReadOnly(All);

        public static bool Contains(ContentOperation operation) => Array.IndexOf(All, operation) >= 0;

        /// <summary>True when the capabilities support at least one
        /// composition verb.</summary>
        public static bool AnyDeclared(StoreOperationCapabilities capabilities)
        {
            if (capabilities is null)
            {
                throw new ArgumentNullException(nameof(capabilities));
            }
            // Supports is used as a method group; it returns true once any one composition
            // operation is supported.
            return All.Any(capabilities.Supports);
        }

        private static readonly ContentOperation[] All =
        {
            ContentOperation.CompositionAdd,
            ContentOperation.CompositionRemove,
            ContentOperation.CompositionMove,
            ContentOperation.CompositionRestore,
            ContentOperation.CompositionCompoundCreate,
            ContentOperation.CompositionPaste,
        };
    }
}
