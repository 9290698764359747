/*
 * Takes field locks for edit sessions and for agent runs, resolves placeholder and
 * component-provider settings, reorders and moves items, substitutes text tokens and resolves
 * content-create targets. Both lock methods follow the same sequence: they release the caller's
 * existing locks, try the store lock with a short retry loop, and then clear a lock still held by
 * a session that is no longer connected. The routed move checks the whole batch before calling the
 * contract dispatcher. After a placement it rewrites the MoveItemsOperation in place with a title,
 * a description and the original parent ids. The create path resolves a type key against a store's
 * type view first and its insert options second, yielding a template id or a branch id.
 */
using Microsoft.Extensions.DependencyInjection;

using Ixrovik.ComponentProviders;

using System.Web;
using Microsoft.Extensions.Logging.Abstractions;

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Security;

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// Fills OwnerName on options whose owner is an item other than the page. It collects
        /// distinct owners by ItemId, keeping the first, and prefetches them in one batch. It then
        /// describes each owner through ContractBrowseRows and copies the display name back to
        /// every option sharing that owner id.
        /// </summary>
        private static async Task NameOwnersAsync(IList<LookupSourceOption> options, Guid page)
        {
            // Owners equal to the page itself are skipped, so options owned by the page keep
            // whatever OwnerName they already had.
            var foreign = options
                .Where(option => option.Owner != null && option.Owner.ItemId != page)
                .Select(option => option.Owner)
                .GroupBy(owner => owner.ItemId)
                .Select(group => group.First())
                .ToList();
            // With no foreign owners the method returns before any prefetch, so the options are
            // left untouched.
            if (foreign.Count == 0)
            {
                return;
            }

            // A single prefetch of all owners is meant to let the per-owner Describe calls below
            // read from ContractBrowseRows.Stores rather than fetch one by one.
            await PersonReadPrefetch.PrefetchAsync(
                foreign.Select(owner => new ContentPrefetchName(
                    owner.ItemId,
                    owner.StoreId,
                    owner.NativeId,
                    owner.Locale,
                    ContentPrefetchCoverage.Item)),
                ContractBrowseRows.Stores,
                CancellationToken.None).ConfigureAwait(false);

            var names = new Dictionary<Guid, string>();
            foreach (var owner in foreign)
            {
                // An owner that Describe cannot answer gets no entry, so its options keep their
                // existing OwnerName.
                var stub = ContractBrowseRows.Describe(owner);
                if (stub != null)
                {
                    names[owner.ItemId] = stub.DisplayName;
                }
            }

            foreach (var option in options)
            {
                if (option.Owner != null && names.TryGetValue(option.Owner.ItemId, out var name))
                {
                    option.OwnerName = name;
                }
            }
        }

        /// <summary>
        /// Gives the session's field lock to fieldId, dropping any lock the session held before. A
        /// lock held by a disconnected session is released and retried once. A lock held by a
        /// connected session yields a failure naming that user. Every outcome that does not throw
        /// rebroadcasts the session list.
        /// </summary>
        public LockFieldResult LockField(ItemDescriptor itemDescriptor, Guid fieldId, Guid sessionId)
        {
            // The scope is disposed at method exit, so it covers every step from the session
            // lookup to the final broadcast.
            using var _ = EnterFieldLockScope();
            var session = _editSessions.GetSessionIfExists(sessionId);

            if (session == null)
            {
                // An unknown session id is an exception, not a failed LockFieldResult.
                throw new Exception("Unknown session");
            }

            itemDescriptor = NormalizeFieldLockItem(itemDescriptor, fieldId);

            // The caret is cleared and all of this session's locks are released before acquiring,
            // so a session never keeps its previous field locked while taking a new one.
            Ixrovik.Websockets.BroadcastCaretPositionClear(session);
            ReleaseFieldLocks(sessionId);
            session.FieldLock = null;

            EditOperationSqlStore.LockAcquisitionResult result = null;
            // The loop retries only SqlExceptions numbered 1205, sleeping 50, 100, 150 and then
            // 200 ms. On the fifth attempt the filter is false and the exception propagates, so
            // when the loop ends normally, result always comes from a successful call.
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    result = TryAcquireCurrentStoreFieldLock(itemDescriptor, fieldId, sessionId);
                    break;
                }
                catch (System.Data.SqlClient.SqlException ex) when (ex.Number == 1205 && attempt < 5)
                {
                    System.Threading.Thread.Sleep(50 * attempt);
                }
            }

            if (!result.LockAcquired)
            {
                if (result.LockHolderSessionId != null)
                {
                    // Only a connected holder counts as a real owner; a lock whose session has
                    // dropped is treated as stale.
                    var holder = _editSessions.GetConnectedSessionIfExists(result.LockHolderSessionId.Value);

                    if (holder == null)
                    {
                        if (result.LockHolderSessionId.HasValue)
                        {
                            Ixrovik.Websockets.BroadcastCaretPositionClear(_editSessions.GetSessionIfExists(result.LockHolderSessionId.Value));
                        }
                        // The stale lock is released under the holder's session id and one more
                        // attempt is made. If another session grabbed the field meanwhile, that
                        // new holder is looked up for the error message.
                        ReleaseFieldLock(itemDescriptor, fieldId, result.LockHolderSessionId.Value);

                        result = TryAcquireCurrentStoreFieldLock(itemDescriptor, fieldId, sessionId);

                        if (!result.LockAcquired && result.LockHolderSessionId != null)
                        {
                            holder = _editSessions.GetConnectedSessionIfExists(result.LockHolderSessionId.Value);
                        }
                    }

                    // When holder is null here and the lock was still not acquired, control falls
                    // through to a plain Success = false with no Error.
                    if (holder != null)
                    {
                        _editSessions.BroadcastSessions(session.User.Name, _ixrovikSettings.IsolateSessions());
                        return new LockFieldResult { Success = false, Error = "Field is locked by " + holder.User.Name };
                    }
                }
            }

            if (result.LockAcquired)
            {
                // The session remembers the locked item and field only when the store actually
                // granted the lock.
                session.FieldLock = new FieldLock { FieldId = fieldId, Item = itemDescriptor };
            }

            _editSessions.BroadcastSessions(session.User.Name, _ixrovikSettings.IsolateSessions());
            return new LockFieldResult { Success = result.LockAcquired };
        }

        /// <summary>
        /// Lock acquisition on behalf of an agent, keyed by lockId instead of an edit session. A
        /// lock held by the requesting user's own session, or by a connected session of the run's
        /// subject, is released and taken over. Unlike LockField, this method touches no caret and
        /// broadcasts nothing.
        /// </summary>
        public LockFieldResult LockFieldForAgent(ItemDescriptor itemDescriptor, Guid fieldId, Guid lockId, Guid currentUserSessionId, ContentSubject actingPerson = null, ContentSubject runPerson = null)
        {
            using var _ = EnterFieldLockScope();
            itemDescriptor = NormalizeFieldLockItemAs(itemDescriptor, fieldId, actingPerson);
            // All locks previously taken under this lockId are dropped first, so one lockId holds
            // at most the field being requested here.
            ReleaseFieldLocks(lockId);
            EditOperationSqlStore.LockAcquisitionResult result = null;
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    result = TryAcquireCurrentStoreFieldLock(itemDescriptor, fieldId, lockId);
                    break;
                }
                catch (System.Data.SqlClient.SqlException ex) when (ex.Number == 1205 && attempt < 5)
                {
                    System.Threading.Thread.Sleep(50 * attempt);
                }
            }

            if (!result.LockAcquired)
            {
                if (result.LockHolderSessionId != null)
                {
                    var holderSessionId = result.LockHolderSessionId.Value;

                    // The takeover applies to the requesting user's session itself, or to a
                    // connected session owned by the run's subject. RunSubjectOf and IsSessionOf
                    // decide the second case.
                    if (holderSessionId == currentUserSessionId
                        || IsSessionOf(RunSubjectOf(currentUserSessionId, runPerson), holderSessionId))
                    {
                        ReleaseFieldLock(itemDescriptor, fieldId, holderSessionId);
                        result = TryAcquireCurrentStoreFieldLock(itemDescriptor, fieldId, lockId);

                        if (result.LockAcquired)
                        {
                            return new LockFieldResult { Success = true };
                        }
                    }

                    // If the takeover retry still failed, the original holderSessionId is checked
                    // for connectivity next, giving the same stale-lock handling as LockField.
                    var holder = _editSessions.GetConnectedSessionIfExists(holderSessionId);

                    if (holder == null)
                    {
                        // Holder session is no longer connected — release the stale lock
                        // and retry once.
                        ReleaseFieldLock(itemDescriptor, fieldId, holderSessionId);
                        result = TryAcquireCurrentStoreFieldLock(itemDescriptor, fieldId, lockId);

                        if (!result.LockAcquired && result.LockHolderSessionId != null)
                        {
                            holder = _editSessions.GetConnectedSessionIfExists(result.LockHolderSessionId.Value);
                        }
                    }

                    if (holder != null)
                    {
                        return new LockFieldResult { Success = false, Error = "Field is locked by " + holder.User.Name };
                    }

                    // Reached when no connected holder could be named but the lock is still
                    // refused, so the error names no person.
                    if (!result.LockAcquired)
                    {
                        return new LockFieldResult { Success = false, Error = "Field is locked by another agent" };
                    }
                }
            }

            return new LockFieldResult { Success = result.LockAcquired };
        }

        private string RunSubjectOf(Guid runSessionId, ContentSubject runPerson)
        {
            // The session wins: a person may be signed into an attached session, and the
            // run then IS that session. The ambient subject fills in for head-less runs.
            var sessionSubject = runSessionId == Guid.Empty
                ? null
                : _editSessions.GetSessionIfExists(runSessionId)?.User?.SubjectId;
            // For example, a Guid.Empty session id or a session without a subject falls back to
            // runPerson.SubjectId; if runPerson is null as well, the result is null.
            return string.IsNullOrWhiteSpace(sessionSubject) ? runPerson?.SubjectId : sessionSubject;
        }

        // PSF-117 / CLR sweep: true when the given subject is the owner of a live
        // session. A lock taken by a run's own account is STILL a stale lock of
        // that run and may be released for it; the name match alone never is.
        private bool IsSessionOf(string subjectId, Guid sessionId)
        {
            // A blank subject never matches, so an unnamed run cannot claim anyone's lock. The
            // subject comparison is ordinal and considers only connected sessions.
            if (string.IsNullOrWhiteSpace(subjectId))
            {
                return false;
            }

            var holder = _editSessions.GetConnectedSessionIfExists(sessionId);
            return holder != null && string.Equals(holder.User?.SubjectId, subjectId, StringComparison.Ordinal);
        }

        public void ReleaseFieldLocks(Guid sessionId)
        {
            _store.ReleaseLocks(sessionId);
        }

        /// <summary>
        /// Returns the components that can be inserted into a placeholder, whether the placeholder
        /// is editable, and its settings item as a descriptor.
        /// </summary>
        public (IList<ComponentType> components, bool editable, ItemDescriptor item) GetPlaceholderSettings(ContentItemReference pageItem, string placeholderKey, LayoutMode layoutMode = LayoutMode.Final)
        {
            var provider = _componentsProviderFactory.GetProviderForPage(pageItem);
            if (provider == null)
            {
                // A page without a components provider yields an empty list, not editable, and no
                // item.
                return (new List<ComponentType>(), false, null);
            }

            var request = new GetInsertOptionsRequest(placeholderKey, layoutMode);
            var settings = provider.GetPlaceholderSettings(placeholderKey);
            if (settings == null)
            {
                // Missing placeholder settings default to editable with no settings item, and a
                // null insert-option list becomes an empty one.
                return (provider.GetInsertOptions(request) ?? new List<ComponentType>(), true, null);
            }

            // This branch returns GetInsertOptions as it is, so callers may see null components
            // here.
            return (provider.GetInsertOptions(request), settings.IsEditable,
                ContentItemReferences.ToItemDescriptor(settings.PlaceholderSettingsItem));
        }

        private ContentItemDescriptor ReadSelectedItem(ItemDescriptor descriptor) => ReadSelectedStoreItem(descriptor);

        /// <summary>
        /// Returns a list of error messages; the actual placement is delegated to PlaceOrReorder
        /// once the parent and every item resolve.
        /// </summary>
        public List<string> ReorderItems(ItemDescriptor targetItem, int index, IReadOnlyList<ItemDescriptor> items)
        {
            var parent = ReadSelectedItem(targetItem);
            if (parent == null)
            {
                return new List<string> { "Target item does not exist" };
            }

            if (items == null)
            {
                return new List<string> { "Items not found" };
            }

            // Each descriptor is read separately. A single unreadable item fails the whole request
            // with the same message as a null list, and nothing is reordered.
            var resolved = items
                .Select(item => ReadSelectedItem(item))
                .ToList();

            if (resolved.Any(item => item == null))
            {
                return new List<string> { "Items not found" };
            }

            return PlaceOrReorder(parent, index, resolved);
        }

        public User GetUser()
        {
            return _editSessions.GetUser();
        }
        /// <summary>
        /// Replaces {name} placeholders in text with field and item values, and then with caller
        /// parameters. Null or empty text is returned unchanged.
        /// </summary>
        private string ReplaceTokens(string text, ContentFieldDescriptor field, ContentItemDescriptor item, Dictionary<string, string> parameters)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // The item tokens depend on field being present. With a null field, parentId, itemId
            // and itemName are all empty strings even when item is set.
            var tokens = new Dictionary<string, string>
            {
                { "fieldValue", field?.Value ?? string.Empty },
                { "parentId", field != null ? (item?.ParentId.ToString() ?? string.Empty) : string.Empty },
                { "itemId", field != null ? (item?.Id.ToString() ?? string.Empty) : string.Empty },
                { "itemName", field != null ? (item?.Name ?? string.Empty) : string.Empty },
                { "fieldName", field?.Name ?? string.Empty }
            };

            // Merge caller-supplied variables over the built-in tokens; a caller
            // variable with the same name as a built-in token wins.
            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    tokens[kvp.Key] = kvp.Value ?? string.Empty;
                }
            }

            var result = text;
            // Replacement is a case-sensitive literal match done once per token. For example,
            // "{itemName}: {fieldValue}" with name Home and value 5 becomes "Home: 5", and unknown
            // placeholders stay as written.
            foreach (var pair in tokens)
            {
                result = result.Replace("{" + pair.Key + "}", pair.Value);
            }

            return result;
        }

        /// <summary>
        /// Returns null for a null page or for a page with no components provider; otherwise it
        /// returns the provider's own settings.
        /// </summary>
        public ComponentsProviderSettings GetComponentsProviderSettings(ContractRow page)
        {
            if (page == null)
            {
                return null;
            }

            var provider = _componentsProviderFactory.GetProviderForPage(
                ContractComponentReferences.ToComponentReference(page));

            if (provider == null)
            {
                return null;
            }

            return provider.GetComponentsProviderSettings();
        }

        /// <summary>
        /// Tries to perform a move through the contract dispatcher. handled = false means this path
        /// does not apply and the caller should use another one. handled = true with an error means
        /// the move was refused or failed. handled = true with a null error means success, with
        /// move updated for display and undo.
        /// </summary>
        private async Task<(bool handled, string error)> TryRoutedArrivalsAsync(MoveItemsOperation move, ContentSubject executionAccount)
        {
            var dispatcher = ContractDispatcher;
            if (dispatcher == null)
            {
                // With no dispatcher the call counts as handled and refused, so no other path
                // runs.
                return (true, NoContractRegistry("moved"));
            }

            // Moves with an explicit target index, no item ids or no main item are left to the
            // other path.
            if (move?.ItemIds == null || move.TargetIndex.HasValue || move.MainItem == null)
            {
                return (false, null);
            }

            if (move.ItemIds.Count == 0)
            {
                return (true, "At least one item ID is required");
            }

            if (move.TargetParentId == Guid.Empty)
            {
                return (true, "Target parent item not found");
            }

            if (move.ItemIds.Distinct().Count() != move.ItemIds.Count)
            {
                // CLR sweep: a repeated id would List/Move/revert the same item twice
                // and record undo names few times -- strictly worse than refusing.
                return (true, "The same item is named twice; nothing was moved.");
            }

            // The parent is read in the main item's language, or "en" when it has none, and in the
            // main item's database.
            var parent = GetContentItem(new ItemDescriptor(
                move.TargetParentId,
                move.MainItem.Language ?? "en",
                0)
            { Database = move.MainItem.Database }, executionAccount);

            if (parent == null)
            {
                return (true, "Target parent item not found");
            }

            // Items are read in the parent's language and store, so every item is compared in the
            // same language context.
            var items = move.ItemIds
                .Select(id => GetContentItem(new ItemDescriptor(id, parent.LanguageName, 0) { Database = parent.StoreId }, executionAccount))
                .ToList();

            // The index filter works because items lines up one-to-one with ItemIds. Every missing
            // id is reported together.
            var missing = move.ItemIds.Where((id, i) => items[i] == null).ToList();
            if (missing.Count > 0)
            {
                return (true, "Failed to move any items. Errors: " + string.Join("; ", missing.Select(id => $"Item not found: {id}")));
            }

            if (items.Any(item => item.Id == parent.Id))
            {
                return (true, "An item cannot be moved under itself; nothing was moved.");
            }

            // Items already under the target parent are excluded from the move, but they still
            // appear in OriginalParentIds further down.
            var arriving = items.Where(item => item.ParentId != parent.Id).ToList();

            if (arriving.Count == 0)
            {
                return (true, "Every item already stands under that parent; nothing was moved.");
            }

            // The dispatcher may refuse the batch as a whole; a null plan carries its refusal
            // message back as the error.
            var (plan, refusal) = await dispatcher.PrepareArrivalsAsync(
                arriving.Select(item => new ContentEditCoordinate(new ContentItemAddress(item.StoreId, item.Id), item.LanguageName, item.Version)).ToList(),
                new ContentEditCoordinate(new ContentItemAddress(parent.StoreId, parent.Id), parent.LanguageName, parent.Version));

            if (plan == null)
            {
                return (true, refusal);
            }

            var errors = new List<string>();
            var arrivingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in arriving)
            {
                // Each item collects at most one error. Any error below refuses the whole batch
                // before anything is placed.
                if (IsDescendant(parent, item))
                {
                    errors.Add("Cannot move item '" + item.Name + "' to one of its own descendants");
                    continue;
                }

                var named = await ContractHasChildNamedAsync(parent, item.Name);
                // named is null when the parent's children could not be listed, and true on a
                // clash. arrivingNames also catches two moving items with the same name, ignoring
                // case; that case reports an existing-name error.
                if (named != false || !arrivingNames.Add(item.Name ?? string.Empty))
                {
                    errors.Add(named == null
                        ? ChildrenUnavailable
                        : "An item with the name '" + item.Name + "' already exists under the target parent");
                    continue;
                }

                if (!ContractMayDelete(item) || !ContractMayCreateUnder(parent))
                {
                    errors.Add($"No permission to move '{item.Name}' to '{parent.Name}'");
                }
            }

            if (errors.Count > 0)
            {
                return (true, "Failed to move any items. Errors: " + string.Join("; ", errors));
            }

            // The page and its path are captured before placement, so the recorded path is the one
            // from before the move.
            var page = GetContentItem(move.MainItem, executionAccount);
            var pagePath = page == null ? null : DisplayPathOf(page);

            var outcome = await dispatcher.PlaceManyAsync(plan, move);
            if (outcome.Error != null)
            {
                return (true, outcome.Error);
            }

            if (page != null)
            {
                move.MainItem = ItemDescriptors.From(page);
                move.MainItemPath = pagePath;
            }

            // Parents are recorded for every resolved item, keyed by id, so the move can be
            // reverted.
            move.OriginalParentIds = items.ToDictionary(item => item.Id, item => item.ParentId);

            // With a partial outcome, only the first Receipts arriving items count as moved. For
            // example, 4 arriving with Receipts 2 gives "Move 2 items to 'Home'" plus " (1
            // error(s))".
            var moved = arriving.Take(outcome.Incomplete == null ? arriving.Count : outcome.Receipts).ToList();
            move.Title = moved.Count == 1
                ? $"Move {moved[0].Name} to '{parent.Name}'"
                : $"Move {moved.Count} items to '{parent.Name}'";
            var moveDescription = new List<string> { "To: " + parent.Path };
            // At most five names are passed on for the description, and the empty-summary case
            // adds no Items line.
            var movedNames = SummarizeList(moved.Select(item => item.Name), 5);

            if (!string.IsNullOrEmpty(movedNames))
            {
                moveDescription.Add("Items: " + movedNames);
            }

            if (outcome.Incomplete != null)
            {
                move.Title += " (1 error(s))";
                moveDescription.Add("Errors: " + outcome.Incomplete);
            }

            move.Description = string.Join("\n", moveDescription);

            return (true, null);
        }

        /// <summary>
        /// Tri-state sibling-name check: true when another child of the same parent has the name
        /// (ignoring case), false when none does or the record has no item address, and null when
        /// the answer is unknown.
        /// </summary>
        private async Task<bool?> SiblingNamedAsync(string storeId, Guid itemId, string locale, string name)
        {
            var browse = BrowseFaceOf(storeId);
            var item = ItemCoordinateOf(storeId, itemId, locale);
            if (browse == null || item == null)
            {
                return null;
            }

            try
            {
                var described = browse.Describe(item);
                if (described != null && described.Place != null && !described.PlaceIsAddress)
                {
                    // A record whose place is not an item address has no siblings to check.
                    return false;
                }

                // A record without a parent gives null rather than false, because there are no
                // siblings that could be checked.
                var parent = browse.Parent(item);
                if (parent == null)
                {
                    return null;
                }

                var children = await ContractBrowseTree.ListedBelowBoundedAsync(
                    browse,
                    new ContentRef(parent.Reference.StoreId, parent.Reference.ItemId, item.Locale, VersionSelector.Current),
                    CancellationToken.None).ConfigureAwait(false);

                // A listing cut short counts as unknown, because a clash could sit in the rows
                // that were left out.
                if (children == null || !children.IsComplete)
                {
                    return null;
                }

                // The item itself is excluded by id, so renaming an item to its own current name
                // is not a clash.
                return children.Rows.Any(child =>
                    child.Reference.ItemId != itemId
                    && string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                // A surface that cannot answer leaves the name unchecked.
                return null;
            }
        }


        // Identity, not addresses alone, is the full-row match: id, parent, type, version,
        // store and language must all agree.
        private static bool MatchesCreatedRoot(ContentItemDescriptor candidate,
            ContentItemDescriptor created, string store)
        {
            // The store is compared with the parameter, not with created.StoreId, and all string
            // fields use ordinal, case-sensitive comparison; a null candidate never matches.
            return candidate != null
                && candidate.Id == created.Id
                && candidate.ParentId == created.ParentId
                && candidate.TemplateId == created.TemplateId
                && candidate.Version == created.Version
                && string.Equals(candidate.StoreId, store, StringComparison.Ordinal)
                && string.Equals(candidate.LanguageName, created.LanguageName, StringComparison.Ordinal);
        }
        /// <summary>
        /// Resolves typeKey under the parent coordinate into a template or branch, then creates the
        /// item through CreateExactItemAsync. A key that cannot be resolved throws
        /// ContentCreateTargetRefusedException with the resolver's message.
        /// </summary>
        public async Task<ContentItemDescriptor> CreateContentItemAsync(ContentEditCoordinate parentCoordinate, string typeKey, string name, EditSession session, User user, string callId = null, string toolCallId = null, Guid? itemId = null, Dictionary<string, string> initialFields = null)
        {
            if (parentCoordinate == null) { throw new ArgumentNullException(nameof(parentCoordinate)); }

            // EDT-034 (FAIL-OPEN-AUDIT residue sweep 2): the create target resolves against
            // the NAMED backend's type view and, when that store declines the key, the
            // backend's insert OPTIONS, which accept a spelled native type id; the matched
            // view's OWN templates decide whether the key names a branch (SCD-002-AUDIT-F4).
            var parent = parentCoordinate.Item;
            if (!TryResolveCreateTarget(ContentReads, parent.StoreId, typeKey, parent.ItemId,
                parentCoordinate.Locale, parentCoordinate.Version, out var templateId, out var branchId,
                out var targetError))
            {
                throw new ContentCreateTargetRefusedException(targetError);
            }

            // When a branch was found, typeKey is passed as null and the branch id carries the
            // choice; otherwise the key is passed on alongside templateId, which may be
            // Guid.Empty.
            return await CreateExactItemAsync(parentCoordinate, templateId,
                branchId == null || branchId.Value == Guid.Empty ? typeKey : null, name,
                session, user, callId, toolCallId, branchId, itemId, initialFields
            );
        }

        /// <summary>
        /// Resolves a create key against the named store's type view and then its insert
        /// options, into a template id or a branch id; a key neither answers is refused.
        /// </summary>
        internal static bool TryResolveCreateTarget(IContentStores stores, string store, string typeKey, Guid parentId, string parentLocale, int parentVersion, out Guid templateId, out Guid? branchId, out string error)
        {
            // All outputs are reset first, so a false return always leaves templateId empty and
            // branchId null.
            templateId = Guid.Empty;
            branchId = null;
            error = null;

            var backend = CreateTargetBackendOf(stores, store);
            var types = backend?.Types;
            // First route: the store's type view knows the key. This succeeds with templateId set
            // to the spelled id, or to Guid.Empty for a non-id key, and branchId stays null.
            if (types != null && !string.IsNullOrWhiteSpace(typeKey)
                && types.DescribeType(store, typeKey) != null)
            {
                if (!TrySpellNativeTypeId(typeKey, out templateId))
                {
                    templateId = Guid.Empty;
                }

                return true;
            }

            // Second route: the parent's insert options decide whether the key is a branch. The
            // options are null when the store, parent, locale or version cannot be pinned down.
            var options = CreateTargetInsertOptionsOf(backend, store, parentId, parentLocale, parentVersion);
            var isBranch = options != null && options.Any(option => option.IsBranch
                && string.Equals(option.TypeKey, typeKey, StringComparison.Ordinal));

            // A key that spells no id cannot reach the branch route. It fails as not routable when
            // the options call it a branch, and as not found otherwise.
            if (!TrySpellNativeTypeId(typeKey, out var id))
            {
                error = isBranch
                    ? CreateTargetKeyNotRoutable(typeKey)
                    : CreateTargetNotFound;
                return false;
            }

            // A spelled id that the options did not flag is looked up as an item; it counts as a
            // branch only when that item's type key is a branch type in the store's type view.
            if (!isBranch)
            {
                isBranch = CreateTargetItemTypeKeyOf(backend, store, id) is { } candidate
                    && CreateTargetIsBranchType(types, store, candidate);
            }

            if (!isBranch)
            {
                error = CreateTargetNotFound;
                return false;
            }

            // Success here means a branch: templateId stays Guid.Empty and branchId is the spelled
            // id.
            branchId = id;
            return true;
        }

        /// <summary>
        /// True when the trimmed key, braces stripped, spells a non-empty native id.
        /// </summary>
        private static bool TrySpellNativeTypeId(string typeKey, out Guid nativeId) =>
            Guid.TryParse((typeKey ?? string.Empty).Trim().Trim('{', '}'), out nativeId)
            && nativeId != Guid.Empty;

        private static string CreateTargetKeyNotRoutable(string typeKey) =>
            "The store answers typeKey '" + typeKey + "' as a branch, but expanding it is not "
            + "available: the branch route takes a store-native branch id and this key spells none.";

        /// <summary>The store's own contract backend, or none when nothing names it or it cannot be resolved.</summary>
        private static ContentBackend CreateTargetBackendOf(IContentStores stores, string store)
        {
            // A null store list or a blank store name resolves to no backend, and a Resolve that
            // throws also gives no backend rather than an error.
            if (stores == null || string.IsNullOrWhiteSpace(store))
            {
                return null;
            }

            try
            {
                return stores.Resolve(store);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The named store's contract insert options at the parent coordinate, or none when the
        /// request cannot name a single positional version.
        /// </summary>
        private static IReadOnlyList<ContentBrowseInsertOption> CreateTargetInsertOptionsOf(
            ContentBackend backend, string store, Guid parentId, string locale, int version)
        {
            var browse = backend?.Browse;
            // A null browse face, an empty parent id, or a blank or "*" locale cannot name one
            // parent row, so no options are returned.
            if (browse == null || parentId == Guid.Empty
                || string.IsNullOrWhiteSpace(locale) || string.Equals(locale, "*", StringComparison.Ordinal))
            {
                return null;
            }

            var selector = VersionSelector.Current;
            // Positive versions are mapped to an edit selector, while zero or negative versions
            // read the current version.
            if (version > 0)
            {
                try
                {
                    selector = backend.Editable.SelectorForPersistedVersion(version);
                }
                catch (Exception)
                {
                    return null; // the version names no edit slot; the key alone still decides
                }
            }

            return browse.InsertOptionsOf(new ContentRef(store, parentId, locale, selector));
        }
    }
}
