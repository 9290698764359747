/*
 * Routes requested content edits to store-level actions addressed by an exact coordinate of store,
 * item id, locale and version. Workflow commands are loaded at that coordinate, cross-checked, and
 * handed to the store's workflow extension. A create is first qualified against its parent and
 * stamped with a requested parent coordinate and requested item id, and those same fields later
 * decide whether a history row may be reused, undone by a revision-fenced delete, or redone.
 * Rename and delete build history operations that run through Execute, while copy and clone load a
 * placement set and go through the contract dispatcher. Many steps write onto the operation they
 * receive, and later steps read those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Export;
using Ixrovik.Extensions.Workflow;
using Ixrovik.Utils;

namespace Ixrovik.Operations;

public partial class EditService
{
    /// <summary>
    /// Yields one readable line for each restriction named in Changed, always in this fixed order
    /// whatever order Changed lists them in. Names match ordinally, so "Publish" does not match
    /// "publish", and a null Changed yields nothing. For example, Changed = ["unpublish",
    /// "neverPublish"] with NeverPublish true yields "Publishable: no" and then "Unpublish at: …".
    /// The version lines print an empty version when Item is null.
    /// </summary>
    private static IEnumerable<string> RestrictionLines(SetPublishingRestrictionsOperation operation)
    {
        var named = new HashSet<string>(operation.Changed ?? new List<string>(), StringComparer.Ordinal);
        if (named.Contains("neverPublish"))
            yield return "Publishable: " + (operation.NeverPublish ? "no" : "yes");
        if (named.Contains("publish"))
            yield return "Publish from: " + FormatUtc(operation.Publish);
        if (named.Contains("unpublish"))
            yield return "Unpublish at: " + FormatUtc(operation.Unpublish);
        if (named.Contains("hideVersion"))
            yield return $"Version {operation.Item?.Version} publishable: " + (operation.HideVersion ? "no" : "yes");
        if (named.Contains("validFrom"))
            yield return $"Version {operation.Item?.Version} valid from: " + FormatUtc(operation.ValidFrom);
        if (named.Contains("validTo"))
            yield return $"Version {operation.Item?.Version} valid to: " + FormatUtc(operation.ValidTo);
    }

    /// <summary>
    /// Execute a workflow command on the exact requested coordinate. A store
    /// publishes workflow commands only when it serves an authoritative workflow
    /// model there; no other store is a history-safe no-op.
    /// </summary>
    public ContentWorkflowResult ExecuteWorkflowCommand(
        ContentEditCoordinate coordinate,
        string commandId,
        string comment)
    {
        if (coordinate == null)
            throw new ArgumentNullException(nameof(coordinate));
        // Every part of the coordinate must be present. A version of 0 or below is refused here
        // rather than resolved to some current version.
        if (coordinate.Item == null
            || string.IsNullOrWhiteSpace(coordinate.Item.StoreId)
            || coordinate.Item.ItemId == Guid.Empty
            || string.IsNullOrWhiteSpace(coordinate.Locale)
            || coordinate.Version <= 0)
            throw new ContentWriteUnavailableException(
                "An exact versioned workflow coordinate is required.");

        var loaded = GetContentItem(new ItemDescriptor(
            coordinate.Item.ItemId, coordinate.Locale, coordinate.Version)
        { Database = coordinate.Item.StoreId });
        // The loaded item is compared field by field, with ordinal string matches, against the
        // request. A store that answers with another version, locale or store is refused rather
        // than acted on: asking for "en" v3 and getting v2 throws.
        if (loaded == null || loaded.Id != coordinate.Item.ItemId
            || loaded.Version != coordinate.Version
            || !string.Equals(loaded.StoreId, coordinate.Item.StoreId, StringComparison.Ordinal)
            || !string.Equals(loaded.LanguageName, coordinate.Locale, StringComparison.Ordinal))
            throw new ContentWriteUnavailableException(
                "The workflow target is unavailable at the exact requested coordinate.");

        try
        {
            // Once the check above has passed, the loaded values equal the requested ones, so the
            // command runs on exactly what was asked for.
            return ExecuteThroughStoreWorkflow(
                loaded.StoreId, loaded.Id, loaded.LanguageName, loaded.Version,
                commandId, comment);
        }
        catch (Exception exception)
        {
            // The log entry carries the path and the full coordinate. The original exception is
            // then rethrown unchanged, so callers see the store's own failure.
            _traceLog.Error<EditService>(
                $"Error executing workflow command '{commandId}' for exact item '{loaded.Path}' " +
                $"in store '{loaded.StoreId}' ({ContentIdFormat.Braced(loaded.Id)}, " +
                $"{loaded.LanguageName} v{loaded.Version}).",
                exception);
            throw;
        }
    }

    /// <summary>
    /// Descriptor-based overload. It makes none of the equality checks of the coordinate overload
    /// and acts on whatever store, locale and version GetContentItem returns. It returns null when
    /// nothing is found.
    /// </summary>
    public ContentWorkflowResult ExecuteWorkflowCommand(
        ItemDescriptor itemDescriptor,
        string commandId,
        string comment)
    {
        var item = GetContentItem(itemDescriptor);
        if (item == null)
            return null;

        try
        {
            return ExecuteThroughStoreWorkflow(
                item.StoreId, item.Id, item.LanguageName, item.Version,
                commandId, comment);
        }
        catch (Exception exception)
        {
            _traceLog.Error<EditService>($"Error executing workflow command '{commandId}' for item '{item.Path}' ({ContentIdFormat.Braced(item.Id)}).", exception);
            throw;
        }
    }

    /// <summary>
    /// Shared wording for the refusal raised when a store has no workflow extension.
    /// </summary>
    internal static string WorkflowCommandsUnavailable(string storeId)
        => "Workflow commands are not available in store '" + storeId
           + "': it publishes no workflow extension.";

    /// <summary>
    /// Checks run in this order: the store must publish a workflow extension, the item must have a
    /// contract reference, and then the command id must parse as a GUID.
    /// </summary>
    private ContentWorkflowResult ExecuteThroughStoreWorkflow(
        string storeId, Guid itemId, string locale, int version,
        string commandId, string comment)
    {
        // A missing extension registry and a store without the extension are treated alike: both
        // are refused with PublishingUnavailable.
        var workflows = _extensions?.Of<IWorkflowCommandsExtension>(storeId);
        if (workflows == null)
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.PublishingUnavailable,
                WorkflowCommandsUnavailable(storeId));
        var reference = ContractRefOf(storeId, itemId, locale, version);
        if (reference == null)
            throw new ContentWriteUnavailableException(
                "The workflow target cannot be addressed in its store at the exact requested coordinate.");
        // A malformed id is a no-op only where the item has no workflow.
        if (!Guid.TryParse(commandId, out var workflowCommand))
        {
            // A non-GUID command id throws only when the item has a workflow. Otherwise it returns
            // null, so "approve" sent to an item with no workflow does nothing.
            return workflows.HasWorkflow(reference)
                ? throw new ArgumentException(
                    "Invalid workflow command id '" + commandId + "'.", nameof(commandId))
                : null;
        }
        return workflows.Execute(reference, workflowCommand, comment);
    }

    /// <summary>
    /// Decides whether a create that has no RequestedParentCoordinate yet can take the contract
    /// create path. False leaves the operation on its other path. refusal is set only when type-key
    /// resolution fails. Type-key resolution and branch inference run before the final
    /// qualification checks, so the operation may already carry a resolved template or branch when
    /// false is returned.
    /// </summary>
    private bool TryQualifyLegacyCreateIntent(
        CreateItemOperation operation,
        Ixrovik.Security.ContentSubject subject,
        out string refusal)
    {
        refusal = null;
        var namesTypeKey = !string.IsNullOrWhiteSpace(operation.TypeKey);
        // Operations that already hold a parent coordinate are skipped. MainItem must exist
        // because it supplies the parent's locale, version and store. At least one of type key,
        // template or branch must be named.
        if (_contentStores == null
            || operation.RequestedParentCoordinate != null
            || operation.MainItem == null
            || operation.ParentId == Guid.Empty
            || (!namesTypeKey
                && operation.TemplateId == Guid.Empty
                && (operation.BranchId ?? Guid.Empty) == Guid.Empty))
            return false;

        // The parent is looked up in MainItem's store, language and version, and read under the
        // given subject.
        var parent = new ItemDescriptor(
            operation.ParentId,
            operation.MainItem.Language,
            operation.MainItem.Version)
        { Database = operation.MainItem.Database };
        var parentItem = GetContentItem(parent, subject);
        // The loaded parent must match the requested id and language and have a non-negative
        // version. A positive requested version must match exactly, while 0 accepts any version:
        // requesting v0 and loading v4 passes, but requesting v2 and loading v4 returns false.
        if (parentItem == null
            || parentItem.Id != operation.ParentId
            || parentItem.Version < 0
            || string.IsNullOrWhiteSpace(parentItem.StoreId)
            || !string.Equals(parentItem.LanguageName, parent.Language, StringComparison.Ordinal)
            || (parent.Version > 0 && parentItem.Version != parent.Version))
            return false;

        // A TypeKey the client named resolves at the qualified parent, and the
        // operation then carries the resolved template or branch.
        if (namesTypeKey && operation.TemplateId == Guid.Empty)
        {
            // A type key is resolved only when neither a template nor a branch is set. An already
            // named branch takes precedence over the type key here.
            if ((operation.BranchId ?? Guid.Empty) == Guid.Empty
                && !ResolveRequestedTypeKey(operation, parentItem.StoreId, parentItem.Id,
                    parentItem.LanguageName, parentItem.Version, out refusal))
                return false;
        }

        // Infer the insert-option branch before choosing the create path.
        InferInsertOptionBranch(operation, parentItem.StoreId);
        // A branch create and a plain contract create are qualified by different checks against
        // the parent's store.
        var qualifies = (operation.BranchId ?? Guid.Empty) != Guid.Empty
            ? QualifiesBranchCreate(parentItem.StoreId)
            : QualifiesContractCreate(parentItem.StoreId);
        // The parent version is tested after type-key resolution, so a refused version can leave a
        // resolved template or branch on the operation.
        if (!qualifies || !CreateAdmitsParentVersion(parentItem.Version, parentItem.StoreId))
            return false;

        // The coordinate is built from the loaded parent, not from MainItem. Later history reuse
        // and undo compare against this stored value.
        operation.RequestedParentCoordinate = new ContentEditCoordinate(
            new ContentItemAddress(parentItem.StoreId, parentItem.Id),
            parentItem.LanguageName,
            parentItem.Version);
        // Some callers state parentItemId without the request-scoped
        // content id that later history envelopes require. Distinguish that from
        // an explicit child identity. Only stamp a difference after the store
        // actually creates its exact answered coordinate; otherwise a provider
        // collision/refusal must not be misread as an own partial create.
        operation.RequestedItemIdWasExplicit = operation.ItemId != Guid.Empty;
        // Snapshot of ItemId at qualification time. Guid.Empty means the caller named no child id,
        // which ValidateReceiptCreateHistoryReuse requires to stay empty on replay.
        operation.RequestedItemId = operation.ItemId;
        return true;
    }

    /// <summary>
    /// A resolved branch wins: it is stored and TypeKey is cleared. Otherwise the resolved template
    /// is stored and TypeKey is kept. A resolution refusal is passed through to the caller.
    /// </summary>
    private bool ResolveRequestedTypeKey(CreateItemOperation operation,
        string storeId, Guid parentId, string parentLocale, int parentVersion,
        out string refusal)
    {
        refusal = null;
        if (!TryResolveCreateTarget(ContentReads, storeId, operation.TypeKey,
                parentId, parentLocale, parentVersion,
                out var templateId, out var branchId, out var resolveRefusal))
        {
            refusal = resolveRefusal;
            return false;
        }
        if ((branchId ?? Guid.Empty) != Guid.Empty)
        {
            operation.BranchId = branchId;
            operation.TypeKey = null;
        }
        else
        {
            operation.TemplateId = templateId;
        }
        return true;
    }

    /// <summary>
    /// Needs a contract dispatcher and an own backend for the store that exposes mutations and
    /// declares Create support.
    /// </summary>
    private bool QualifiesContractCreate(string storeId)
    {
        if (ContractDispatcher == null)
            return false;
        var backend = OwnBackendOf(storeId);
        return backend?.Mutations != null
            && backend.Capabilities.Supports(ContentOperation.Create);
    }

    /// <summary>
    /// Positive versions always pass. Version 0 passes only in a versioned store, and negative
    /// versions never pass. For example, v0 in an unversioned store returns false.
    /// </summary>
    private bool CreateAdmitsParentVersion(int parentVersion, string storeId)
    {
        if (parentVersion > 0)
            return true;
        return parentVersion == 0
            && StoreVersioningOf(storeId) == ContentVersioning.Versioned;
    }

    /// <summary>
    /// Refuse an initial value the store's field rules would reject.
    /// Initial values reach the store through the create intent; this is the
    /// choke point that keeps them as well formed as the explicit path. Null
    /// when everything fits, the reason otherwise.
    /// </summary>
    internal static string ValidateInitialFieldValues(string storeId,
        ContentTypeView type,
        IEnumerable<KeyValuePair<Guid, string>> initialFields)
    {
        // With no type or no values there is nothing to check, so the result is null.
        if (type == null || initialFields == null)
            return null;
        foreach (var entry in initialFields)
        {
            // Values for field ids the type does not define are skipped, not refused.
            var field = type.Field(entry.Key);
            if (field == null)
                continue;
            // Each value is checked against the store's media-field rules for that field. The
            // first refusal in enumeration order is returned.
            var refusal = StoreMediaFields.Refusal(
                storeId, StoreMediaFields.FactsOf(field), entry.Value);
            if (refusal != null)
                return refusal;
        }
        return null;
    }


    /// <summary>
    /// True only when the stores differ ordinally and the requested store is a non-blank name the
    /// catalog finds. A blank or unknown requested store counts as no difference. For example,
    /// loaded "master" and requested "web", with "web" in the catalog, gives true.
    /// </summary>
    private bool RequestedStoreDiffers(string loadedStore, string requestedStore)
        => !string.Equals(loadedStore, requestedStore, StringComparison.Ordinal)
           && _contentStores != null
           && !string.IsNullOrWhiteSpace(requestedStore)
           && _contentStores.Find(requestedStore) != null;

    /// <summary>
    /// Fills in the history view of a create after the store answered. It acts only for
    /// history-tracked creates whose receipt coordinate carries the requested id.
    /// </summary>
    private void StampRoutedRequestedIdentityCreation(CreateItemOperation operation,
        Ixrovik.Security.ContentSubject subject)
    {
        if (operation.ContractHistory == null)
            return;
        // An explicit request uses the snapshot taken at qualification. Otherwise the current
        // ItemId is used.
        var requested = operation.RequestedItemIdWasExplicit
            ? operation.RequestedItemId
            : operation.ItemId;
        var created = operation.ContentWriteReceipt?.Coordinate;
        if (created == null || requested == Guid.Empty || created.Item.ItemId != requested)
            return;
        ContentItemDescriptor loaded = null;
        try
        {
            // The read runs under the captured subject. A failed read falls through to the
            // receipt-built descriptor below.
            loaded = UnderCapturedSubject(subject, () => ReadExactCoordinate(created));
        }
        catch (Exception)
        {
        }
        // A read item with another id or parent is discarded, so history never describes an item
        // this create did not make.
        if (loaded != null && (loaded.Id != requested || loaded.ParentId != operation.ParentId))
            loaded = null;
        // Without a confirmed read, MainItem is built from the receipt coordinate and the
        // requested name, and the path stays null.
        operation.MainItem = loaded != null
            ? ItemDescriptors.From(loaded)
            : new ItemDescriptor(requested, created.Locale, created.Version)
            {
                Database = created.Item.StoreId,
                Name = operation.Name
            };
        operation.MainItemPath = loaded?.Path;
        operation.Title = "Create " + operation.Name;
        operation.Description = loaded?.Path;
    }

    /// <summary>
    /// A history id already in use may be reused only by the same creation request. That means the
    /// same parent coordinate, parent, template, type key, branch, name and initial fields, and an
    /// existing row that is a create and not undone. An explicit id must be non-empty and equal on
    /// both sides. An implicit id must still be Guid.Empty. Any mismatch throws.
    /// </summary>
    private static void ValidateReceiptCreateHistoryReuse(
        CreateItemOperation incoming,
        EditOperation existing)
    {
        if (!(existing is CreateItemOperation prior)
            || incoming.RequestedParentCoordinate == null
            || prior.RequestedParentCoordinate == null
            || !incoming.RequestedParentCoordinate.Equals(prior.RequestedParentCoordinate)
            || incoming.ParentId != prior.ParentId
            || incoming.TemplateId != prior.TemplateId
            || !string.Equals(incoming.TypeKey, prior.TypeKey, StringComparison.Ordinal)
            || (incoming.BranchId ?? Guid.Empty) != (prior.BranchId ?? Guid.Empty)
            || incoming.RequestedItemIdWasExplicit != prior.RequestedItemIdWasExplicit
            || (incoming.RequestedItemIdWasExplicit
                ? incoming.RequestedItemId == Guid.Empty || incoming.RequestedItemId != prior.RequestedItemId
                : incoming.RequestedItemId != Guid.Empty)
            || !string.Equals(incoming.Name, prior.Name, StringComparison.Ordinal)
            || !SameInitialFields(incoming.InitialFields, prior.InitialFields)
            || prior.Undone)
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.ProviderUnsupported,
                "This history identity already belongs to a different, unavailable, or undone creation request.");
        }
    }

    /// <summary>
    /// Null counts as empty. Equal counts plus every left key found in right with an ordinally
    /// equal value means equal. {"a":"1"} against null is unequal, and null against null is equal.
    /// </summary>
    private static bool SameInitialFields(
        Dictionary<string, string> left,
        Dictionary<string, string> right)
    {
        left ??= new Dictionary<string, string>();
        right ??= new Dictionary<string, string>();
        return left.Count == right.Count
            && left.All(entry => right.TryGetValue(entry.Key, out var value)
                && string.Equals(entry.Value, value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Undoes a receipt-backed create by deleting the exact created item under the receipt's
    /// revision fence. The returned reason is null only when the delete succeeded and history was
    /// saved. Otherwise it explains why the create stays as it was or why its state is latched.
    /// </summary>
    private async Task<(EditOperation Operation, string UndoReason)> UndoReceiptBackedCreateAsync(
        CreateItemOperation operation,
        Ixrovik.Security.ContentSubject subject)
    {
        var receipt = operation.CreationReceipt;
        // Undo needs a full receipt with no partial-creation evidence. The receipt must agree with
        // the stored parent coordinate and requested id, the current ItemId must still be the
        // requested id, and there must be an expected revision to fence on.
        if (receipt == null
            || operation.CreationPartialEvidence != null
            || operation.RequestedParentCoordinate == null
            || !receipt.ParentCoordinate.Equals(operation.RequestedParentCoordinate)
            || receipt.CreatedCoordinate.Item.ItemId != operation.RequestedItemId
            || operation.ItemId != operation.RequestedItemId
            || string.IsNullOrWhiteSpace(receipt.ExpectedRevision))
        {
            return (operation,
                "Not undoable: the provider did not supply an immutable creation identity, so the original created root cannot be distinguished from a replacement item.");
        }

        // Deletion goes only through the store's own backend with Delete support. A failure while
        // building the reference is treated like an unavailable backend.
        var backend = OwnBackendOf(receipt.CreatedCoordinate.Item.StoreId);
        ContentRef created = null;
        try
        {
            if (backend?.Mutations != null
                && backend.Capabilities.Supports(ContentOperation.Delete))
            {
                created = ContractCoordinates.ToReference(ContentReads, receipt.CreatedCoordinate);
            }
        }
        catch (Exception) { }
        if (created == null)
            return (operation, ReceiptRowUndoUnavailableReason);

        // Project the backend-owned undo fence rather than handing the raw
        // start revision down.
        var fence = ContractDispatcher?.UndoExpectationFor(receipt.CreatedCoordinate, receipt.ExpectedRevision)
            ?? receipt.ExpectedRevision;
        MutationOutcome outcome;
        try
        {
            outcome = await UnderCapturedSubject(subject,
                () => backend.Mutations.DeleteAsync(
                    new ContentDeletion(created, RevisionToken.From(fence), false)));
        }
        catch (Exception exception)
        {
            // An exception after dispatch cannot tell whether the delete happened, so undo and
            // redo are disabled rather than retried.
            return LatchUncertainCreateUndo(operation,
                "Creation undo was dispatched but its outcome is unknown. Do not repeat undo or redo; inspect the exact store coordinate.",
                exception);
        }
        // A fence mismatch means the item changed since creation, and it surfaces as a revision
        // conflict.
        if (outcome is MutationOutcome.Conflict)
            throw new ContentRevisionConflictException(null, default, null);
        // A store rejection leaves the operation untouched and returns the store's message as the
        // reason.
        if (outcome is MutationOutcome.Rejected refusal)
            return (operation, refusal.Message);
        // Any outcome other than the three handled here is treated like a lost acknowledgement.
        if (outcome is not MutationOutcome.Succeeded)
            return LatchUncertainCreateUndo(operation,
                "Creation undo was dispatched but returned no exact deletion acknowledgement. Do not repeat undo or redo; inspect the exact store coordinate.");

        // Only a proven exact deletion is represented as a receipt-backed redo.
        operation.CreationUndoReceipt = new ContentConditionalWriteReceipt(
            receipt.CreatedCoordinate, null, true, null, null, null, null);
        operation.Undone = true;
        operation.UndoDate = DateTime.UtcNow;
        // The item is already gone here, so a persistence or broadcast failure is recorded and
        // reported but does not undo the state change. The second save is best effort.
        try
        {
            _store.UpdateEditOperation(operation);
            BroadcastEditOp(operation);
        }
        catch (Exception exception)
        {
            RecordUnconfirmedHistory(operation, exception);
            operation.HistoryUnavailableReason =
                "The created item was deleted, but history completion could not be confirmed. Do not repeat undo or redo.";
            try { _store.UpdateEditOperation(operation); } catch { }
        }
        return (operation, string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason) ? null : operation.HistoryUnavailableReason);
    }

    /// <summary>
    /// True only for a non-branch create that still holds its creation receipt, with no partial
    /// evidence, a stored parent coordinate, a non-empty requested id, and an undo receipt
    /// confirming deletion at exactly the created coordinate.
    /// </summary>
    internal static bool RedoesAReceiptRow(EditOperation operation)
        => operation is CreateItemOperation create
           && create.CreationReceipt != null
           && create.CreationPartialEvidence == null
           && create.RequestedParentCoordinate != null
           && create.RequestedItemId != Guid.Empty
           && (create.BranchId ?? Guid.Empty) == Guid.Empty
           && create.CreationUndoReceipt?.Deleted == true
           && create.CreationReceipt.CreatedCoordinate.Equals(create.CreationUndoReceipt.Coordinate);

    /// <summary>
    /// The redo recreates the same identity: the requested id is restored to ItemId and marked
    /// explicit, so the replay passes the reuse check.
    /// </summary>
    private static void PrepareReceiptRowRedo(EditOperation operation)
    {
        if (!RedoesAReceiptRow(operation))
            return;
        var create = (CreateItemOperation)operation;
        create.RequestedItemIdWasExplicit = true;
        create.ItemId = create.RequestedItemId;
    }

    /// <summary>
    /// Applies only to history-tracked creates that hold a receipt. It clears the receipt, the undo
    /// receipt and the stored result so a fresh outcome can be recorded.
    /// </summary>
    private static void ClearReceiptRowOutcome(CreateItemOperation operation)
    {
        if (operation.CreationReceipt == null || operation.ContractHistory == null)
            return;
        operation.CreationReceipt = null;
        operation.CreationUndoReceipt = null;
        operation.CreationResult = null;
        operation.CreationResultSnapshot = null;
    }


    /// <summary>
    /// Freezes a create whose undo outcome is unknown. Undo and redo are disabled and the reason is
    /// recorded. Logging and saving are best effort, and the reason is always returned to the
    /// caller.
    /// </summary>
    private (EditOperation Operation, string UndoReason) LatchUncertainCreateUndo(
        CreateItemOperation operation,
        string reason,
        Exception error = null)
    {
        operation.HistoryUnavailableReason = reason;
        operation.CanUndo = false;
        operation.CanRedo = false;
        // A dispatch-boundary uncertainty is not an abandoned reservation.
        // Do not allow a fresh create to replay this row.
        operation.ExecutionStatus = "completed";
        if (error != null)
        {
            try { _traceLog.Error<EditService>(reason, error); }
            catch { }
        }
        // The uncertainty latch is diagnostic. Saving it must never replace
        // the already bounded outcome with the persistence exception the
        // latch is reporting, or complete the create as successful.
        try { _store.UpdateEditOperation(operation); } catch { }
        return (operation, reason);
    }


    /// <summary>
    /// Rename by exact addressed coordinate. The rename routes as one history
    /// step through the owning store; ExpectedRevision guards the stale-write
    /// case, and ItemId identifies the rename-history target.
    /// </summary>
    public async Task<ContentItemDescriptor> RenameContentItemAsync(
        ContentEditCoordinate coordinate,
        string expectedRevision,
        string newName,
        EditSession session,
        User user,
        ItemDescriptor mainItem,
        string callId = null,
        string toolCallId = null,
        string baseName = null)
    {
        // Arguments are checked before any store is touched. A blank expected revision has its own
        // exception type.
        if (coordinate == null)
            throw new ArgumentNullException(nameof(coordinate));
        if (string.IsNullOrWhiteSpace(expectedRevision))
            throw new ContentRevisionRequiredException();
        if (string.IsNullOrWhiteSpace(newName))
            throw new ArgumentException("New name is required", nameof(newName));
        if (session == null)
            throw new ArgumentNullException(nameof(session));
        if (_contentStores == null)
            throw new ContentWriteUnavailableException("The content store catalog is unavailable.");

        // The subject is resolved before Execute runs, so the read-back after the rename happens
        // as the initiating account.
        var initiatingSubject = ResolveExecutionAccount(session);
        // When this returns true, the operation carries no expected coordinate, revision or base
        // name.
        var fenced = AgentReadOfUnfencedStore(coordinate, expectedRevision);
        var operation = new RenameItemOperation
        {
            Id = callId ?? Guid.NewGuid().ToString(),
            Type = "rename-item",
            User = user ?? session.User,
            MainItem = mainItem,
            NewName = newName,
            ToolCallId = toolCallId,
            ItemId = coordinate.Item.ItemId,
            ExpectedCoordinate = fenced ? null : coordinate,
            ExpectedRevision = fenced ? null : expectedRevision,
            BaseName = fenced ? null : baseName,
        };
        // Any non-empty error string from Execute becomes an exception.
        var error = await Execute(operation, session, false, true, false);
        if (!string.IsNullOrEmpty(error))
            throw new Exception(error);

        // The item is re-read at the requested coordinate. If it cannot be read, the call throws
        // even though the rename already ran.
        var loaded = UnderCapturedSubject(initiatingSubject,
            () => ReadExactCoordinate(coordinate));
        if (loaded == null)
            throw new ContentWriteUnavailableException("The item was renamed but its exact coordinate could not be retrieved.");
        return loaded;
    }

    /// <summary>
    /// Delete by exact addressed coordinate. The delete routes as one history
    /// step through the owning store; ExpectedRevision guards the stale-write case.
    /// </summary>
    public async Task<ItemDescriptor> DeleteItemAsync(
        ContentEditCoordinate coordinate,
        string expectedRevision,
        EditSession session,
        User user,
        ItemDescriptor mainItem,
        string callId = null,
        string toolCallId = null)
    {
        if (coordinate == null)
            throw new ArgumentNullException(nameof(coordinate));
        if (string.IsNullOrWhiteSpace(expectedRevision))
            throw new ContentRevisionRequiredException();
        if (session == null)
            throw new ArgumentNullException(nameof(session));
        if (_contentStores == null)
            throw new ContentWriteUnavailableException("The content store catalog is unavailable.");

        // The target comes from the coordinate. Only the name and path are taken from mainItem,
        // which may be null.
        var target = new ItemDescriptor(
            coordinate.Item.ItemId,
            coordinate.Locale,
            coordinate.Version)
        {
            Database = coordinate.Item.StoreId,
            Name = mainItem?.Name,
            Path = mainItem?.Path
        };
        // Follows the same rule as rename: when this returns true, the coordinate and revision are
        // left off the operation.
        var fenced = AgentReadOfUnfencedStore(coordinate, expectedRevision);
        var operation = new DeleteItemsOperation
        {
            Id = callId ?? Guid.NewGuid().ToString(),
            Type = "delete-items",
            User = user ?? session.User,
            MainItem = mainItem ?? target,
            Items = new List<ItemDescriptor> { target },
            ToolCallId = toolCallId,
            CanUndo = true, // single-item delete is a recycle-bin move, never a permanent delete
            HardDelete = false,
            ExpectedCoordinate = fenced ? null : coordinate,
            ExpectedRevision = fenced ? null : expectedRevision,
        };
        var error = await Execute(operation, session, false, true, false);
        if (!string.IsNullOrEmpty(error))
            throw new Exception(error);
        // Returns the descriptor built before execution, not a fresh read.
        return target;
    }

    /// <summary>
    /// Retrieve an item by its exact coordinate. Null means no store serves
    /// that coordinate.
    /// </summary>
    private ContentItemDescriptor ReadExactCoordinate(ContentEditCoordinate coordinate)
    {
        // The row must match all four parts of the coordinate, so a store answering with a nearby
        // version gives null.
        if (coordinate?.Item == null)
            return null;
        var row = DescribeExactCoordinate(coordinate.Item.StoreId, coordinate.Item.ItemId, coordinate.Locale, coordinate.Version);
        return row != null && row.Is(coordinate.Item.StoreId, coordinate.Item.ItemId, coordinate.Locale, coordinate.Version)
            ? DescriptorOf(row)
            : null;
    }

    /// <summary>
    /// Statistics are omitted when neither the created nor the updated time is known. If only one
    /// is known, the other becomes default(DateTime). The parent id falls back to Guid.Empty for a
    /// root.
    /// </summary>
    private static ContentItemDescriptor DescriptorOf(ContractRow row)
    {
        var stub = row.Stub;
        var stats = stub.Statistics;
        var statistics = stats == null || (!stats.Created.HasValue && !stats.Updated.HasValue)
            ? null
            : new ContentItemStatistics(stats.Created ?? default(DateTime),
                stats.Updated ?? default(DateTime), stats.UpdatedBy);
        return new ContentItemDescriptor(
            row.ItemId, row.Name, row.DisplayName, row.Place, row.StoreId, row.Locale,
            row.Version, Guid.Empty, row.TypeName, stub.Parent?.ItemId ?? Guid.Empty,
            stub.HasChildren, stub.IsMediaItem, statistics)
        { TypeKey = stub.Type };
    }

    // Copy and clone run through the contract dispatcher over the exact
    // source and target parent coordinates of the loaded placement set.
    private async Task<string> CopyToParentAsync(CopyItemsOperation operation, LongRunningOperationContext context)
    {
        // Loads and validates the placement, collects per-source exclusions, reports progress,
        // dispatches the copy, then stamps the history row. Load or dispatch errors are returned
        // as text.
        var dispatcher = ContractDispatcher;
        context?.ReportProgress(0, "Counting items to copy...", 0, operation.SourceItemIds.Count);
        var (placement, error) = await LoadPlacementSetAsync(
            operation, operation.TargetParentId, operation.SourceItemIds, operation.Name, false);
        if (placement == null)
            return error;
        var sources = placement.Sources;
        var copyChildren = operation.CopyChildren;
        // One exclusion set per source, in source order, so the dispatcher can pair them by index.
        // Without children, each set is empty.
        var exclusions = new List<IReadOnlyCollection<Guid>>(sources.Count);
        try
        {
            foreach (var source in sources)
                exclusions.Add(copyChildren
                    ? (IReadOnlyCollection<Guid>)await ExcludedByExportFiltersAsync(source)
                    : Array.Empty<Guid>());
        }
        catch (ContentSubtreeRefusedException bounded)
        {
            return "Cannot copy with subitems: " + bounded.Message;
        }

        // Descendants are counted only when there is a progress context to report to.
        if (context != null)
        {
            var totalDescendants = 0;
            if (copyChildren)
                foreach (var source in sources)
                    totalDescendants += await CountDescendantsWithFilterAsync(source);
            context.ReportProgress(5, $"Copying {sources.Count} item(s) ({sources.Count + totalDescendants} total including children)...", 0, sources.Count);
        }

        var result = await dispatcher.CopyToParentAsync(placement.SourceCoordinates, placement.Names,
            exclusions, placement.ParentCoordinate, copyChildren, operation);
        if (result.Error != null)
            return result.Error;
        await StampCopyRowAsync(operation, placement, result.Copies, result.Incomplete, context);
        return null;
    }

    /// <summary>
    /// Walks the source subtree depth-first with a stack. Every row the export filters skip is
    /// recorded. With no filters or no contract stub, the list is empty.
    /// </summary>
    private async Task<List<Guid>> ExcludedByExportFiltersAsync(ContentItemDescriptor source)
    {
        var excluded = new List<Guid>();
        if (source == null || !_exportFilters.Any())
            return excluded;
        var stub = ContractPublishReads.Describe(source);
        if (stub == null)
            return excluded;
        // The traversal is bounded by the store's subtree budget.
        var budget = ContractBrowseTree.SubtreeBudgetFor(source.StoreId);
        var pending = new Stack<ContentStub>(); pending.Push(stub);
        while (pending.Count > 0)
        {
            foreach (var child in await ItemExportTraversal.FilteredChildRowsAsync(pending.Pop(), candidate =>
            {
                // Returning true marks the row as skipped. Only rows the filters match are added
                // to the list.
                if (!ItemExportTraversal.ShouldSkipRow(candidate, _exportFilters)) return false;
                excluded.Add(candidate.Reference.ItemId); return true;
            }, budget)) pending.Push(child);
        }
        return excluded;
    }

    private async Task<string> CloneToParentAsync(CloneItemsOperation operation, LongRunningOperationContext context)
    {
        // Same flow as copy, without export-filter exclusions or a descendant count.
        context?.ReportProgress(0, "Counting items to clone...", 0, operation.SourceItemIds.Count);
        var (placement, error) = await LoadPlacementSetAsync(
            operation, operation.TargetParentId, operation.SourceItemIds, operation.Name, true);
        if (placement == null)
            return error;
        context?.ReportProgress(10, $"Cloning {placement.Sources.Count} item(s)...", 0, placement.Sources.Count);
        var result = await ContractDispatcher.CloneToParentAsync(operation, placement.SourceCoordinates,
            placement.Names, placement.ParentCoordinate, operation.CloneChildren, _extensions);
        if (result.Error != null)
            return result.Error;
        StampCloneRow(operation, placement, context);
        return null;
    }

    // Copy an item tree within one resolved store through the editing
    // contract, under the exact target parent and with the identities
    // named in the id map.
    private ContentRef CopyItemTreeOnStore(ContentItemDescriptor item, ContentItemDescriptor targetParent,
        string name, Dictionary<string, string> idMap)
    {
        // Without a store catalog, the publish-read store set is used to find the backend.
        var mutations = _contentStores != null ? ContentReads : ContractPublishReads.Stores;
        var sourceStoreId = ContractStoreIdOf(item.StoreId);
        var backend = EditorContractMutations.BackendFor(mutations, sourceStoreId,
            "pasted component datasource");
        var source = EditorContractMutations.ExactCoordinate(backend, sourceStoreId,
            item.Id, item.LanguageName, item.Version);
        var parent = EditorContractMutations.ExactCoordinate(backend,
            ContractStoreIdOf(targetParent.StoreId) ?? string.Empty,
            targetParent.Id, targetParent.LanguageName, targetParent.Version);
        // Nothing is copied unless both the source and the target parent resolve to an exact
        // version in the store.
        if (source == null || parent == null)
            throw new ContentWriteUnavailableException(
                "The store " + sourceStoreId + " serves no exact version of the pasted component datasource or of the place it is pasted under; nothing was copied.");
        // Copies under the exact parent with the identities given in idMap.
        return EditorContractMutations.CopyWithIdentities(backend, source, parent,
            name, idMap, "pasted component datasource");
    }

    /// <summary>
    /// Returns only the Done flag of the lock answer.
    /// </summary>
    public bool Lock(ItemDescriptor itemDescriptor) => LockItem(itemDescriptor).Done;

    public void Unlock(ItemDescriptor itemDescriptor) => UnlockItem(itemDescriptor);

    /// <summary>
    /// Lock an item in its owning store through the editing contract.
    /// </summary>
    public ItemLockAnswer LockItem(ItemDescriptor itemDescriptor)
        => LockOrUnlock(itemDescriptor, ContentOperation.Lock);
}
