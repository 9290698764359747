/*
 * Routes the editor's writes to content stores. Each write resolves a coordinate to an exact
 * content reference and the backend serving it, checks what that backend declares or which
 * extension its store publishes, sends the write, and turns the outcome into a dispatch result or
 * a summary of several writes. Publishing restrictions, system-field saves and clones go out as
 * one write. Copies and unclones send one write per item in sequence and stop at the first one
 * that does not succeed. Successful writes are stamped onto the operation's contract history and
 * recorded in `_chain`, and the static predicates recognise the rows stamped that way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Structure;
using Ixrovik.Extensions.SystemFields;

namespace Ixrovik.Operations;

/// <summary>
/// Dispatches the editor's write requests through the content contracts: finds the store
/// that serves the edit target, asks it to write, and turns its answer into a dispatch
/// result.
/// </summary>
public sealed partial class ContractEditDispatcher
{
    /// <summary>
    /// Saves the publishing restrictions of an item through its store's publishing
    /// service, checked against the revision the editing view was read at. A restriction
    /// the operation did not change is sent empty.
    /// </summary>
    public async Task<ContractDispatchResult> TrySetPublishingRestrictionsAsync(
        SetPublishingRestrictionsOperation operation,
        ContentEditCoordinate version)
    {
        if (operation == null) throw new ArgumentNullException(nameof(operation));
        // `KindsOf` turns the operation's changed set into flags, or yields a refusal text; with a
        // refusal nothing is resolved or written.
        PublishingRestrictionKinds kinds = KindsOf(operation.Changed, out string? refusal);
        if (refusal != null)
            return ContractDispatchResult.Failed(refusal);

        (ContentBackend? backend, EditingView? view, string? edits) = await EditingViewOf(
            version, ContentOperation.SetPublishingRestrictions).ConfigureAwait(false);
        // A non-null third element is `EditingViewOf`'s refusal; after this check the code
        // dereferences `backend` and `view` with `!`.
        if (edits != null)
            return ContractDispatchResult.Failed(edits);
        ContentPublishingRestrictionsChange change;
        try
        {
            // Each value is gated by its kind's flag, so a restriction that was not changed goes
            // out as false or null. For example, if only `PublishAt` changed, `NeverPublish` is
            // sent false even when the operation holds true.
            change = new(
                view!.Reference, view.Revision, kinds,
                kinds.HasFlag(PublishingRestrictionKinds.NeverPublish) && operation.NeverPublish,
                kinds.HasFlag(PublishingRestrictionKinds.PublishAt) ? Utc(operation.Publish) : null,
                kinds.HasFlag(PublishingRestrictionKinds.UnpublishAt) ? Utc(operation.Unpublish) : null,
                kinds.HasFlag(PublishingRestrictionKinds.HideVersion) && operation.HideVersion,
                kinds.HasFlag(PublishingRestrictionKinds.ValidFrom) ? Utc(operation.ValidFrom) : null,
                kinds.HasFlag(PublishingRestrictionKinds.ValidTo) ? Utc(operation.ValidTo) : null);
        }
        catch (ArgumentException exception)
        {
            // An `ArgumentException` from building the change becomes a refusal, worded by
            // `RuleOf`, before anything reaches the store.
            return ContractDispatchResult.Failed($"{RuleOf(exception)} Nothing was written.");
        }
        MutationOutcome outcome = await backend!.Publishing!.SetPublishingRestrictionsAsync(change)
            .ConfigureAwait(false);
        // On success the first reference in the receipt's touched list is reported; any other
        // outcome falls back to the reference the view was read at.
        ContentRef touched = outcome is MutationOutcome.Succeeded succeeded
            ? succeeded.Receipt.Touched[0]
            : view.Reference;
        // `Complete` folds the outcome into the result; the null arguments are the ones a field
        // save fills in.
        return Complete(outcome, operation, null, touched, backend.BackendId, null, null, null,
            null);
    }

    /// <summary>
    /// Whether <paramref name="operation"/> is the contract document of a
    /// publishing-restrictions save.
    /// </summary>
    internal static bool IsPublishingRestrictionsRow(EditOperation operation)
        => operation is SetPublishingRestrictionsOperation && ContractHistory.IsContractRow(operation);

    /// <summary>
    /// Whether the store keeps no sibling order: true when a backend serves the store
    /// and refuses Copy To Position. False for blank or unknown ids, when the store can
    /// position copies, and when resolving the store fails.
    /// </summary>
    public bool KeepsNoSiblingOrder(string? storeId)
    {
        // Blank ids answer false without consulting the store resolver.
        if (string.IsNullOrWhiteSpace(storeId)) return false;
        // Any exception from resolving or from the Copy To Position check is swallowed and answers
        // false.
        try
        {
            ContentBackend? backend = _stores.Resolve(storeId!);
            return backend != null && CopyToPositionRefusal(backend) != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="operation"/> is the contract document of a link that a
    /// store houses in a field: one field write, durable as one row.
    /// </summary>
    internal static bool IsSlotFieldLinkRow(EditOperation operation)
        => operation is LinkComponentOperation
        && ContractHistory.IsContractRow(operation)
        && !ContractHistory.IsMultiReceiptRow(operation)
        && operation.ContractHistory!.Operation == ContentOperation.Save.ToString();

    /// <summary>
    /// Sets `refusal` exactly when it returns null. It checks, in order, that the slot exists, that
    /// it is backed by a field, and that it has room.
    /// </summary>
    private static CompositionSlot? SlotOfLink(CompositionView? composition,
        LinkComponentOperation operation, out string? refusal)
    {
        refusal = null;
        CompositionSlot? slot = composition?.Slot(operation.PlaceholderKey);
        if (slot == null)
        {
            refusal = $"This page's composition lists no slot '{operation.PlaceholderKey}'.";
            return null;
        }
        if (slot.Field == null)
        {
            refusal = $"The slot '{slot.DisplayName}' is no field of links: its store places components into it, it links none.";
            return null;
        }
        // A null capacity means no limit. With capacity 3 and 3 components already placed, 3 >= 3
        // refuses as full.
        if (slot.Capacity is int capacity && slot.Components.Count >= capacity)
        {
            refusal = $"The slot '{slot.DisplayName}' is full.";
            return null;
        }
        return slot;
    }

    /// <summary>
    /// Compares item id and store id exactly and locale ignoring case, so "en-US" and "en-us" count
    /// as one page; the version is not compared.
    /// </summary>
    private static bool SamePage(ContentRef a, ContentRef b)
        => a.ItemId == b.ItemId
        && string.Equals(a.StoreId, b.StoreId, StringComparison.Ordinal)
        && string.Equals(a.Locale, b.Locale, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only builds the exception; the caller decides whether to throw it.
    /// </summary>
    private static ContentRevisionConflictException PageChangedSinceShown(string current)
        => new(current, ContentRevisionConflictKind.Changed,
            "The page changed since you saw it, so nothing was linked. Reload the page and drop the item again.");

    /// <summary>
    /// Matches by object identity, so an equal but distinct `PlacedComponent` instance is not
    /// found.
    /// </summary>
    private static int IndexIn(CompositionSlot slot, PlacedComponent placed)
    {
        for (int index = 0; index < slot.Components.Count; index++)
        {
            if (ReferenceEquals(slot.Components[index], placed))
                return index;
        }
        // When the component is absent it returns `int.MaxValue / 2`, which is larger than any
        // index the loop can return.
        return int.MaxValue / 2;
    }

    /// <summary>
    /// Copies each source under its own name beneath <paramref name="parent"/>, in
    /// order, stopping at the first copy that does not succeed. What was copied before
    /// the stop stays and is recorded for undo.
    /// </summary>
    public async Task<ContractMultiCopy> CopyToParentAsync(
        IReadOnlyList<ContentEditCoordinate> sources,
        IReadOnlyList<string> names,
        IReadOnlyList<IReadOnlyCollection<Guid>> exclusions,
        ContentEditCoordinate parent,
        bool deep,
        EditOperation? operation)
    {
        // Names the first null argument in the order sources, names, exclusions, parent.
        if (sources == null || names == null || exclusions == null || parent == null)
            throw new ArgumentNullException(sources == null ? nameof(sources)
                : names == null ? nameof(names)
                : exclusions == null ? nameof(exclusions)
                : nameof(parent));
        // The three lists run in parallel by index. An empty or misaligned set throws rather than
        // returning a refusal.
        if (sources.Count == 0 || sources.Count != names.Count || sources.Count != exclusions.Count)
            throw new ArgumentException("Every source is copied under one name, with its own exclusions.", nameof(names));

        // The parent must resolve to an exact reference that is not moving; `ExactReferenceOf`
        // returns null otherwise.
        ContentRef? parentReference = ExactReferenceOf(parent);
        if (parentReference == null)
            return CopyRefused($"No contract backend serves the target parent's store ({parent.Item.StoreId}); nothing was copied.");
        ContentBackend? backend = _stores.Resolve(parentReference);
        if (backend == null)
            return CopyRefused($"No contract backend serves the target parent's store ({parent.Item.StoreId}); nothing was copied.");
        // Copying needs both the mutation service and the declared Copy operation.
        if (backend.Mutations == null || !backend.Capabilities.Supports(ContentOperation.Copy))
            return CopyRefused($"The store {backend.StoreId} does not declare copying; nothing was copied.");
        // Copy Excluding is required only when at least one source has a non-empty exclusion set.
        if (exclusions.Any(excluded => excluded != null && excluded.Count > 0)
            && !backend.Capabilities.Supports(ContentOperation.CopyExcluding))
            return CopyRefused($"The store {backend.StoreId} does not declare a copy that leaves items out, and the export filters leave items of this copy out; nothing was copied.");

        // Every source is checked against the parent's backend id before any write, so a refusal
        // here leaves the store untouched.
        List<ContentRef> references = new();
        foreach (ContentEditCoordinate source in sources)
        {
            ContentRef? reference = ExactReferenceOf(source);
            ContentBackend? served = reference == null ? null : _stores.Resolve(reference);
            if (reference == null || served == null
                || !string.Equals(served.BackendId, backend.BackendId, StringComparison.Ordinal))
                return CopyRefused("A copy source is not served by the target parent's store; nothing was copied.");
            references.Add(reference);
        }

        List<MutationReceipt> receipts = new();
        List<Guid> copies = new();
        string? stopped = null;
        bool half = false;
        MutationOutcome? stoppedBy = null;
        IReadOnlyList<MutationReceipt> inPart = Array.Empty<MutationReceipt>();
        // Writes run one at a time in source order. `stopped` ends the loop at the first copy that
        // does not succeed, and earlier copies stay in place.
        for (int index = 0; index < references.Count && stopped == null; index++)
        {
            string name = names[index];
            MutationOutcome outcome;
            try
            {
                // Exclusions are sent only on a deep copy; a shallow copy ignores them.
                IReadOnlyCollection<Guid>? excluded = deep && exclusions[index] != null && exclusions[index].Count > 0
                    ? exclusions[index]
                    : null;
                outcome = await backend.Mutations.CopyAsync(new ContentCopy(
                    references[index], parentReference, name, deep, null, null, excluded)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A thrown error stops the loop with its message; the copies made so far are still
                // stamped below.
                stopped = $"{Quote(name)} was not copied: {exception.Message}";
                break;
            }
            if (outcome is MutationOutcome.Succeeded succeeded)
            {
                // The new item's id is the first touched reference of the receipt, and listeners
                // are told it was saved.
                receipts.Add(succeeded.Receipt);
                copies.Add(succeeded.Receipt.Touched[0].ItemId);
                _changes?.Notify(new ChangeNotice(succeeded.Receipt.Touched[0], ContentChangeKind.Saved,
                    backend.BackendId));
                continue;
            }
            // Partial and Uncertain outcomes mark the stop as half done, which changes the note
            // and the history reason later.
            half = outcome is MutationOutcome.Partial || outcome is MutationOutcome.Uncertain;
            stoppedBy = outcome;
            // `KeepCompleted` gives the receipts the stopping outcome completed in part, so
            // `InPartNote` can name them.
            inPart = KeepCompleted(outcome, backend, receipts);
            // A conflict on the very first write throws, because nothing was written. After at
            // least one copy it is reported in the note instead, so the earlier copies keep their
            // undo.
            if (receipts.Count == 0 && outcome is MutationOutcome.Conflict conflict)
                throw new ContentRevisionConflictException(conflict.CurrentRevision == null
                        ? "An item changed since it was opened. Reload before copying again."
                        : $"An item changed since it was opened (now at revision {conflict.CurrentRevision.Value}). Reload before copying again.",
                    ContentRevisionConflictKind.Changed, null);
            // A rejection with nothing copied uses `Describe`'s text; otherwise the note names the
            // source that failed.
            stopped = receipts.Count == 0 && outcome is MutationOutcome.Rejected rejected
                ? Describe(rejected)
                : $"{Quote(name)} was not copied: {OutcomeText(outcome)}";
        }

        // With nothing copied, no history is stamped. A half-done write leaves a reason telling
        // the user to review rather than repeat.
        if (receipts.Count == 0)
        {
            if (half && operation != null)
                operation.HistoryUnavailableReason = "The write was sent but not acknowledged. Refresh and review the parent's children; do not repeat it.";
            return new ContractMultiCopy(stopped ?? "Nothing was copied.", null, Array.Empty<Guid>());
        }
        if (operation != null)
        {
            // A single copy is stamped as an ordinary one-receipt row at the receipt's new
            // revision.
            if (receipts.Count == 1)
            {
                MutationReceipt receipt = receipts[0];
                ContractHistory.Stamp(operation, receipt, backend.BackendId, null, false);
                operation.ContentWriteReceipt = ToWriteReceipt(receipt, receipt.Touched[0], false);
                _chain.Record(receipt.Touched[0], receipt.NewRevision, null);
            }
            else
            {
                // Each step's fence is the revision a fresh read shows now, falling back to the
                // receipt's revision when the read yields nothing.
                List<ContractHistoryStep> steps = new();
                foreach (MutationReceipt receipt in receipts)
                {
                    RevisionToken fence = (await FreshViewAsync(backend, receipt.Touched[0]).ConfigureAwait(false))?.Revision
                        ?? receipt.NewRevision;
                    steps.Add(new ContractHistoryStep(receipt, fence));
                }
                ContractHistory.StampMany(operation, steps, backend.BackendId, ContentOperation.Copy);
                foreach (ContractHistoryStep step in steps)
                    _chain.Record(step.Receipt.Touched[0], step.Fence, null);
            }
        }
        if (stopped == null)
            return new ContractMultiCopy(null, null, copies);

        // The loop stops at the first failure, so the first `copies.Count` names are exactly the
        // ones copied.
        List<string> copied = copies.Select((_, index) => Quote(names[index])).ToList();
        // For example, with three sources and the second failing, the note says the copy stopped
        // after 1 write and lists the first name as copied.
        string note = $"Stopped after {copies.Count.ToString(CultureInfo.InvariantCulture)} of the copy's writes: {stopped}"
            + (half ? InPartNote(stoppedBy, inPart, " That copy was made in part and is not in this change's undo; review it.") : string.Empty)
            + $" Copied: {(copied.Count == 0 ? "none in full" : string.Join(", ", copied))}. Undo removes what was copied.";
        return new ContractMultiCopy(null, note, copies);
    }

    /// <summary>
    /// Clones each source under its own name beneath <paramref name="parent"/> through
    /// the store's clone extension, and records the clones made on the operation.
    /// </summary>
    public async Task<ContractDispatchResult> CloneToParentAsync(CloneItemsOperation operation,
        IReadOnlyList<ContentEditCoordinate> sources, IReadOnlyList<string> names,
        ContentEditCoordinate parent, bool deep, IContentExtensions? extensions)
    {
        // Unlike the copy, null lists here throw `ArgumentException` with the names parameter, not
        // `ArgumentNullException`.
        if (operation == null) throw new ArgumentNullException(nameof(operation));
        if (sources == null || names == null || parent == null || sources.Count == 0 || sources.Count != names.Count)
            throw new ArgumentException("Every source is cloned under one name.", nameof(names));

        ContentRef? parentReference = ExactReferenceOf(parent);
        ContentBackend? backend = parentReference == null ? null : _stores.Resolve(parentReference);
        if (parentReference == null || backend == null)
            return ContractDispatchResult.Failed($"No contract backend serves the target parent's store ({parent.Item.StoreId}); nothing was cloned.");

        // All sources must share the parent's backend; the first that does not refuses the whole
        // clone before anything is sent.
        List<NamedSource> named = new();
        for (int index = 0; index < sources.Count; index++)
        {
            ContentRef? source = ExactReferenceOf(sources[index]);
            ContentBackend? served = source == null ? null : _stores.Resolve(source);
            if (source == null || served == null
                || !string.Equals(served.BackendId, backend.BackendId, StringComparison.Ordinal))
                return ContractDispatchResult.Failed("A clone source is not served by the target parent's store; nothing was cloned.");
            named.Add(new NamedSource(source, names[index]));
        }

        // Cloning depends on the store publishing a clone extension, not on the backend's declared
        // capabilities.
        IClonePlacementExtension? clones = CloneExtensionOf(extensions, backend.StoreId);
        if (clones == null)
            return ContractDispatchResult.Failed($"The store {backend.StoreId} has no clones (it publishes no clone extension); nothing was cloned.");

        // All sources go out in a single request, so the store answers once for the whole set.
        MutationOutcome outcome = await clones.CloneAsync(new CloneRequest(named, parentReference, deep))
            .ConfigureAwait(false);
        ContentRef touched = outcome is MutationOutcome.Succeeded succeeded
            ? succeeded.Receipt.Touched[0]
            : parentReference;
        ContractDispatchResult result = Complete(outcome, operation, null, touched, backend.BackendId, null,
            null, null, null);
        // Clones are stamped only on success and after `Complete` has recorded the outcome.
        if (outcome is MutationOutcome.Succeeded made)
            StampClones(operation, clones.ClonesMadeBy(made.Receipt));
        return result;
    }

    private ContentRef? ExactReferenceOf(ContentEditCoordinate? coordinate)
    {
        // Returns null instead of throwing for any coordinate that cannot be resolved.
        if (coordinate == null) return null;
        try
        {
            // A store found by name supplies its canonical id. Otherwise the raw id is kept only
            // if the resolver serves it directly.
            string? storeId = _stores.StoreNamed(coordinate.Item.StoreId)?.Id;
            if (string.IsNullOrWhiteSpace(storeId))
                storeId = _stores.Resolve(coordinate.Item.StoreId) != null ? coordinate.Item.StoreId : null;
            if (storeId == null) return null;
            ContentRef? reference = ContractCoordinates.ToReference(_stores, new ContentEditCoordinate(
                new ContentItemAddress(storeId, coordinate.Item.ItemId), coordinate.Locale, coordinate.Version));
            // A reference that is moving counts as unresolved, so no write targets it.
            return reference == null || reference.IsMoving ? null : reference;
        }
        catch (Exception)
        {
            // Lookup failures of any kind become null, which callers turn into their own "no
            // backend" refusal.
            return null;
        }
    }

    private static ContractMultiCopy CopyRefused(string reason)
        => new(reason, null, Array.Empty<Guid>());

    internal static string NotSaveableRefusal(string fieldName, string reason)
        => $"'{fieldName}' is not saved as a field: {reason} Nothing was saved.";

    /// <summary>
    /// Blank ids and a missing extension registry both give null.
    /// </summary>
    internal ISystemFieldSaveExtension? SystemFieldSaveOf(string? storeId)
        => string.IsNullOrWhiteSpace(storeId)
            ? null
            : _extensions?.Of<ISystemFieldSaveExtension>(storeId!);

    private async Task<ContractDispatchResult> TrySystemFieldSaveAsync(EditFieldOperation field,
        ContentBackend backend, EditingView view, ContentRef reference, RevisionToken? expected,
        Func<string> itemName, bool schemaMoved)
    {
        // An empty field id never looks up the extension and ends in `FieldNotFoundRefusal`.
        ISystemFieldSaveExtension? extension = field.FieldId == Guid.Empty
            ? null
            : _extensions?.Of<ISystemFieldSaveExtension>(reference.StoreId);
        SystemFieldValue? system = extension?.SystemFieldOf(reference, field.FieldId);
        if (extension == null || system == null)
            return ContractDispatchResult.Failed(FieldNotFoundRefusal);
        // Refusals are checked in a fixed order: read-only field, view not editable, schema moved,
        // then the canonical wire check. The first one that applies is returned.
        string? readOnly = extension.ReadOnlyReasonOf(field.FieldId);
        if (readOnly != null)
            return ContractDispatchResult.Failed(NotSaveableRefusal(system.Name, readOnly));
        if (!view.CanEdit)
            return ContractDispatchResult.Failed(view.ReadOnlyReason);
        if (schemaMoved)
            return ContractDispatchResult.Failed(SchemaMovedRefusal);
        string? wireRefusal = CanonicalFieldWire.Refusal(field, null);
        if (wireRefusal != null)
            return ContractDispatchResult.Failed(wireRefusal);

        // The expected revision goes to the store with the value, so the store can refuse a write
        // against a changed item.
        MutationOutcome outcome = await extension.SaveSystemFieldAsync(reference, field.FieldId, field.Value, expected)
            .ConfigureAwait(false);
        // `itemName` is invoked only here, after every refusal has passed.
        return Complete(outcome, field, field, reference, backend.BackendId, null, system.Name, itemName(),
            system.NativeValue);
    }

    private static string? LabelOf(ContentBackend backend, EditingView view)
    {
        // A missing browse service, description or blank name all give null.
        string? name = backend.Browse?.Describe(view.Reference)?.Name;
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// Matches contract rows of field edits saved with neither an expected coordinate nor an
    /// expected revision.
    /// </summary>
    internal static bool IsUncheckedSaveRow(EditOperation operation)
        => operation is EditFieldOperation
        && ContractHistory.IsContractRow(operation)
        && operation.ExpectedCoordinate == null
        && operation.ExpectedRevision == null
        && (operation.ContractHistory!.Operation == ContentOperation.Save.ToString()
            || operation.ContractHistory.Operation == ContentOperation.Save.ToString());

    internal static string NoCloneDetachRefusal(string? store)
        => $"The store '{store ?? string.Empty}' keeps no clones it can unlink from their source; nothing was unlinked.";

    internal static string NoVersionListRefusal(string? store)
        => $"The store '{store ?? string.Empty}' does not list this item's versions; nothing was unlinked.";

    /// <summary>
    /// Unlinks every version of an item, in every locale, that names a source item.
    /// Each version is unlinked at its current revision; the first that fails stops the
    /// rest, and what was unlinked before it is recorded for undo.
    /// </summary>
    public async Task<ContractUnclone> TryUncloneAsync(UncloneItemOperation operation, ContentEditCoordinate shown)
    {
        if (operation == null) throw new ArgumentNullException(nameof(operation));
        (ContentBackend? backend, ContentRef? item, string? storeId, string? refusal) =
            BackendAndReferenceOf(shown, ContentOperation.Save);
        if (refusal != null)
            return new ContractUnclone(refusal, null, 0);

        ICloneDetachExtension? detach = _extensions?.Of<ICloneDetachExtension>(storeId!);
        if (detach == null)
            return new ContractUnclone(NoCloneDetachRefusal(storeId), null, 0);
        IContentBrowse? browse = backend!.Browse;
        if (browse == null)
            return new ContractUnclone(NoVersionListRefusal(storeId), null, 0);

        List<ContentRef> clones = new();
        // When the store lists no locales, only the item's own locale is searched.
        foreach (string locale in browse.LocalesOf(item!) ?? new[] { item!.Locale })
        {
            IReadOnlyList<ContentVersion>? versions = browse.VersionsOf(item, locale);
            // A locale whose versions cannot be listed refuses the whole unclone, even if other
            // locales were already scanned.
            if (versions == null)
                return new ContractUnclone(NoVersionListRefusal(storeId), null, 0);
            foreach (ContentVersion version in versions)
            {
                ContentRef candidate = new(item.StoreId, item.ItemId, locale, version.Selector);
                // A version counts as a clone when the store reports a source for it.
                if (browse.SourceOf(candidate) != null)
                    clones.Add(candidate);
            }
        }
        if (clones.Count == 0)
            return new ContractUnclone(NotACloneRefusal, null, 0);

        // Every clone is read once before any write, so a version with no view or no revision
        // refuses everything without partial changes.
        foreach (ContentRef clone in clones)
        {
            EditingView? view = await FreshViewAsync(backend, clone).ConfigureAwait(false);
            if (view == null)
                return new ContractUnclone(NoViewRefusal(storeId, "unlinked"), null, 0);
            if (view.Revision == null)
                return new ContractUnclone(view.ReadOnlyReason ?? NoViewRefusal(storeId, "unlinked"), null, 0);
        }

        string name = browse.Describe(item)?.Name ?? item.ItemId.ToString("B");
        List<MutationReceipt> receipts = new();
        string? stopped = null;
        bool half = false;
        foreach (ContentRef clone in clones)
        {
            // Each clone is read again right before its write, so the unlink carries the revision
            // current at that moment.
            EditingView? view = await FreshViewAsync(backend, clone).ConfigureAwait(false);
            if (view?.Revision == null)
            {
                stopped = $"a version of {Quote(name)} could not be read before it was unlinked.";
                break;
            }
            // The revision lets the store refuse an unlink against a version that changed after
            // this read.
            MutationOutcome outcome = await detach.DetachFromSourceAsync(view.Reference, view.Revision)
                .ConfigureAwait(false);
            if (outcome is MutationOutcome.Succeeded succeeded)
            {
                receipts.Add(succeeded.Receipt);
                _changes?.Notify(new ChangeNotice(succeeded.Receipt.Touched[0], ContentChangeKind.Saved,
                    backend.BackendId));
                continue;
            }
            // Partial or Uncertain marks the failed version as changed in part, which adds the
            // review sentence to the note.
            half = outcome is MutationOutcome.Partial || outcome is MutationOutcome.Uncertain;
            stopped = $"version {view.Reference.Version!.Value} ({view.Reference.Locale}) of {Quote(name)} was not unlinked: {OutcomeText(outcome)}";
            break;
        }

        // With nothing unlinked, nothing is stamped. A half-done write records why history is
        // unavailable instead.
        if (receipts.Count == 0)
        {
            if (half)
                operation.HistoryUnavailableReason = "The write was sent but not acknowledged. Refresh and review the item; do not repeat it.";
            return new ContractUnclone(stopped ?? NotACloneRefusal, null, 0);
        }

        // As with copies, each fence is the revision a fresh read shows now, or the receipt's
        // revision when the read fails.
        List<ContractHistoryStep> steps = new();
        foreach (MutationReceipt receipt in receipts)
        {
            RevisionToken fence = (await FreshViewAsync(backend, receipt.Touched[0]).ConfigureAwait(false))?.Revision
                ?? receipt.NewRevision;
            steps.Add(new ContractHistoryStep(receipt, fence));
        }
        ContractHistory.StampMany(operation, steps, backend.BackendId, ContentOperation.Save);
        foreach (ContractHistoryStep step in steps)
            _chain.Record(step.Receipt.Touched[0], step.Fence, null);

        if (stopped == null)
            return new ContractUnclone(null, null, receipts.Count);
        // For example, four clone versions with the third failing give "Stopped after 2 of 4
        // versions", followed by the reason.
        return new ContractUnclone(null,
            $"Stopped after {receipts.Count.ToString(CultureInfo.InvariantCulture)} of {clones.Count.ToString(CultureInfo.InvariantCulture)} versions: {stopped}"
            + (half ? " That version was changed in part and is not in this change's undo; review it." : string.Empty)
            + " Undo puts back what was unlinked.",
            receipts.Count);
    }

    /// <summary>
    /// Unclones are always stamped as multi-receipt rows, so only that shape matches.
    /// </summary>
    internal static bool IsUncloneRow(EditOperation operation)
        => operation is UncloneItemOperation && ContractHistory.IsMultiReceiptRow(operation);

    /// <summary>
    /// Gives either a view or a refusal, never both.
    /// </summary>
    private static async Task<(EditingView? View, string? Refusal)> ViewForSaveAsync(
        ContentBackend backend, ContentRef reference, RevisionToken? expected)
    {
        EditingView? view;
        try
        {
            // The load is asked for a view fit to save at the expected revision; a store refusal
            // becomes the returned text.
            view = await backend.Editable!.LoadForEditingAsync(reference, EditingViewOptions.ForSave(expected))
                .ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException exception)
        {
            return (null, exception.Message);
        }
        if (view != null)
            return (view, null);
        // A null view from a backend that refuses this person's writes reports that refusal.
        if (backend.Editable is PersonWritesRefused refused)
            return (null, refused.Refusal);
        // Otherwise the store's refusal for the serving person is used, or
        // `NoLongerReadableRefusal` when there is none.
        return (null, PersonReadRoute.StoreRefusalFor(reference.StoreId, PersonReadRoute.ServingPerson())
            ?? NoLongerReadableRefusal);
    }
}
