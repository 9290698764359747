/*
 * Creates content items under an exact parent coordinate, checks and rebuilds field-lock
 * identities, and sends structural edits through the contract dispatcher. These edits are moves,
 * renames, deletions, version removal, template changes, publishing edits and unclone. Item
 * creation resolves the parent under the captured execution account and runs a create-item
 * operation through Execute. It then reads the result back and compares it with the requested
 * identity before returning it. Field locks pass through NormalizeFieldLockItem, so a lease is
 * keyed by the store's own coordinate and only on content the subject may read. The routed entry
 * points, redo and version deletion share ContractDispatcher; when it is null they report an error
 * rather than leave the edit unhandled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Ixrovik;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using Ixrovik.Security;
using Ixrovik.Serialization;
using Ixrovik.Users;
using Ixrovik;

namespace Ixrovik.Operations;

/// <summary>
/// Item creation, field locking and routed structural edits of the edit
/// service.
/// </summary>
public partial class EditService
{
  /// <summary>
  /// Returns the type key of the item's current version in the backend's default locale. It returns
  /// null when the backend has no browse face or default locale, when the id is empty, or when the
  /// item is not described. It also returns null when the editable face cannot map the version, or
  /// when the description names a different item or store.
  /// </summary>
  private static string? CreateTargetItemTypeKeyOf(ContentBackend? backend, string store, Guid itemId)
  {
    IContentBrowse? browse = backend?.Browse;
    string? locale = backend?.DefaultLocale;
    if (browse is null || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale))
      return null;
    ContentStub? stub = browse.Describe(
        new ContentRef(store, itemId, locale, VersionSelector.Current));
    if (stub is null)
      return null;
    try
    {
      // A version the editable face cannot resolve names no target.
      backend!.Editable.PersistedVersionOf(stub.Reference.Version);
    }
    catch (Exception)
    {
      return null;
    }
    // Guards against a browse answer that describes some other item or store than the one asked
    // for; store names compare case-sensitively.
    if (stub.Reference.ItemId != itemId ||
        !string.Equals(stub.Reference.StoreId, store, StringComparison.Ordinal))
    {
      return null;
    }
    return stub.Type;
  }

  /// <summary>
  /// Any failure of the well-known-type lookup counts as not a branch, so a throwing type catalogue
  /// makes the target look like an ordinary item.
  /// </summary>
  private static bool CreateTargetIsBranchType(IContentTypes? types, string store, string? typeKey)
  {
    if (types is null || string.IsNullOrWhiteSpace(typeKey))
      return false;
    try
    {
      return types.IsOfWellKnownType(store, typeKey, ContentWellKnownType.Branch);
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// Static form for callers that hold only the store catalog; it resolves the backend through
  /// CreateTargetBackendOf, and an item with no resolvable type key is never reported as a branch.
  /// </summary>
  internal static bool IsStoreBranchItem(IContentStores stores, string store, Guid itemId)
  {
    ContentBackend? backend = CreateTargetBackendOf(stores, store);
    string? typeKey = CreateTargetItemTypeKeyOf(backend, store, itemId);
    if (typeKey != null)
      return CreateTargetIsBranchType(backend?.Types, store, typeKey);
    return false;
  }

  /// <summary>
  /// Instance form that resolves the backend through OwnOrAmbientBackendOf; an exception during
  /// that resolution yields false instead of propagating.
  /// </summary>
  private bool IsStoreBranchItem(string store, Guid itemId)
  {
    ContentBackend? backend;
    try
    {
      backend = OwnOrAmbientBackendOf(store);
    }
    catch (Exception)
    {
      return false;
    }
    string? typeKey = CreateTargetItemTypeKeyOf(backend, store, itemId);
    if (typeKey != null)
      return CreateTargetIsBranchType(backend?.Types, store, typeKey);
    return false;
  }

  /// <summary>
  /// Creates by template only: the type key passed on is always null. A null itemId travels as
  /// Guid.Empty with RequestedItemIdWasExplicit false, while a given id is marked explicit.
  /// </summary>
  public Task<Ixrovik.Content.ContentItemDescriptor> CreateContentItemAsync(
      Ixrovik.Content.ContentEditCoordinate parentCoordinate,
      Guid templateId,
      string name,
      EditSession session,
      User? user,
      string? callId = null,
      string? toolCallId = null,
      Guid? branchId = null,
      Guid? itemId = null,
      Dictionary<string, string>? initialFields = null)
  {
    return CreateExactItemAsync(parentCoordinate, templateId, null, name, session, user,
        callId, toolCallId, branchId, itemId, initialFields);
  }

  /// <summary>
  /// Validates the request, pins the parent to an exact store, item, locale and version, and
  /// executes a create-item operation. The descriptor it returns comes from one of three results: a
  /// branch graph receipt, a write receipt coordinate, or a fresh read by id. Each path compares
  /// that result with the requested identity and throws ContentWriteUnavailableException instead of
  /// returning a mismatched item.
  /// </summary>
  private async Task<Ixrovik.Content.ContentItemDescriptor> CreateExactItemAsync(
      Ixrovik.Content.ContentEditCoordinate parentCoordinate,
      Guid templateId,
      string? typeKey,
      string name,
      EditSession session,
      User? user,
      string? callId,
      string? toolCallId,
      Guid? branchId,
      Guid? itemId,
      Dictionary<string, string>? initialFields)
  {
    if (parentCoordinate is null)
      throw new ArgumentNullException(nameof(parentCoordinate));
    if (string.IsNullOrWhiteSpace(name))
      throw new ArgumentException("Item name is required", nameof(name));
    if (session == null)
      throw new ArgumentNullException(nameof(session));
    // Writing needs the store catalog and a registration for the parent's store; a missing catalog
    // or store is reported as unavailable, a store that cannot write as read-only.
    if (_contentStores is null)
      throw new ContentWriteUnavailableException("The content store catalog is unavailable.", null);
    ContentStoreRegistration? registration = _contentStores.Find(parentCoordinate.Item.StoreId);
    if (registration is null)
      throw new ContentWriteUnavailableException("The exact parent content store is unavailable.", null);
    if (!registration.Store.CanWrite)
      throw new ContentReadOnlyException("The exact parent content store is read-only.");

    using ActingSubjectOverrideScope capturedActingSubject = new(_actingSubjects.Current);
    // The acting subject was captured by the using scope above for the rest of the method; every
    // read below runs through UnderCapturedSubject with this execution account.
    ContentSubject executionAccount = ResolveExecutionAccount(session);
    // A version of 0 or less pins nothing: a parent coordinate with Version 0 becomes null here,
    // so the describe and the Is check below both ask for the current version.
    int? parentVersion = parentCoordinate.Version > 0 ? (int?)parentCoordinate.Version : null;
    ContractRow? parent = UnderCapturedSubject(executionAccount,
        () => DescribeExactCoordinate(
            parentCoordinate.Item.StoreId, parentCoordinate.Item.ItemId,
            parentCoordinate.Locale, parentVersion, true));
    // parent.Is re-checks store, id, locale and version, so a describe that resolved to other
    // content is refused before it can become the create parent.
    if (parent is null || parent.Version < 0 || !parent.Is(
        parentCoordinate.Item.StoreId, parentCoordinate.Item.ItemId,
        parentCoordinate.Locale, parentVersion))
    {
      throw new ContentWriteUnavailableException(
          "The exact parent coordinate is unavailable or resolved to different content.", null);
    }

    // The requested parent coordinate is rebuilt from the resolved parent, so a request for
    // Current carries the concrete version that was actually found.
    CreateItemOperation operation = new()
    {
      Id = callId ?? Guid.NewGuid().ToString(),
      Type = "create-item",
      User = user ?? session.User,
      MainItem = parent.ToWireDescriptor(),
      ParentId = parent.ItemId,
      TemplateId = templateId,
      TypeKey = typeKey,
      Name = name,
      ToolCallId = toolCallId,
      BranchId = branchId,
      InitialFields = initialFields,
      RequestedParentCoordinate = new Ixrovik.Content.ContentEditCoordinate(
          new Ixrovik.Content.ContentItemAddress(parent.StoreId, parent.ItemId),
          parent.Locale,
          parent.Version),
      RequestedItemId = itemId.GetValueOrDefault(),
      RequestedItemIdWasExplicit = itemId.HasValue
    };
    // ItemId starts as the requested id, Guid.Empty when none was given; Execute may set it, and
    // the empty-id check below relies on that.
    operation.ItemId = operation.RequestedItemId;
    string? error = await Execute(operation, session, false, true, false, default);
    if (!string.IsNullOrEmpty(error))
      throw new Exception("Failed to create item: " + error);
    // Partial graph evidence means a branch creation stopped part way; it is thrown before the
    // receipt is looked at, so an uncertain branch is never returned as created.
    if (operation.CreatedGraphPartialEvidence is not null)
    {
      throw new ContentWriteUnavailableException(
          "Branch creation is incomplete or uncertain: " +
          operation.CreatedGraphPartialEvidence.Reason +
          " Do not retry this operation; inspect the exact destination parent.", null);
    }
    // A graph receipt marks a committed branch creation; every failure from here tells the caller
    // not to retry and to inspect or reload instead.
    if (operation.CreatedGraphReceipt is not null)
    {
      if (!string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason))
      {
        throw new ContentWriteUnavailableException(
            operation.HistoryUnavailableReason + " The branch creation committed; do not retry it.", null);
      }
      // The snapshot is used only when Execute left no CreationResult, and the result must carry
      // both the requested item id and the operation's parent id.
      operation.CreationResult ??= operation.CreationResultSnapshot?.ToDescriptor();
      if (operation.CreationResult is null ||
          operation.CreationResult.Id != operation.RequestedItemId ||
          operation.CreationResult.ParentId != operation.ParentId)
      {
        throw new ContentWriteUnavailableException(
            "The branch creation committed with a final graph receipt, but no safe qualified " +
            "result is available. Do not retry it; reload the exact coordinate.", null);
      }
      return operation.CreationResult;
    }
    // Outside the branch path, an empty ItemId means Execute reported no error yet produced no
    // identifiable item.
    if (operation.ItemId == Guid.Empty)
      throw new Exception("Failed to create new item - operation did not return an item ID");

    // With contract history and a write receipt, the receipt's own coordinate is read exactly, and
    // the store and locale must match the parent's.
    if (operation.ContractHistory != null)
    {
      Ixrovik.Content.ContentEditCoordinate? made = operation.ContentWriteReceipt?.Coordinate;
      if (made is not null)
      {
        Ixrovik.Content.ContentItemDescriptor? written = UnderCapturedSubject(
            executionAccount, () => ReadExactCoordinate(made));
        if (written is null ||
            written.Id != operation.ItemId ||
            !string.Equals(written.StoreId, parentCoordinate.Item.StoreId, StringComparison.Ordinal) ||
            !string.Equals(written.LanguageName, parentCoordinate.Locale, StringComparison.Ordinal))
        {
          throw new ContentWriteUnavailableException(
              $"Item '{name}' (id {operation.ItemId}) was created but its qualified result is not retrievable. Reload before retrying.", null);
        }
        return written;
      }
    }

    // Fallback read uses MainItem's version after Execute, or 0 when absent, and drops the cached
    // item first. With createdVersion 3 the item read must be version 3; with 0 any non-negative
    // version passes.
    int createdVersion = operation.MainItem?.Version ?? 0;
    Ixrovik.Content.ContentItemDescriptor? created = UnderCapturedSubject(executionAccount, () =>
    {
      InvalidateCachedItem(parentCoordinate.Item.StoreId, operation.ItemId);
      return ReadStoreItemById(parentCoordinate.Item.StoreId, operation.ItemId,
          parentCoordinate.Locale, createdVersion);
    });
    if (created is null ||
        created.Id != operation.ItemId ||
        created.Version < 0 ||
        (createdVersion > 0 && created.Version != createdVersion) ||
        !string.Equals(created.StoreId, parentCoordinate.Item.StoreId, StringComparison.Ordinal) ||
        !string.Equals(created.LanguageName, parentCoordinate.Locale, StringComparison.Ordinal))
    {
      throw new ContentWriteUnavailableException(
          $"Item '{name}' (id {operation.ItemId}) was created but its qualified result is not retrievable. Reload before retrying.", null);
    }
    return created;
  }

  /// <summary>
  /// Replaces path segments with display names, falling back to the plain name. Example:
  /// "/root/home/page" splits into "", "root", "home", "page"; "page" takes the item's title,
  /// "home" the last ancestor's, "root" the one before. The empty first segment stops the walk,
  /// giving "/Root/Home/Page" with the display names.
  /// </summary>
  private static string? CreateDisplayPath(Ixrovik.Content.ContentItemDescriptor? item, string store)
  {
    // A null item gives null and an empty path comes back unchanged, so the split below always has
    // at least one segment.
    if (item is null || string.IsNullOrEmpty(item.Path))
      return item?.Path;
    string[] segments = item.Path.Split('/');
    // A trailing slash leaves an empty last segment, which is kept as it is.
    if (segments[segments.Length - 1].Length > 0)
      segments[segments.Length - 1] = string.IsNullOrEmpty(item.DisplayName) ? item.Name : item.DisplayName;
    IReadOnlyList<ContentStub>? ancestors = ContractPublishReads.Ancestors(
        store, item.Id, item.LanguageName, item.Version);
    // Depth 1 pairs the segment just before the item with the last ancestor in the list; the loop
    // stops when either the ancestors or the segments run out.
    for (int depth = 1;
         ancestors != null && depth <= ancestors.Count && segments.Length - 1 - depth >= 0;
         depth++)
    {
      int index = segments.Length - 1 - depth;
      // An empty segment, such as the one before a leading slash, ends the walk so the path's
      // shape is kept.
      if (segments[index].Length == 0)
        break;
      ContentStub ancestor = ancestors[ancestors.Count - depth];
      // Once an ancestor lives in another store, it and every higher segment keep their raw names.
      if (!string.Equals(ancestor.Reference.StoreId, store, StringComparison.Ordinal))
        break;
      segments[index] = string.IsNullOrEmpty(ancestor.DisplayName) ? ancestor.Name : ancestor.DisplayName;
    }
    return string.Join("/", segments);
  }

  private EditOperationSqlStore.LockAcquisitionResult TryAcquireCurrentStoreFieldLock(
      ItemDescriptor item,
      Guid fieldId,
      Guid sessionId)
  {
    return _editSessions.AcquireCurrentFieldLock(item, fieldId, sessionId);
  }

  public IDisposable EnterFieldLockScope()
  {
    return _editSessions.EnterFieldLockScope(_contentRegistry);
  }

  /// <summary>
  /// Adapts a route-native field item to the lease identity obtained from the
  /// exact composed store. Current (0) remains the distinct unversioned slot;
  /// only a non-empty store's explicit valid version may be pinned. This runs
  /// before a durable lease acquisition, session record, or validator seed.
  /// </summary>
  private ItemDescriptor NormalizeFieldLockItem(ItemDescriptor requested, Guid fieldId)
  {
    return NormalizeFieldLockItemAs(requested, fieldId, null);
  }

  private ItemDescriptor NormalizeFieldLockItemAs(
      ItemDescriptor requested,
      Guid fieldId,
      Security.ContentSubject? subject)
  {
    // The caller's subject sees the store and version before the composed
    // lease identity is created; an impersonating host reads them as that
    // user.
    if (subject is null)
      return NormalizeFieldLockItemFor(requested, fieldId, null);
    // The impersonation lasts only for the normalization call and ends with the using statement.
    using (ContentSubjects.ImpersonateAccount(subject.UserName))
      return NormalizeFieldLockItemFor(requested, fieldId, subject);
  }

  /// <summary>
  /// Checks run in this order: shape, a known store, the store's version semantics, the exact
  /// coordinate, the version's existence, then read access to the item and its locale. The
  /// descriptor is then rebuilt from the resolved row and validated again. Every refusal is an
  /// ArgumentException naming requested.
  /// </summary>
  private ItemDescriptor NormalizeFieldLockItemFor(
      ItemDescriptor requested,
      Guid fieldId,
      Security.ContentSubject? subject)
  {
    FieldLockIdentity.Validate(requested, fieldId);

    if (_contentStores is null ||
        _contentStores.Find(requested.Database) is null)
    {
      throw new ArgumentException("The field lock store is unknown or retired.", nameof(requested));
    }

    // A store counts as versioned when StoreVersioningOf returns the default ContentVersioning
    // value; otherwise only Current (0) may be requested.
    bool versioned = StoreVersioningOf(requested.Database) == default(ContentVersioning);
    if (!versioned && requested.Version != 0)
      throw new ArgumentException("An unversioned field lock requires Current (0).", nameof(requested));

    // Guid.Parse throws FormatException if the id text is not a GUID.
    Guid requestedId = Guid.Parse(requested.Id);
    ContractRow? contract = DescribeExactCoordinate(
        requested.Database, requestedId, requested.Language,
        requested.Version > 0 ? (int?)requested.Version : null);
    if (contract is null || !contract.Is(
        requested.Database, requestedId, requested.Language,
        requested.Version > 0 ? (int?)requested.Version : null))
    {
      throw new ArgumentException("The field lock item does not belong to the requested store.", nameof(requested));
    }
    // Existence is checked only for versioned stores; unversioned requests were already held to 0.
    if (versioned && !StoreHoldsVersion(contract))
      throw new ArgumentException("The field lock version does not exist.", nameof(requested));
    IContentAccess? access = AccessFaceOf(contract.StoreId);
    // The subject is the enforced read boundary: a pin the subject cannot see,
    // or a language it cannot read, names nothing that may be locked.
    bool visible;
    try
    {
      visible = access is not null
          && access.MayRead(contract.Stub.Reference, subject)
          && access.MayReadLocale(contract.Stub.Reference, subject);
    }
    catch (Exception)
    {
      // A boundary port that cannot be asked is a lock that may not be taken.
      visible = false;
    }
    if (!visible)
      throw new ArgumentException(
          "The field lock item or language cannot be read.", nameof(requested));

    // The lease identity comes from the resolved contract row rather than from the caller's
    // descriptor.
    ItemDescriptor normalized = contract.ToWireDescriptor();
    normalized.Database = contract.StoreId; // Exact no-op composed-store identity.

    FieldLockIdentity.Validate(normalized, fieldId);
    // Final rule: a versioned store locks a concrete version above 0 and an unversioned store
    // locks 0. A versioned request for Current that still resolves to version 0 is refused here.
    if ((versioned && normalized.Version == 0) || (!versioned && normalized.Version != 0))
      throw new ArgumentException("The field lock version does not match the store's version semantics.", nameof(requested));
    return normalized;
  }

  /// <summary>
  /// A route declares an existing version on its item's own query; a brand
  /// new version is not a version yet, and creating it is add-version's
  /// business, not a field lock's.
  /// </summary>
  private bool StoreHoldsVersion(ContractRow item)
  {
    IContentBrowse? browse = BrowseFaceOf(item.StoreId);
    IEditableContent? editable = EditableFaceOf(item.StoreId);
    if (browse is null || editable is null)
      return false;
    try
    {
      IReadOnlyList<ContentVersion> versions = browse.VersionsOf(
          item.Stub.Reference, item.Locale);
      return versions is not null && versions.Any(
          version => editable.PersistedVersionOf(version.Selector) == item.Version);
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// Release goes through _store, while acquisition goes through _editSessions.
  /// </summary>
  public bool ReleaseFieldLock(ItemDescriptor item, Guid fieldId, Guid sessionId)
  {
    return _store.ReleaseStoreFieldLock(item, fieldId, sessionId);
  }

  /// <summary>
  /// A null dispatcher counts as false.
  /// </summary>
  private bool ReplaysUnrecordedLegacy(EditOperation operation)
  {
    return ContractDispatcher?.ReplaysUnrecordedLegacy(operation) == true;
  }

  /// <summary>
  /// Acts only on legacy structural or replay rows that carry a HistoryUnavailableReason. Such a
  /// row is marked neither undoable nor redoable, then persisted and broadcast.
  /// </summary>
  private void RecordLegacyReplayState(EditOperation? operation)
  {
    if (operation is null ||
        string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason) ||
        (!ContractEditDispatcher.IsLegacyStructuralRow(operation) &&
         !ContractEditDispatcher.IsLegacyReplayRow(operation)))
    {
      return;
    }
    operation.CanUndo = false;
    operation.CanRedo = false;
    try
    {
      // The row's archaeology is gone; the only history it may show is
      // that it cannot be taken back.
      _store.UpdateEditOperation(operation);
      BroadcastEditOp(operation);
    }
    catch (Exception recordException)
    {
      // A persist or broadcast failure is logged with the history reason, and a failure of the log
      // itself is swallowed, so recording never throws.
      try { _traceLog.Error<EditService>(operation.HistoryUnavailableReason!, recordException); }
      catch { }
    }
  }

  /// <summary>
  /// A lone medium deletion whose media backend still knows the item while
  /// its editable view no longer loads it.
  /// </summary>
  internal bool DeletesMediumWithoutView(EditOperation operation)
  {
    if (operation is not DeleteItemsOperation delete ||
        HasConditionalExpectation(delete) ||
        delete.Items?.Count != 1 ||
        _contentStores is null)
      return false;
    ItemDescriptor itemDescriptor = delete.Items[0];
    if (itemDescriptor is null ||
        string.IsNullOrWhiteSpace(itemDescriptor.Database) ||
        string.IsNullOrWhiteSpace(itemDescriptor.Language) ||
        !itemDescriptor.TryGetId(out Guid itemId))
    {
      return false;
    }
    try
    {
      string? store = _contentRegistry?.StoreNamed(itemDescriptor.Database)?.Id;
      ContentBackend? registered = store is null ? null
          : OwnBackendOf(store);
      if (registered?.Media is null ||
          !registered.Capabilities.Supports(
              ContentOperation.MediaUpload))
      {
        return false;
      }
      ContentRef reference = new(store!, itemId,
          itemDescriptor.Language, VersionSelector.Current);
      return registered.Media.FactsOf(reference) is not null
          && registered.Editable.LoadForEditingAsync(
                  reference)
              .ConfigureAwait(false).GetAwaiter().GetResult() is null;
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// Routes moves, renames, deletions, version removal, template changes and
  /// publishing edits through the contract dispatcher; any other operation
  /// is left to the caller.
  /// </summary>
  private async Task<(bool Handled, string? Error)> TryRoutedMembers13Async(
      EditOperation operation,
      ContentSubject executionAccount)
  {
    // Operations without a MainItem, or with a conditional expectation, are never routed here.
    if (operation?.MainItem is null ||
        HasConditionalExpectation(operation))
      return (false, null);
    if (operation is not MoveItemsOperation and not RenameItemOperation
        and not DeleteItemsOperation and not RemoveVersionOperation
        and not ChangeTemplateOperation
        and not SetPublishingRestrictionsOperation
        and not SchedulePublicationOperation
        and not CancelPublicationScheduleOperation
        and not UncloneItemOperation)
      return (false, null);

    // A missing registry must not fall through to legacy SQL for a member
    // with a full backend.
    ContractEditDispatcher? dispatcher = ContractDispatcher;
    if (dispatcher is null)
      return (true, NoContractRegistry(ParticipleOf(operation)));

    // Pattern order matters. A move with more than one id and a TargetIndex goes to multi-move,
    // and a move without a TargetIndex goes to arrivals. A positioned move with one, zero or null
    // ids falls through to the block below; for example, two ids with TargetIndex 4 take
    // multi-move and one id with TargetIndex 4 does not.
    switch (operation)
    {
      case MoveItemsOperation multiMove when
          multiMove.ItemIds?.Count > 1 && multiMove.TargetIndex.HasValue:
        return await TryRoutedMultiMoveAsync(multiMove, executionAccount);
      case MoveItemsOperation move when !move.TargetIndex.HasValue:
        return await TryRoutedArrivalsAsync(move, executionAccount);
      case RenameItemOperation rename:
        return await RenameContractItemAsync(rename, executionAccount);
      case DeleteItemsOperation delete:
        return await TryDeleteThroughContractAsync(delete, null);
    }
    if (operation is MoveItemsOperation positionedMove && positionedMove.TargetIndex.HasValue)
    {
      MoveItemsOperation move = positionedMove;
      if (move.ItemIds == null || move.ItemIds.Count == 0)
        return (true, "At least one item ID is required");
      if (move.TargetParentId == Guid.Empty)
        return (true, "Target parent item not found");

      // The parent is read at version 0 in MainItem's database and language, with en when that
      // language is null. The moved item is read in the parent's store and language, and only the
      // first id is used.
      Ixrovik.Content.ContentItemDescriptor? parent = GetContentItem(
          new ItemDescriptor(move.TargetParentId,
              move.MainItem?.Language ?? "en", 0)
          {
            Database = move.MainItem?.Database
          }, executionAccount);
      if (parent is null)
        return (true, "Target parent item not found");

      Ixrovik.Content.ContentItemDescriptor? item = GetContentItem(
          new ItemDescriptor(move.ItemIds[0], parent.LanguageName, 0)
          {
            Database = parent.StoreId
          }, executionAccount);
      if (item is null)
        return (true, $"Failed to move any items. Errors: Item not found: {move.ItemIds[0]}");

      Ixrovik.Content.ContentItemDescriptor? page = GetContentItem(
          operation.MainItem, executionAccount);
      // The page from MainItem is read before dispatch but written back into MainItem and its path
      // only when the dispatch succeeds.
      ContractDispatchResult handled = await dispatcher.TryPositionedMoveAsync(
          move,
          new Ixrovik.Content.ContentEditCoordinate(
              new Ixrovik.Content.ContentItemAddress(item.StoreId, item.Id),
              item.LanguageName,
              item.Version),
          new Ixrovik.Content.ContentEditCoordinate(
              new Ixrovik.Content.ContentItemAddress(parent.StoreId, parent.Id),
              parent.LanguageName,
              parent.Version),
          move.TargetIndex.Value);
      if (handled.Error is null)
      {
        if (page is not null)
        {
          operation.MainItem = ItemDescriptors.From(page);
          operation.MainItemPath = DisplayPathOf(page);
        }
        // Only a successful move records its old parent; the title says Reorder when the old and
        // new parent are the same item, and Move otherwise.
        move.OriginalParentIds = new Dictionary<Guid, Guid>
        {
          [item.Id] = item.ParentId
        };
        move.Title = item.ParentId == parent.Id
            ? $"Reorder {item.Name} in '{parent.Name}'"
            : $"Move {item.Name} to '{parent.Name}'";
        List<string> details = new() { "To: " + parent.Path };
        string nameSummary = SummarizeList(new[] { item.Name }, 5);
        if (!string.IsNullOrEmpty(nameSummary))
          details.Add("Items: " + nameSummary);
        move.Description = string.Join("\n", details);
      }
      return (true, handled.Error);
    }

    if (operation is RemoveVersionOperation remove)
    {
      // The descriptor in remove.Item names the version to remove, held in page, while MainItem
      // only supplies the context item shown on the row.
      Ixrovik.Content.ContentItemDescriptor? page = GetContentItem(remove.Item);
      if (page is null)
        return (true, "Item not found");
      Ixrovik.Content.ContentItemDescriptor? item = GetContentItem(
          operation.MainItem, executionAccount);
      ContractDispatchResult handled = await dispatcher.TryRemoveVersionAsync(
          remove,
          new Ixrovik.Content.ContentEditCoordinate(
              new Ixrovik.Content.ContentItemAddress(page.StoreId, page.Id),
              page.LanguageName,
              page.Version));
      if (handled.Error is null)
      {
        if (item is not null)
        {
          operation.MainItem = ItemDescriptors.From(item);
          operation.MainItemPath = DisplayPathOf(item);
        }
        // On success the row stores the concrete id and version removed; removing version 2 gives
        // the title "Remove version 2 from" and the item's name.
        remove.ItemId = page.Id;
        remove.Version = page.Version;
        remove.Title = $"Remove version {page.Version} from {page.Name}";
        remove.Description = DisplayPathOf(page);
      }
      return (true, handled.Error);
    }

    if (operation is SetPublishingRestrictionsOperation restrictions)
      return await TryRoutedPublishingRestrictionsAsync(
          restrictions, executionAccount);

    if (operation is SchedulePublicationOperation schedule)
      return await TryRoutedSchedulePublicationAsync(schedule, executionAccount);

    if (operation is CancelPublicationScheduleOperation cancelSchedule)
      return await TryRoutedCancelPublicationScheduleAsync(cancelSchedule, executionAccount);

    if (operation is UncloneItemOperation uncloneItem)
      return await TryRoutedUncloneAsync(uncloneItem, executionAccount);

    if (operation is ChangeTemplateOperation change)
    {
      // The target item comes from the operation and its ItemId, and the new template must resolve
      // in that item's own store before anything is dispatched.
      Ixrovik.Content.ContentItemDescriptor? item = GetContentItem(change, change.ItemId);
      if (item is null)
        return (true, "Item not found");

      Ixrovik.Content.Contracts.ContentTypeView? newTemplate = CreateTypeOf(
          item.StoreId, change.NewTemplateId);
      if (newTemplate is null)
        return (true, "Invalid template");
      Ixrovik.Content.ContentItemDescriptor? page = GetContentItem(
          operation.MainItem, executionAccount);
      // The old template id is taken before dispatch, because afterwards the item would report the
      // new one.
      Guid oldTemplateId = item.TemplateId;
      ContractDispatchResult handled = await dispatcher.TryChangeTypeAsync(
          change,
          new Ixrovik.Content.ContentEditCoordinate(
              new Ixrovik.Content.ContentItemAddress(item.StoreId, item.Id),
              item.LanguageName,
              item.Version),
          change.NewTemplateId);
      if (handled.Error is null)
      {
        if (page is not null)
        {
          operation.MainItem = ItemDescriptors.From(page);
          operation.MainItemPath = DisplayPathOf(page);
        }
        change.OldTemplateId = oldTemplateId;
        change.Title = "Change template to " + newTemplate.Name;
        change.Description = DisplayPathOf(item);
        change.Focus = item.Id.ToString();
      }
      return (true, handled.Error);
    }

    return (false, null);
  }

  /// <summary>
  /// Supplies the past participle for the no-registry message; operation types without an entry
  /// read as written.
  /// </summary>
  private static string ParticipleOf(EditOperation operation) => operation switch
  {
    MoveItemsOperation => "moved",
    RenameItemOperation => "renamed",
    DeleteItemsOperation => "deleted",
    RemoveVersionOperation => "removed",
    ChangeTemplateOperation => "changed",
    AddVersionOperation => "added",
    CreateItemOperation => "created",
    EditFieldOperation => "saved",
    CopyItemsOperation => "copied",
    CloneItemsOperation => "cloned",
    ImportItemsOperation => "imported",
    SchedulePublicationOperation => "booked",
    CancelPublicationScheduleOperation => "cancelled",
    UncloneItemOperation => "unlinked",
    _ => "written",
  };

  /// <summary>
  /// Only rows the dispatcher classes as Members13 are redone here. After that, a missing
  /// dispatcher and a redo it did not handle both yield Members13RedoUnavailable instead of passing
  /// the row on.
  /// </summary>
  private async Task<(bool Handled, string? Error)> TryRedoMembers13Async(
      EditOperation operation)
  {
    if (!ContractEditDispatcher.IsMembers13Row(operation))
      return (false, null);
    ContractEditDispatcher? dispatcher = ContractDispatcher;
    if (dispatcher is null)
      return (true, Members13RedoUnavailable);
    ContractDispatchResult handled = await dispatcher.TryRedoAsync(operation);
    return (true, handled.Handled ? handled.Error : Members13RedoUnavailable);
  }

  /// <summary>
  /// Removes one exact version through the dispatcher without going through Execute; a missing
  /// item, a missing dispatcher or a dispatch error each throws.
  /// </summary>
  public async Task DeleteVersionAsync(ItemDescriptor itemDescriptor)
  {
    Ixrovik.Content.ContentItemDescriptor? item;
    // The session context is switched to null only for this read; the dispatch below runs after
    // the switcher is disposed.
    using (new EditSessionContextSwitcher(session: null))
      item = GetContentItem(itemDescriptor);
    if (item == null)
      throw new Exception("Failed to delete version: Item not found");
    ContractEditDispatcher? dispatcher = ContractDispatcher;
    if (dispatcher is null)
      throw new Exception("Failed to delete version: " +
          NoContractRegistry("removed"));
    RemoveVersionOperation operation = new()
    {
      Id = Guid.NewGuid().ToString(),
      Type = "remove-version",
      Item = new ItemDescriptor(item.Id, item.LanguageName, item.Version)
      {
        Database = item.StoreId
      }
    };
    ContractDispatchResult handled = await dispatcher.TryRemoveVersionAsync(
        operation,
        new Ixrovik.Content.ContentEditCoordinate(
            new Ixrovik.Content.ContentItemAddress(item.StoreId, item.Id),
            item.LanguageName,
            item.Version));
    if (handled.Error != null)
      throw new Exception("Failed to delete version: " + handled.Error);
  }

  /// <summary>
  /// Copies the first source of the placement set to TargetIndex under the target parent and
  /// reports progress 10 for item 1 of 1. It then stamps the copy row with the created ids, or an
  /// empty list when none were recorded. It returns the placement refusal, the dispatch error, or
  /// null on success.
  /// </summary>
  private async Task<string?> CopyOneToPositionAsync(
      CopyItemsOperation operation,
      LongRunningOperationContext? context)
  {
    (PlacementSet? set, string? refusal) = await LoadPlacementSetAsync(
        operation, operation.TargetParentId, operation.SourceItemIds,
        operation.Name, false);
    if (set is null)
      return refusal;
    context?.ReportProgress(
        10,
        "Copying '" + set.Sources[0].Name + "'...",
        1,
        1);
    ContractDispatchResult handled =
        await ContractDispatcher!.CopyToPositionAsync(
        operation, set.SourceCoordinates[0], set.ParentCoordinate,
        set.Names[0], operation.CopyChildren, operation.TargetIndex!.Value);
    if (handled.Error != null) return handled.Error;
    await StampCopyRowAsync(operation, set,
        operation.CreatedItemIds ?? new List<Guid>(), null, context);
    return null;
  }
}
