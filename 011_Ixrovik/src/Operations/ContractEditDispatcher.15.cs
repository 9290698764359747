/*
 * Two dispatcher operations check a request against the content store and either refuse with a
 * readable reason or act on it. PlanPlacementAsync validates a multi-item placement under a
 * parent, resolves the parent's store and each item's editing view, and checks each item's
 * arriving flag against the parent's current children before building a
 * ContractMultiPlacementPlan. It changes nothing in the store. TryDispatchLinkAsync links an
 * existing item into a page slot: it loads the page composition, finds the slot's field, writes
 * the new reference into that field under a revision token, and reloads the page to find the
 * planted component and record it on the operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
    public sealed partial class ContractEditDispatcher
    {
        /// <summary>
        /// Returns either a plan or a refusal message, never both; every refusal ends with "nothing
        /// was moved". The items and arriving lists are parallel: arriving[i] says whether items[i]
        /// is not yet a child of parent.
        /// </summary>
        public async Task<(ContractMultiPlacementPlan Plan, string Refusal)> PlanPlacementAsync(ContentEditCoordinate parent, IReadOnlyList<ContentEditCoordinate> items, IReadOnlyList<bool> arriving, int index)
        {
            // A count mismatch is treated like an empty request, because the two lists must pair
            // up index by index.
            if (items == null || arriving == null || parent == null || items.Count == 0 || items.Count != arriving.Count)
            {
                return (null, "The request names no items to place; nothing was moved.");
            }
            if (index < 0)
            {
                return (null, NegativePositionRefusal);
            }
            // Null entries are reported with the duplicate message. For example, the ids A, B, A
            // give 2 distinct against a count of 3, so the request is refused.
            if (items.Any(item => item == null) || items.Select(item => item.Item.ItemId).Distinct().Count() != items.Count)
            {
                return (null, "The same item is named twice; nothing was moved.");
            }
            if (items.Any(item => item.Item.ItemId == parent.Item.ItemId))
            {
                return (null, "An item cannot be placed under itself; nothing was moved.");
            }

            // The parent must accept MoveToPosition. Its backend and reference anchor every later
            // check.
            var parentView = await PlacementParentOf(parent, ContentOperation.MoveToPosition).ConfigureAwait(false);
            if (parentView.refusal != null)
            {
                return (null, parentView.refusal);
            }
            var backend = parentView.backend;
            // Reordering existing children needs only MoveToPosition, but bringing in an item from
            // elsewhere also needs Move.
            if (arriving.Any(flag => flag) && !backend.Capabilities.Supports(ContentOperation.Move))
            {
                return (null, UndeclaredRefusal(backend.StoreId, ContentOperation.Move, "moved"));
            }

            // refs keeps the same order as items, so refs[i], arriving[i] and currentNames[i] all
            // describe one item.
            var refs = new List<ContentRef>();
            foreach (var item in items)
            {
                var view = await EditingViewOf(item, ContentOperation.MoveToPosition).ConfigureAwait(false);
                if (view.Refusal != null)
                {
                    return (null, view.Refusal);
                }
                // Backend ids are compared ordinally; an item held by a different backend than the
                // parent is refused.
                if (!string.Equals(view.Backend.BackendId, backend.BackendId, StringComparison.Ordinal))
                {
                    return (null, AcrossStoresRefusal("moved"));
                }
                refs.Add(view.View.Reference);
            }

            // A null list is a failure to list the children; an empty list is a valid answer
            // meaning the parent has no children.
            var siblings = await ChildrenOfAsync(backend, parentView.reference);
            if (siblings == null)
            {
                return (null, "The store '" + backend.StoreId + "' did not list the target parent's children; nothing was moved.");
            }
            // If the listing contains an entry with the parent's own id, the refusal says the
            // parent has no version in the target locale.
            var inherited = siblings.FirstOrDefault(sibling => sibling.Reference.ItemId == parent.Item.ItemId);
            if (inherited != null)
            {
                var label = inherited.Name ?? inherited.Reference.ItemId.ToString("B");
                return (null, Quote(label) + " has no version in '" + parentView.reference.Locale + "', so the store cannot keep the order it places the items in there; nothing was moved.");
            }

            // An item that arrives here is not in the target parent at all, so its current name is its own.
            var currentNames = new List<string>();
            for (var i = 0; i < items.Count; i++)
            {
                var present = siblings.FirstOrDefault(sibling => sibling.Reference.ItemId == items[i].Item.ItemId);
                // The flag must equal "absent from the children". For example, arriving true while
                // the item is already listed means the children changed since the request was
                // built, so the plan is refused.
                if (arriving[i] != (present == null))
                {
                    return (null, "The target parent's children changed while the move was prepared; nothing was moved. Reload and try again.");
                }
                // The name falls back in order: the sibling's name, the name from the store's
                // Browse description, and finally the braced id.
                currentNames.Add(present?.Name ?? backend.Browse?.Describe(refs[i])?.Name ?? items[i].Item.ItemId.ToString("B"));
            }
            // The requested index is passed through unchanged. The plan only checks that it is not
            // negative, so any upper bound is enforced elsewhere.
            return (new ContractMultiPlacementPlan(backend, parentView.reference, refs, arriving, currentNames, index), null);
        }

        /// <summary>
        /// Throws for a null page or operation, and throws PageChangedSinceShown when revisions
        /// disagree. Every other problem returns NotHandled or Failed. On success it writes the
        /// planted component's key and title into the operation.
        /// </summary>
        public async Task<ContractDispatchResult> TryDispatchLinkAsync(ContentEditCoordinate page, LinkComponentOperation operation, Guid linked, string linkedStoreId)
        {
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }

            // NotHandled means this dispatcher does not own the page, so another path may still
            // handle the link.
            var pageReference = ContractCoordinates.ToReference(_stores, page);
            if (pageReference == null)
            {
                return ContractDispatchResult.NotHandled;
            }
            ContentBackend backend;
            try
            {
                // A failed resolve counts as "not handled" rather than an error, but cancellation
                // is never swallowed.
                backend = _stores.Resolve(pageReference);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                backend = null;
            }
            // Only composed stores whose pages carry their layouts are handled here.
            if (backend?.Composition == null || ComposedStore.PageLayoutsOf(backend) != ContentPageLayouts.Carried)
            {
                return ContractDispatchResult.NotHandled;
            }

            // Both faces are required: Browse builds the linked reference and Editable loads and
            // saves the slot's item.
            if (backend.Editable == null || backend.Browse == null)
            {
                return ContractDispatchResult.Failed("The store '" + pageReference.StoreId + "' publishes no editing face. Nothing was linked.");
            }

            // A page is composed within its own store, so an item of another store cannot be linked. The coordinate may not name the other store at all; the item
            // is read where it sits and its reference is built there, by the store's own Browse rather than by piecing a format together.
            if (linked == Guid.Empty || (!string.IsNullOrWhiteSpace(linkedStoreId) && !string.Equals(linkedStoreId, pageReference.StoreId, StringComparison.Ordinal)))
            {
                return ContractDispatchResult.Failed("A slot links an item of its page's own store. Nothing was linked.");
            }

            var sheet = await backend.Composition.LoadCompositionAsync(pageReference).ConfigureAwait(false);
            // The staleness check runs only when the operation carries a page revision and the
            // loaded sheet has one.
            if (!string.IsNullOrWhiteSpace(operation.PageRevision) && sheet?.Revision != null && !string.Equals(sheet.Revision.Value, operation.PageRevision, StringComparison.Ordinal))
            {
                throw PageChangedSinceShown(sheet.Revision.Value);
            }
            // SlotOfLink reports why it found no slot through refusal, and that reason becomes the
            // failure text.
            var slot = SlotOfLink(sheet, operation, out var refusal);
            if (slot == null)
            {
                return ContractDispatchResult.Failed(refusal + " Nothing was linked.");
            }
            var holder = slot.Field;
            // The linked item is addressed in the page's store and locale at its current version.
            var linkedReference = backend.Browse.ReferenceOf(new ContentRef(pageReference.StoreId, linked, pageReference.Locale, VersionSelector.Current), ContentReferenceKind.Entry);
            if (linkedReference == null)
            {
                return ContractDispatchResult.Failed("The store names no reference for the item " + linked.ToString("B") + ". Nothing was linked.");
            }

            // holder.Item is the item that owns the slot's field, and it may differ from the page
            // item.
            var view = await backend.Editable.LoadForEditingAsync(holder.Item).ConfigureAwait(false);
            if (view == null)
            {
                return ContractDispatchResult.Failed("The store did not open the slot's item for editing. Nothing was linked.");
            }
            // Without a revision the save cannot be guarded, so the link is refused along with
            // read-only items.
            if (!view.CanEdit || view.Revision == null)
            {
                return ContractDispatchResult.Failed((view.ReadOnlyReason ?? "The slot's item cannot be changed.") + " Nothing was linked.");
            }

            // When the slot's field sits on the page's own item, the save carries the revision the page was read at. Otherwise it carries the item's own
            // revision, and the page is read again to make sure it has not moved on and the slot still names the same field.
            RevisionToken revision;
            if (SamePage(holder.Item, sheet.Reference))
            {
                revision = sheet.Revision;
            }
            else
            {
                revision = view.Revision;
                // This reread compares against sheet.Revision from the first load, so a page
                // edited between the two reads throws.
                var reread = await backend.Composition.LoadCompositionAsync(pageReference).ConfigureAwait(false);
                if (reread?.Revision == null || !string.Equals(reread.Revision.Value, sheet.Revision.Value, StringComparison.Ordinal))
                {
                    throw PageChangedSinceShown(reread?.Revision?.Value);
                }
                slot = SlotOfLink(reread, operation, out refusal);
                if (slot == null)
                {
                    return ContractDispatchResult.Failed(refusal + " Nothing was linked.");
                }
                // Both the owning item and the field id must still match, otherwise the view
                // already loaded would be saving the wrong field.
                if (!SamePage(slot.Field.Item, holder.Item) || slot.Field.FieldId != holder.FieldId)
                {
                    throw PageChangedSinceShown(reread.Revision.Value);
                }
            }

            // The field is looked up on the freshly loaded editing view, not on the composition
            // sheet.
            var field = view.Field(holder.FieldId);
            if (field == null)
            {
                return ContractDispatchResult.Failed("The slot's item lists no field " + holder.FieldId.ToString("B") + ". Nothing was linked.");
            }
            if (field.ReadOnlyReason != null)
            {
                return ContractDispatchResult.Failed(field.ReadOnlyReason + " Nothing was linked.");
            }

            string value;
            switch (field.Kind)
            {
                case ContentFieldKind.ReferenceList:
                {
                    IReadOnlyList<ContentReferenceValue> current = Array.Empty<ContentReferenceValue>();
                    // An empty or blank value counts as an empty list; only non-empty text that
                    // fails to parse is refused.
                    if (!string.IsNullOrWhiteSpace(field.CanonicalValue) && !Ixrovik.FieldSerializers.CanonicalFieldValues.TryParseReferenceList(field.CanonicalValue, out current))
                    {
                        return ContractDispatchResult.Failed("The slot's field holds no list of references the editor can read. Nothing was linked.");
                    }
                    var refs = current.ToList();
                    // An out-of-range index appends. For example, with 3 references, an index of 5
                    // or -1 both insert at position 3.
                    var insertAt = operation.PlaceholderIndex < 0 || operation.PlaceholderIndex > refs.Count ? refs.Count : operation.PlaceholderIndex;
                    refs.Insert(insertAt, linkedReference);
                    value = Ixrovik.FieldSerializers.CanonicalFieldValues.FormatReferenceList(refs);
                    break;
                }
                case ContentFieldKind.Reference:
                {
                    // One reference, one component: a slot that already holds one is the single-component case the binding enforced, so the link refuses rather
                    // than replacing a component under an editor who did not ask for that.
                    if (!string.IsNullOrWhiteSpace(field.CanonicalValue))
                    {
                        return ContractDispatchResult.Failed("The slot '" + slot.DisplayName + "' holds its one component already. Nothing was linked.");
                    }
                    value = linkedReference.Format();
                    break;
                }
                default:
                    return ContractDispatchResult.Failed("The slot's field holds no references. Nothing was linked.");
            }

            // Only this one field is set, guarded by the revision chosen above.
            var outcome = await backend.Editable.SaveAsync(view.Reference, FieldPatch.Set(field.Name, value), revision).ConfigureAwait(false);
            // Only a Changed conflict turns into the page-changed exception; any other outcome is
            // passed on to Complete.
            if (outcome is MutationOutcome.Conflict conflict && conflict.Kind == ContentRevisionConflictKind.Changed)
            {
                throw PageChangedSinceShown(conflict.CurrentRevision?.Value);
            }
            // The field's previous canonical value goes into the result, presumably so that the
            // change can be described or reversed.
            var result = Complete(outcome, operation, null, view.Reference, backend.BackendId, field.Kind, field.Name, LabelOf(backend, view), field.CanonicalValue, legacyReplay: false, replay: false, restoredTo: null, forwardOwnerMove: null, undo: false, revision, false);
            if (outcome is MutationOutcome.Succeeded)
            {
                // The planted component's instance key is known only after the store recomposes
                // the page, so the page is loaded a third time.
                var after = await backend.Composition.LoadCompositionAsync(pageReference).ConfigureAwait(false);
                // Several components may use the linked item, so the one nearest the requested
                // index wins. For example, matches at positions 0 and 3 with index 2 give
                // distances 2 and 1, so position 3 is chosen. On a tie, the earlier component wins
                // because the ordering is stable.
                var planted = after?.Slot(operation.PlaceholderKey)?.Components
                    .Where(component => component.DataSource?.ItemId == linked)
                    .OrderBy(component => Math.Abs(after.Slot(operation.PlaceholderKey).Components.ToList().IndexOf(component) - operation.PlaceholderIndex))
                    .FirstOrDefault();
                if (planted != null)
                {
                    operation.ComponentId = planted.InstanceKey;
                    operation.Focus = planted.InstanceKey;
                    operation.Title = "Add linked component " + planted.DisplayName;
                }
            }
            return result;
        }
    }
}
