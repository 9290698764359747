using System.Globalization;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Ixrovik.Changes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions;
using Ixrovik.Extensions.Saving;
using Ixrovik.Providers;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Operations;

public partial class EditService
{
    /// <summary>
    /// Keyed weakly by registry, so an entry lives only as long as its registry and never keeps one
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<IContentStoreRegistry, CatalogContentStores> RegistriesByCatalog = [];

    /// <summary>Constructs the editor a factory names, bound to this host's acting subjects and the shared content event
    /// bus.</summary>
    private IPublishEditor CreatePublishEditor(PublishEditorFactory factory) => factory(_actingSubjects, ContentEventBus.Instance);

    /// <summary>Formats a moment as UTC to the minute, or "none" when there is no moment.</summary>
    internal static string FormatUtc(DateTime? value)
    {
        if (!value.HasValue)
        {
            return "none";
        }

        // The moment is converted to UTC before formatting, and the invariant culture keeps digits
        // and separators fixed, so a local 14:05 at UTC+2 prints as "... 12:05 UTC".
        return value.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
    }

    /// <summary>Unlocks an exact item through its own backend's item locking: the store names whether it could unlock, and
    /// this returns that answer.</summary>
    public ItemLockAnswer UnlockItem(ItemDescriptor itemDescriptor) =>
        LockOrUnlock(itemDescriptor, ContentOperation.Unlock);

    private ItemLockAnswer LockOrUnlock(ItemDescriptor itemDescriptor, ContentOperation operation)
    {
        // The verb for the answer texts; every branch below that returns false says nothing was
        // locked or unlocked.
        var nouns = operation == ContentOperation.Lock ? "locked" : "unlocked";
        var item = this.GetContentItem(itemDescriptor);
        if (item == null)
        {
            return new ItemLockAnswer(false, $"The item does not exist or cannot be read; nothing was {nouns}.");
        }

        var storeId = this.ContractStoreIdOf(item.StoreId);
        ContentBackend? backend;
        try
        {
            // A resolve that throws counts the same as no backend, so the caller gets a refusal
            // rather than an exception.
            backend = storeId == null
                ? null
                : (this._contentStores != null ? this.ContentReads : ContractPublishReads.Stores)?.Resolve(storeId);
        }
        catch (Exception)
        {
            backend = null;
        }
        if (backend == null)
        {
            return new ItemLockAnswer(false, $"No contract backend serves the store {item.StoreId}; nothing was {nouns}.");
        }

        // Both a mutation surface and a declared capability for this exact operation are required
        // before asking the store. Either one alone is refused with the same answer.
        if (backend.Mutations == null || !backend.Capabilities.Supports(operation))
        {
            return new ItemLockAnswer(false, $"The store {backend.StoreId} does not declare item locking; nothing was {nouns}.");
        }

        // The lock targets the exact locale and version read above. With no exact coordinate, the
        // store is never asked.
        var exact = EditorContractMutations.ExactCoordinate(backend, storeId, item.Id, item.LanguageName, item.Version);
        if (exact == null)
        {
            return new ItemLockAnswer(false, $"The store {backend.StoreId} serves no exact version of '{item.Name}'; nothing was {nouns}.");
        }

        // No cancellation token is passed: once the call starts it runs to the store's answer.
        var cancellation = default(CancellationToken);
        var work = (operation == ContentOperation.Lock
                ? backend.Mutations.LockAsync(exact, cancellation)
                : backend.Mutations.UnlockAsync(exact, cancellation)).ConfigureAwait(false);
        // This blocks on the store's lock or unlock call. ConfigureAwait(false) keeps the
        // continuation off a captured context, so a caller holding a single-threaded context does
        // not deadlock waiting here.
        var outcome = work.GetAwaiter().GetResult();
        switch (outcome)
        {
            case MutationOutcome.Succeeded succeeded:
                return new ItemLockAnswer(true, null, succeeded.Receipt.Warnings);
            // A rejection is a definite answer from the store: nothing changed, and the store's
            // message is passed through as it stands.
            case MutationOutcome.Rejected rejected:
                // only an unlock refused by the item's effective access suppresses local rights
                return new ItemLockAnswer(false, rejected.Message,
                    suppressesLocalRights: operation == ContentOperation.Unlock
                                           && rejected.Kind == MutationOutcome.RejectionKind.Authorization);
        }

        // Any other outcome: the store's answer may have been lost, so the item's state is uncertain.
        return new ItemLockAnswer(false,
            $"The store could not confirm whether the item was {nouns} ({(outcome as object)?.GetType().Name ?? "no answer"}). Reload the item.");
    }

    /// <summary>The registry item reads go through; null when no content store catalog is wired.</summary>
    private IContentStores? ItemReadRegistry => this._contentStores != null ? this.ContentReads : null;

    private ContentItemDescriptor? ReadStoreItem(ItemDescriptor descriptor) =>
        ContractServiceReads.Read(descriptor, this.ItemReadRegistry, true);

    private ContentItemDescriptor? ReadSelectedStoreItem(ItemDescriptor descriptor) =>
        ContractServiceReads.ReadSelected(descriptor, this.ItemReadRegistry, true);

    /// <summary>ReadStoreItem by store id and item id, the caller not holding the full descriptor. Locale and version stay
    /// optional and default like the descriptor's own: the store's default locale, the current version.</summary>
    private ContentItemDescriptor? ReadStoreItemById(string storeId, Guid itemId, string? locale = null, int version = 0)
    {
        // A blank store or the empty item id reads nothing, and the default locale is not even
        // looked up.
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(locale))
        {
            // A blank locale falls back to the store's default. If none is found, the descriptor
            // carries null and the read settles it.
            locale = this.DefaultLocaleOf(storeId);
        }

        return this.ReadSelectedStoreItem(new ItemDescriptor(itemId, locale, version) { Database = storeId });
    }

    /// <summary>The default locale a store name serves; null names nothing, nothing serves it, or no catalog is wired, and
    /// a caller resolves its own locale before asking.</summary>
    private string? DefaultLocaleOf(string storeId)
    {
        // With no catalog wired, the gated-read stores are asked instead.
        var stores = this.ItemReadRegistry ?? ContractGatedReads.Stores;
        if (stores == null || string.IsNullOrWhiteSpace(storeId))
        {
            return null;
        }

        try
        {
            // The given name is first mapped to the catalog's store id. An unknown name or any
            // failure answers null rather than throwing.
            var name = ContractGatedReads.StoreIdOf(stores, storeId);
            return name == null ? null : stores.Resolve(name)?.DefaultLocale;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Boundary-owned structural copy. The source and target parent must be exact coordinates selected by the
    /// boundary; the operation persists their creation, undo identities, and mutation receipt under the edit writer.</summary>
    public async Task<StructuralCopyCompletion> CopyContentItemAsync(
        ContentEditCoordinate source,
        ContentEditCoordinate targetParent,
        EditSession session,
        User? user,
        ItemDescriptor mainItem,
        string? callId = null,
        string? toolCallId = null,
        string? name = null,
        bool copyChildren = false)
    {
        // Both coordinates are checked for null and for being in the same store before anything
        // else, so a cross-store copy is refused before any read.
        RequireSameStore(source, targetParent, "Copy");
        if (session == null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        if (this._contentStores == null)
        {
            throw new ContentWriteUnavailableException("The content store catalog is unavailable.");
        }

        // The exact source and parent are read under the delegated subject itself, not the acting one.
        var executionAccount = ResolveExecutionAccount(session);
        // Both reads always run, each under the execution account, before either result is
        // checked. A missing source is reported ahead of a missing parent.
        var exactSource = UnderCapturedSubject(executionAccount, () => this.ReadExactCoordinate(source));
        var exactParent = UnderCapturedSubject(executionAccount, () => this.ReadExactCoordinate(targetParent));
        if (exactSource == null)
        {
            throw new ContentWriteUnavailableException("The exact copy source is unavailable.");
        }

        if (exactParent == null)
        {
            throw new ContentWriteUnavailableException("The exact copy target parent is unavailable.");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            // The default name is the source's name plus " - Copy", so "Home" becomes "Home -
            // Copy".
            name = $"{exactSource.Name} - Copy";
        }

        var operation = new CopyItemsOperation
        {
            Id = callId ?? Guid.NewGuid().ToString(),
            Type = "copy-items",
            User = user ?? session.User,
            MainItem = mainItem ?? ItemDescriptors.From(exactParent),
            SourceItemIds = [source.Item.ItemId],
            TargetParentId = targetParent.Item.ItemId,
            ToolCallId = toolCallId,
            Name = name,
            CopyChildren = copyChildren,
            SourceCoordinate = source,
            TargetParentCoordinate = targetParent
        };

        string? error;
        try
        {
            // Execute may throw after the store created the item. That case is told apart by
            // operation.CreatedCoordinate being set; without it, the exception propagates
            // unchanged.
            error = await this.Execute(operation, session, isRedo: false, persist: true);
        }
        catch (Exception ex) when (operation.CreatedCoordinate != null)
        {
            // One exact read of the created coordinate decides: no answer is an uncertain outcome, never a second item or
            // a changed target inferred from nearby state.
            var result = UnderCapturedSubject(executionAccount, () =>
                this.ReadExactCopyResult(operation.CreatedCoordinate, targetParent.Item.ItemId));
            // No exact result at the coordinate means the copy may or may not exist. It is
            // reported as uncertain so it is never retried into a second copy.
            if (result == null)
            {
                throw new StructuralMutationOutcomeUncertainException(
                    "The copy may have committed, but its exact result and history could not be confirmed. Do not retry automatically; refresh and inspect the target parent.",
                    ex);
            }

            // The item exists, but the history write failed, so the completion flags undo as
            // unavailable.
            return new StructuralCopyCompletion(
                result,
                false,
                "The copy committed, but operation-history completion could not be confirmed. Undo is unavailable; refresh before any follow-up mutation.");
        }

        // Uncertainty is checked before the error text, so an unacknowledged copy always surfaces
        // as uncertain even when Execute also returned an error.
        if (operation.OutcomeUncertain)
        {
            throw new StructuralMutationOutcomeUncertainException(
                !string.IsNullOrEmpty(error) ? error : "The copy was not acknowledged and its outcome is uncertain. Do not retry automatically; refresh and inspect the target parent.");
        }

        if (!string.IsNullOrEmpty(error))
        {
            throw new Exception(error);
        }

        // Exactly one created id and a created coordinate are required. Zero ids or several ids
        // both fail here.
        if (operation.CreatedItemIds == null || operation.CreatedItemIds.Count != 1 || operation.CreatedCoordinate == null)
        {
            throw new ContentWriteUnavailableException(
                "The copy completed without one exact result identity.");
        }

        var exactResult = UnderCapturedSubject(executionAccount, () =>
            this.ReadExactCopyResult(operation.CreatedCoordinate, targetParent.Item.ItemId));
        // The item read back must carry the very id Execute reported, and sit under the requested
        // parent; anything else is uncertain.
        if (exactResult == null || exactResult.Id != operation.CreatedItemIds[0])
        {
            throw new StructuralMutationOutcomeUncertainException(
                "The copy was acknowledged, but its exact result identity could not be verified. Do not retry automatically; refresh and inspect the target parent.");
        }

        // Undo is authoritative only when the operation can undo and one of the two shown row or
        // graph authorities also holds.
        var undoIsAuthoritative = operation.CanUndo
            && (IsMembers15Row(operation) || HasCreatedGraphUndoAuthority(operation));
        return new StructuralCopyCompletion(exactResult, true, operation.CompletionWarning, undoIsAuthoritative);
    }

    /// <summary>Moves a concrete content item between two exact coordinates in one store (item-mutation contract v0).</summary>
    public async Task<ContentItemDescriptor> MoveContentItemAsync(
        ContentEditCoordinate coordinate,
        string expectedRevision,
        ContentEditCoordinate targetParent,
        EditSession session,
        User? user,
        ItemDescriptor mainItem,
        string? callId = null,
        string? toolCallId = null,
        Guid? baseParentId = null)
    {
        RequireSameStore(coordinate, targetParent, "Move");
        if (string.IsNullOrWhiteSpace(expectedRevision))
        {
            throw new ContentRevisionRequiredException();
        }

        if (session == null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        if (this._contentStores == null)
        {
            throw new ContentWriteUnavailableException("The content store catalog is unavailable.");
        }

        var executionAccount = ResolveExecutionAccount(session);
        var exactSource = UnderCapturedSubject(executionAccount, () => this.ReadExactCoordinate(coordinate));
        var exactParent = UnderCapturedSubject(executionAccount, () => this.ReadExactCoordinate(targetParent));
        if (exactSource == null)
        {
            throw new ContentWriteUnavailableException("The exact move root is unavailable.");
        }

        if (exactParent == null)
        {
            throw new ContentWriteUnavailableException("The exact move target parent is unavailable.");
        }

        // An agent read of a store that saves last-modified-wins names "unfenced-save" as its expectation: such a move
        // carries no expected coordinate, revision or base parent. Any other token is carried to the save as before.
        var unfenced = this.AgentReadOfUnfencedStore(coordinate, expectedRevision);
        var operation = new MoveItemsOperation
        {
            Id = callId ?? Guid.NewGuid().ToString(),
            Type = "move-items",
            User = user ?? session.User,
            MainItem = mainItem ?? ItemDescriptors.From(exactParent),
            ItemIds = [coordinate.Item.ItemId],
            TargetParentId = targetParent.Item.ItemId,
            TargetParentCoordinate = targetParent,
            TargetIndex = null,
            ToolCallId = toolCallId,
            ExpectedCoordinate = unfenced ? null : coordinate,
            ExpectedRevision = unfenced ? null : expectedRevision,
            BaseParentId = unfenced ? null : baseParentId
        };

        var error = await this.Execute(operation, session, isRedo: false, persist: true);
        if (!string.IsNullOrEmpty(error))
        {
            throw new Exception(error);
        }

        // The source coordinate is read again after the move. The move counts as confirmed only
        // when the item now names the target parent.
        var exactResult = UnderCapturedSubject(executionAccount, () => this.ReadExactCoordinate(coordinate));
        if (exactResult == null || exactResult.ParentId != targetParent.Item.ItemId)
        {
            // A write receipt means the store committed the move. An unconfirmed read then raises
            // a committed-but-unconfirmed error instead of "unavailable", so callers do not repeat
            // it.
            if (operation.ContentWriteReceipt != null)
            {
                throw new StructuralMoveCommittedUnconfirmedException(coordinate, targetParent, null);
            }

            throw new ContentWriteUnavailableException(
                "The moved item could not be retrieved below its exact target parent.");
        }

        // A committed move whose history write failed still returns as an error, so undo is never
        // offered for it.
        if (operation.ContentWriteReceipt != null
            && !string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason))
        {
            throw new StructuralMoveCommittedUnconfirmedException(coordinate, targetParent, exactResult,
                "The move committed, but operation-history completion could not be confirmed. Undo is unavailable; do not repeat the move and refresh before another mutation.");
        }

        return exactResult;
    }

    private ContentItemDescriptor? ReadExactCopyResult(ContentEditCoordinate coordinate, Guid expectedParentId)
    {
        var result = this.ReadExactCoordinate(coordinate);
        // The read must match the requested item id and the expected parent; any mismatch is
        // treated as no result.
        if (result == null
            || result.Id != coordinate.Item.ItemId
            || result.ParentId != expectedParentId)
        {
            return null;
        }

        return result;
    }

    private static void ValidateQualifiedCopyHistoryReuse(CopyItemsOperation incoming, EditOperation existing)
    {
        // A reused operation identity is accepted only when it is for the same exact source,
        // parent, name and child flag, with ordinal name comparison. A prior row missing any
        // coordinate never matches.
        if (!(existing is CopyItemsOperation priorCopy
            && priorCopy.SourceCoordinate != null
            && priorCopy.TargetParentCoordinate != null
            && priorCopy.CreatedCoordinate != null
            && incoming.SourceCoordinate!.Equals(priorCopy.SourceCoordinate)
            && incoming.TargetParentCoordinate!.Equals(priorCopy.TargetParentCoordinate)
            && string.Equals(incoming.Name, priorCopy.Name, StringComparison.Ordinal)
            && incoming.CopyChildren == priorCopy.CopyChildren))
        {
            throw new ContentWriteUnavailableException(
                "This operation identity already belongs to a different exact copy request.");
        }
    }

    private static void RequireSameStore(ContentEditCoordinate source, ContentEditCoordinate targetParent, string operation)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (targetParent == null)
        {
            throw new ArgumentNullException(nameof(targetParent));
        }

        // Store ids are compared ordinally, so ids differing only in case count as different
        // stores.
        if (!string.Equals(source.Item.StoreId, targetParent.Item.StoreId, StringComparison.Ordinal))
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.InvalidRequest,
                $"{operation} across content stores is not supported.");
        }
    }

    /// <summary>
    /// The save's own expectation, taken at the last moment: one read for editing of the coordinate the edit names, and the
    /// revision that carries from it to the conditional save. Never over an expectation the operation already carries, and
    /// never when the read names no editable revision of that exact item.
    /// </summary>
    public void ExpectRevisionReadJustBeforeSave(EditFieldOperation operation, string storeId, Guid itemId, string locale, int version)
    {
        // An existing expectation is never overwritten, and a blank or empty key just returns with
        // no read and no error.
        if (operation == null || HasConditionalExpectation(operation) || string.IsNullOrWhiteSpace(storeId)
            || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale))
        {
            return;
        }

        try
        {
            var backend = this.OwnOrAmbientBackendOf(storeId);
            var reference = ContractRefOf(storeId, itemId, locale, version);
            if (backend?.Editable == null || reference == null)
            {
                return;
            }

            var view = backend.Editable.LoadForEditingAsync(reference, CancellationToken.None)
                .ConfigureAwait(false).GetAwaiter().GetResult();
            // No revision, no edit right, an item still moving, or a different item id means no
            // expectation is set.
            if (view?.Revision == null || !view.CanEdit || view.Reference.IsMoving || view.Reference.ItemId != itemId)
            {
                return;
            }

            // the version read advances too: a backend may resolve a Current selector to a pinned number, and the coordinate
            // must name what the revision just read keys
            operation.ExpectedCoordinate = new ContentEditCoordinate(
                new ContentItemAddress(storeId, itemId),
                view.Reference.Locale,
                backend.Editable.PersistedVersionOf(view.Reference.Version));
            // The revision is set after the coordinate, so a throw above leaves both unchanged
            // rather than one without the other.
            operation.ExpectedRevision = view.Revision.Value;
        }
        catch (Exception)
        {
            // keep whatever expectation the operation carries; the gate answers for a stream with none
        }
    }

    /// <summary>Unclones an item through the contract dispatcher and, when it succeeds, fills the operation's page, title,
    /// description and focus from the item; an incomplete answer is reported as one error.</summary>
    private async Task<(bool Handled, string? Error)> TryRoutedUncloneAsync(UncloneItemOperation operation, ContentSubject? executionAccount)
    {
        var dispatcher = ContractDispatcher;
        if (dispatcher == null)
        {
            // Every return from this method reports Handled as true; failures go in Error.
            return (true, NoContractRegistry("unlinked"));
        }

        var item = this.GetContentItem(operation.Item);
        if (item == null)
        {
            return (true, "Item not found");
        }

        // The page is read under the execution account, while the item itself is read under the
        // acting one.
        var page = this.GetContentItem(operation.MainItem, executionAccount);

        var answer = await dispatcher.TryUncloneAsync(operation,
            new ContentEditCoordinate(new ContentItemAddress(item.StoreId, item.Id), item.LanguageName, item.Version));
        if (answer.Error != null)
        {
            return (true, answer.Error);
        }

        // A page that cannot be read leaves MainItem and its path as the operation already had
        // them.
        if (page != null)
        {
            operation.MainItem = ItemDescriptors.From(page);
            operation.MainItemPath = this.DisplayPathOf(page);
        }

        operation.ItemId = item.Id;
        operation.Item = new ItemDescriptor(item.Id, item.LanguageName, item.Version) { Database = item.StoreId };
        operation.Title = "Unclone " + item.Name;
        var lines = new List<string> { this.DisplayPathOf(item) };
        // An incomplete unclone still succeeds. It is shown as " (1 error(s))" in the title and an
        // extra description line.
        if (answer.Incomplete != null)
        {
            operation.Title += " (1 error(s))";
            lines.Add("Errors: " + answer.Incomplete);
        }

        operation.Description = string.Join("\n", lines);
        operation.Focus = item.Id.ToString();
        return (true, null);
    }

    /// <summary>Whether an edit streams to a store that saves last-modified-wins and declares no revision fence.</summary>
    public bool SavesUnfenced(EditOperation operation) => this.StoreSavesUnfenced(operation?.MainItem?.Database);

    /// <summary>The store-name form of <see cref="SavesUnfenced"/>, for questions keyed by a store rather than an edit.</summary>
    private bool StoreSavesUnfenced(string? name)
    {
        if (this._contentStores == null || string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        try
        {
            // An unknown name, a missing store, or any failure counts as fenced. It never wrongly
            // lets a save run unfenced.
            var storeId = this._contentRegistry?.StoreNamed(name)?.Id;
            return storeId != null
                && this._contentStores.Find(storeId)?.GetCapability<IUnfencedSaveExtension>() != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Whether a create under a parent of an unfenced store is refused, settled through the parent's own access
    /// surface: a store that no longer serves the parent, or that cannot be asked, is not refused here - the store answers
    /// when it performs the insert.</summary>
    private bool UnfencedCreateRefused(ContentItemDescriptor? parent, string typeKey)
    {
        // Only unfenced stores are checked here; fenced stores leave creation refusals to their
        // own save path.
        if (parent == null || !this.StoreSavesUnfenced(parent.StoreId))
        {
            return false;
        }

        try
        {
            var access = this.OwnOrAmbientBackendOf(parent.StoreId)?.Access;
            var parentRef = ContractRefOf(parent);
            return access != null && parentRef != null
                && !ContentCreationGate.AdmitsUnder(access, parentRef, typeKey);
        }
        catch (Exception)
        {
            // A failure while asking lets the create through here, and the store answers at insert
            // time.
            return false;
        }
    }

    /// <summary>The fence gate for the write and upload record path: an edit that streams to an unfenced store may run
    /// without an expectation, and so may the deletion of a medium. Everything else must carry one, exactly as
    /// before.</summary>
    public void RequireCapturedExpectationUnlessUnfenced(EditOperation operation)
    {
        // The unfenced pass needs all three: a non-null operation, no expectation of its own, and
        // an unfenced store.
        if (operation != null && !HasConditionalExpectation(operation) && this.SavesUnfenced(operation))
        {
            return; // an unfenced save: the store receives only what it performed
        }

        // This check runs even for a null operation, before the general requirement is applied.
        if (this.DeletesMediumWithoutView(operation))
        {
            return; // deleting a medium: its facts are read by the delete itself
        }

        RequireCapturedExpectation(operation);
    }

    /// <summary>
    /// A save under a last-modified-wins domain answers the agent's read's own unfenced expectation, and only when that
    /// store is one that answers this way: the same token for a store that answers a revision is not accepted as
    /// unfenced.
    /// </summary>
    internal bool AgentReadOfUnfencedStore(ContentEditCoordinate? coordinate, string? expectedRevision)
    {
        if (string.Equals(expectedRevision, "unfenced-save", StringComparison.Ordinal))
        {
            return this.StoreSavesUnfenced(coordinate?.Item?.StoreId);
        }

        return false;
    }

    /// <summary>Whether a row carries no expectation and streams to a store that saves unfenced.</summary>
    private bool UnfencedRowOfUnfencedStore(EditOperation operation)
    {
        return !HasConditionalExpectation(operation) && this.SavesUnfenced(operation);
    }

    private async Task<(EditOperation Aggregate, string? Error)> UndoUploadedMediumAsync(UploadMediaOperation upload, ContentSubject? executionAccount)
    {
        // the delete speaks the revision the store named for this very upload, so the medium is only deleted while it is
        // still the one uploaded
        var (outcome, deleteError) = await this.DeleteUploadedMediumAsync(upload, executionAccount).ConfigureAwait(false);
        if (deleteError != null)
        {
            return (upload, deleteError);
        }

        switch (outcome)
        {
            case MutationOutcome.Succeeded:
                upload.Undone = true;
                upload.UndoDate = DateTime.UtcNow;
                // The undo has already happened in the store, so a history write failure is
                // recorded, not returned as an error.
                try
                {
                    this._store.UpdateEditOperation(upload);
                    BroadcastEditOp(upload);
                }
                catch (Exception ex)
                {
                    this.RecordUnconfirmedHistory(upload, ex);
                }

                return (upload, null);
            case MutationOutcome.Rejected rejected:
                return (upload, rejected.Message);
            case MutationOutcome.Conflict:
                return (upload, "The medium was changed since it was made; nothing was deleted.");
            default:
                // An unknown outcome leaves Undone false and records why history is uncertain. A
                // failing update of that note is ignored so the message still returns.
                upload.HistoryUnavailableReason =
                    $"The store could not confirm that the medium was deleted ({outcome?.GetType().Name ?? "no answer"}); inspect it before trying again.";
                try
                {
                    this._store.UpdateEditOperation(upload);
                }
                catch
                {
                }

                return (upload, upload.HistoryUnavailableReason);
        }
    }

    /// <summary>Deletes the medium an upload made: under the revision the store named at record time, refused while any
    /// node still names it and whenever the live medium is no longer the one uploaded - a changed or replaced medium is
    /// never deleted by an undo.</summary>
    private async Task<(MutationOutcome? Outcome, string? Error)> DeleteUploadedMediumAsync(
        UploadMediaOperation upload,
        ContentSubject? executionAccount)
    {
        var storeId = upload.MediumStoreId;
        if (string.IsNullOrWhiteSpace(storeId) || upload.ItemId == Guid.Empty
            || string.IsNullOrWhiteSpace(upload.MediumLocale))
        {
            return (null, "Not undoable: the row names no medium the store made.");
        }

        // A row without the revision the store named cannot be fenced, so it is never deleted.
        if (string.IsNullOrWhiteSpace(upload.MediumRevision))
        {
            return (null, UploadUnfencedReason);
        }

        var backend = this.OwnBackendOf(storeId);
        if (backend?.Media == null || !backend.Capabilities.Supports(ContentOperation.MediaDelete))
        {
            return (null, $"The store '{storeId}' does not delete media; nothing was deleted.");
        }

        var medium = new ContentRef(storeId, upload.ItemId, upload.MediumLocale, VersionSelector.Current);
        var facts = UnderCapturedSubject(executionAccount, () => backend.Media.FactsOf(medium));
        if (facts == null)
        {
            return (null, "The store no longer serves the medium this upload made; nothing was deleted.");
        }

        // Size and MIME type must both match the upload; MIME type is compared without regard to
        // case. This keeps a replaced file from being deleted.
        if (facts.Size != upload.MediumSize || !string.Equals(facts.MimeType, upload.MediumMimeType, StringComparison.OrdinalIgnoreCase))
        {
            return (null, "The medium was changed since it was made (its file is not the one uploaded); nothing was deleted.");
        }

        // a node still naming the medium answers the delete before the store is asked
        var referrer = await this.ResolveLinkDisplayNameAsync(facts.Reference, storeId, executionAccount).ConfigureAwait(false);
        if (referrer != null)
        {
            return (null, $"The medium is still used by '{referrer}'; undo that change first. Nothing was deleted.");
        }

        // the delete carries the revision the store named at record time, never a token of its own
        var outcome = await UnderCapturedSubject(executionAccount, () =>
                backend.Media.DeleteAsync(facts.Reference, RevisionToken.From(upload.MediumRevision)))
            .ConfigureAwait(false);
        return (outcome, null);
    }

    /// <summary>Records a version restore as an edit operation so the history shows the restore and it can be
    /// undone.</summary>
    public void RecordVersionRestore(VersionRestoreOperation operation, ContentItemDescriptor item)
    {
        if (operation == null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        // When the item has no display path, the path the operation already carries is kept.
        operation.MainItemPath = this.DisplayPathOf(item) ?? operation.MainItemPath;
        this._store.AddEditOperation(operation);
        BroadcastEditOp(operation);
    }

    internal sealed class CompositionFence
    {
        public string? Revision { get; set; }

        public string? Expected { get; set; }

        /// <summary>
        /// A read revision takes precedence; the expected one is used only when no revision was
        /// read.
        /// </summary>
        public string? AcceptedOn => Revision ?? Expected;
    }

    internal sealed class ProviderCopyWrite
    {
        public ProviderCopyWrite(List<string> created, string noun, string made)
        {
            Created = created;
            Noun = noun;
            Made = made;
        }

        public List<string> Created { get; }

        public string Noun { get; }

        public string Made { get; }
    }

    private sealed class ContractDispatcherPin
    {
        public ContractDispatcherPin(ContractEditDispatcher dispatcher)
        {
            Dispatcher = dispatcher;
        }

        public ContractEditDispatcher Dispatcher { get; }
    }

    private sealed class GateSlotOwner
    {
        private IDisposable? _slot;

        public GateSlotOwner(IDisposable slot)
        {
            _slot = slot;
        }

        /// <summary>
        /// Interlocked exchange hands the slot out at most once, so Dispose and Take racing never
        /// dispose it twice.
        /// </summary>
        public IDisposable? Take() => Interlocked.Exchange(ref _slot, null);

        public void Dispose()
        {
            Take()?.Dispose();
        }
    }

    private sealed partial class PlacementSet
    {
        public PlacementSet(ContentItemDescriptor parent, List<ContentItemDescriptor> sources, List<string> names)
        {
            Parent = parent;
            Sources = sources;
            Names = names;
        }

        public ContentItemDescriptor Parent { get; }

        public List<ContentItemDescriptor> Sources { get; }

        public List<string> Names { get; }

        public IReadOnlyList<ContentEditCoordinate> SourceCoordinates =>
            Sources.Select<ContentItemDescriptor, ContentEditCoordinate>(CoordinateOfLoaded).ToList();
    }
}
