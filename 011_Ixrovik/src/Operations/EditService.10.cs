using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Agents;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;
using Ixrovik.Models;
using Ixrovik.Settings;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Operations
{
    /// <summary>
    /// High level edit service that encapsulates common editing scenarios
    /// such as creating versions, creating items and renaming items.
    /// </summary>
    public partial class EditService
    {
        /// <summary>
        /// Adds a new version of an item and reads the created version back.
        /// </summary>
        /// <returns>The descriptor of the created version.</returns>
        private async Task<ContentItemDescriptor> CreateVersionCoreAsync(
            ItemDescriptor itemDescriptor,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null,
            string language = null)
        {
            if (itemDescriptor == null)
                throw new ArgumentNullException(nameof(itemDescriptor));
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            // When no main item is given, the edited item serves as the main item for the
            // operation.
            if (mainItem == null)
                mainItem = itemDescriptor;

            var operation = new AddVersionOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "add-version",
                User = user ?? session.User,
                MainItem = mainItem,
                Item = itemDescriptor,
                Language = string.IsNullOrWhiteSpace(language) ? null : language.Trim(),
                ToolCallId = toolCallId
            };

            // Every edit here runs with broadcast and restore point turned off and rollback on
            // error turned on. Execute returns an empty or null string on success and an error
            // text otherwise.
            var result = await Execute(operation, session, isRedo: false, persist: true,
                runInBackground: false, cancellationToken: default);
            if (!string.IsNullOrEmpty(result))
                throw new Exception($"Failed to create version: {result}");

            // The operation reports the new item id and version number after it runs. A version of
            // zero or less means there is no version to read back, even though the call returned
            // success.
            if (operation.ItemId == Guid.Empty || operation.NewVersion <= 0)
                throw new Exception("Version was created but could not be resolved (missing itemId/newVersion).");

            // The version is read back in the language the operation says it added, which can
            // differ from the language requested.
            var createdItem = GetContentItem(new ItemDescriptor(operation.ItemId, operation.AddedLanguage(), operation.NewVersion));
            if (createdItem == null)
                throw new Exception("Version was created but could not be retrieved.");

            return createdItem;
        }

        /// <summary>
        /// Deletes an item version.
        /// </summary>
        public async Task RemoveVersionAsync(
            ItemDescriptor itemDescriptor,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            if (itemDescriptor == null)
                throw new ArgumentNullException(nameof(itemDescriptor));
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            if (mainItem == null)
                mainItem = itemDescriptor;

            var operation = new RemoveVersionOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "remove-version",
                User = user ?? session.User,
                MainItem = mainItem,
                Item = itemDescriptor,
                ToolCallId = toolCallId
            };

            var result = await Execute(operation, session, isRedo: false, persist: true,
                runInBackground: false, cancellationToken: default);
            if (!string.IsNullOrEmpty(result))
                throw new Exception($"Failed to delete version: {result}");
        }

        /// <summary>
        /// Creates a new item under its parent after checking that neither its name
        /// nor its requested id is taken, and reads the created item back.
        /// </summary>
        private async Task<ContentItemDescriptor> CreateItemCoreAsync(
            Guid parentId,
            Guid templateId,
            string name,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null,
            Guid? branchId = null,
            Guid? itemId = null,
            Dictionary<string, string> initialFields = null,
            string typeKey = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Item name is required", nameof(name));

            // Load parent to check for duplicates and get database
            var parentDescriptor = new ItemDescriptor(parentId, mainItem?.Language ?? "en")
            {
                Database = mainItem?.Database
            };
            var parent = GetContentItem(parentDescriptor);
            if (parent == null)
                throw new Exception("Parent item not found");

            if (mainItem == null)
                mainItem = ItemDescriptors.From(parent);

            // Check for duplicate name under parent. The check is asked of the store
            // that holds the parent.
            var hasSameName = await ContractHasChildNamedAsync(parent, name);
            // A null answer means the store could not list the parent's children. This is treated
            // as an error, not as "no duplicate", so the name is never assumed to be free.
            if (!hasSameName.HasValue)
                throw new Exception(ChildrenUnavailable);
            if (hasSameName.Value)
                throw new Exception($"An item with the name '{name}' already exists under the parent item");

            // An item is created from the type it names, from a template, or recreated
            // from a branch. Without any of them there is no way to say what kind of
            // item this is.
            if (string.IsNullOrWhiteSpace(typeKey) && templateId == Guid.Empty && (!branchId.HasValue || branchId.Value == System.Guid.Empty))
                throw new ArgumentException("Either TypeKey, TemplateId or BranchId must be provided");

            // A caller-supplied id is checked first, so a duplicate id is rejected before any
            // write. A null answer means the store could not check the id, and this also stops the
            // create.
            if (itemId.HasValue && itemId.Value != Guid.Empty)
            {
                // Occupancy is asked of the store that holds the parent.
                bool? itemIdTaken = ContractItemExists(parent.StoreId, itemId.Value, parent.LanguageName);
                if (!itemIdTaken.HasValue)
                    throw new Exception(IdUncheckable);
                if (itemIdTaken.Value)
                    throw new Exception($"An item with ID '{itemId.Value}' already exists");
            }

            var operation = new CreateItemOperation
            {
                Id = callId ?? System.Guid.NewGuid().ToString(),
                Type = "create-item",
                User = user ?? session?.User,
                MainItem = mainItem,
                ParentId = parentId,
                TemplateId = templateId,
                TypeKey = typeKey,
                InitialFields = initialFields,
                Name = name,
                ToolCallId = toolCallId,
                BranchId = branchId,
                ItemId = itemId ?? System.Guid.Empty
            };

            var result = await Execute(operation, session, isRedo: false, persist: true,
                runInBackground: false, cancellationToken: default);
            if (!string.IsNullOrEmpty(result))
                throw new Exception($"Failed to create item: {result}");

            // The operation fills in ItemId, either with the requested id or with one it made. An
            // empty id after success means there is nothing to read back.
            if (operation.ItemId == Guid.Empty)
                throw new Exception("Failed to create new item - operation did not return item ID");

            // Drop any cached copy so the new item is read fresh.
            InvalidateCachedItem(parent.StoreId, operation.ItemId);

            // The new item lives in the store of its parent.
            var newItem = GetContentItem(new ItemDescriptor(operation.ItemId, mainItem.Language, 0)
            {
                Database = parent.StoreId
            });

            // The create has already been committed at this point, so this exception reports an
            // item that cannot be read back, not a failed write.
            if (newItem == null)
            {
                throw new Exception(
                    $"Item '{name}' (id {operation.ItemId}) was created but is no longer retrievable from the data store. The create was likely discarded by a concurrent data-store reload; retry the operation.");
            }

            return newItem;
        }

        /// <summary>
        /// Creates a new content item under a parent item.
        /// </summary>
        /// <param name="parentId">Parent item ID.</param>
        /// <param name="templateId">Template ID for the new item structure.</param>
        /// <param name="name">Name of the new item.</param>
        /// <param name="session">Current edit session.</param>
        /// <param name="user">User performing the operation.</param>
        /// <param name="mainItem">Descriptor representing the main item for the operation.</param>
        /// <param name="callId">Optional operation id.</param>
        /// <param name="toolCallId">Optional tool call id used by agent workflows.</param>
        /// <returns>The descriptor of the created item.</returns>
        public async Task<ContentItemDescriptor> CreateContentItemAsync(
            Guid parentId,
            Guid templateId,
            string name,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null,
            Guid? branchId = null,
            Guid? itemId = null,
            Dictionary<string, string> initialFields = null,
            string typeKey = null)
        {
            return await CreateItemCoreAsync(parentId, templateId, name, session, user, mainItem, callId, toolCallId,
                branchId, itemId, initialFields, typeKey);
        }

        /// <summary>
        /// Creates a new content version.
        /// </summary>
        public async Task<ContentItemDescriptor> CreateContentVersionAsync(
            ItemDescriptor itemDescriptor,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null,
            string language = null)
        {
            return await CreateVersionCoreAsync(itemDescriptor, session, user, mainItem, callId, toolCallId, language);
        }

        /// <summary>
        /// Renames an existing content item.
        /// </summary>
        public async Task<ContentItemDescriptor> RenameContentItemAsync(
            Guid itemId,
            string newName,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            return await RenameItemCoreAsync(itemId, newName, session, user, mainItem, callId, toolCallId);
        }

        /// <summary>
        /// Copies content items to a new location.
        /// </summary>
        /// <param name="sourceItemIds">List of item IDs to copy.</param>
        /// <param name="targetParentId">Target parent item ID.</param>
        /// <param name="targetIndex">Optional sibling index.</param>
        /// <param name="session">Current edit session.</param>
        /// <param name="user">User performing the operation.</param>
        /// <param name="mainItem">Main item descriptor.</param>
        /// <param name="name">Optional custom name for the copy.</param>
        /// <param name="copyChildren">Whether to copy child items recursively.</param>
        /// <returns>List of created item descriptors.</returns>
        public async Task<IReadOnlyList<ContentItemDescriptor>> CopyContentItemsAsync(
            List<Guid> sourceItemIds,
            Guid targetParentId,
            int? targetIndex,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null,
            string name = null,
            bool copyChildren = true)
        {
            // The core method already leaves out unreadable copies, so this filter only guards
            // against null entries.
            return (await CopyItemsCoreAsync(sourceItemIds, targetParentId, targetIndex, session, user, mainItem, callId, toolCallId, name, copyChildren))
                .Where(item => item != null)
                .ToList();
        }

        /// <summary>
        /// Moves items to a new parent location.
        /// </summary>
        /// <param name="itemIds">List of item IDs to move.</param>
        /// <param name="targetParentId">Target parent item ID.</param>
        /// <param name="targetIndex">Optional sibling index.</param>
        /// <param name="session">Current edit session.</param>
        /// <param name="user">User performing the operation.</param>
        /// <param name="mainItem">Main item descriptor.</param>
        public async Task<IReadOnlyList<ContentItemDescriptor>> MoveItemsAsync(
            List<Guid> itemIds,
            Guid targetParentId,
            int? targetIndex,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            if (itemIds == null || itemIds.Count == 0)
                throw new ArgumentException("At least one item ID is required", nameof(itemIds));

            // Load target parent
            var targetParentDescriptor = new ItemDescriptor(targetParentId, mainItem?.Language ?? "en")
            {
                Database = mainItem?.Database
            };
            var targetParent = GetContentItem(targetParentDescriptor);
            if (targetParent == null)
                throw new Exception("Target parent item not found");

            if (mainItem == null)
                mainItem = ItemDescriptors.From(targetParent);
            
            var operation = new MoveItemsOperation
            {
                Id = callId ?? System.Guid.NewGuid().ToString(),
                Type = "move-items",
                User = user ?? session?.User,
                MainItem = mainItem,
                ItemIds = itemIds,
                TargetParentId = targetParentId,
                TargetIndex = targetIndex,
                ToolCallId = toolCallId
            };
            
            var result = await Execute(operation, session, isRedo: false, persist: true, runInBackground: false, cancellationToken: default);
            if (!string.IsNullOrEmpty(result))
                throw new Exception($"Failed to move items: {result}");
                
            // Load all moved items from the target parent's store.
            var movedItems = new List<ContentItemDescriptor>();
            // Moved items that cannot be read back from the target parent's store are left out, so
            // the result can be shorter than itemIds without any error.
            foreach (var itemId in itemIds)
            {
                var movedItem = GetContentItem(new ItemDescriptor(itemId, mainItem.Language)
                {
                    Database = targetParent.StoreId
                });

                if (movedItem != null)
                    movedItems.Add(movedItem);
            }

            return movedItems;
        }

        /// <summary>
        /// Deletes content items.
        /// </summary>
        /// <param name="itemIds">List of item IDs to delete.</param>
        /// <param name="session">Current edit session.</param>
        /// <param name="user">User performing the operation.</param>
        /// <param name="mainItem">Main item descriptor.</param>
        /// <returns>List of deleted item descriptors.</returns>
        public async Task<List<ItemDescriptor>> DeleteItemsAsync(
            List<Guid> itemIds,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            if (itemIds == null || itemIds.Count == 0)
                throw new ArgumentException("At least one item ID is required", nameof(itemIds));

            // Load the first item to get database information
            var firstItemDescriptor = LoadEntryItem(itemIds[0], mainItem);
            if (firstItemDescriptor == null)
                throw new Exception($"Item not found: {itemIds[0]}");

            if (mainItem == null)
            {
                // Prefer the first item's parent as the main item, falling back to
                // the first item itself.
                var parentOfFirstItem = ReadStoreItemById(firstItemDescriptor.StoreId,
                    firstItemDescriptor.ParentId, firstItemDescriptor.LanguageName);
                mainItem = parentOfFirstItem != null
                    ? ItemDescriptors.From(parentOfFirstItem)
                    : ItemDescriptors.From(firstItemDescriptor);
            }

            // Every item is read from the store of the first item; an id that does
            // not resolve there stops the deletion.
            var itemDescriptors = new List<ItemDescriptor>();
            // All ids are resolved before the operation runs, so one id that is missing aborts the
            // whole delete and nothing is removed.
            foreach (var itemId in itemIds)
            {
                var item = ReadStoreItemById(firstItemDescriptor.StoreId, itemId, firstItemDescriptor.LanguageName);
                if (item == null)
                    throw new Exception($"Item not found: {itemId}");
                itemDescriptors.Add(ItemDescriptors.From(item));
            }

            var operation = new DeleteItemsOperation
            {
                Id = callId ?? System.Guid.NewGuid().ToString(),
                Type = "delete-items",
                User = user ?? session?.User,
                MainItem = mainItem,
                Items = itemDescriptors,
                ToolCallId = toolCallId
            };
            
            var result = await Execute(operation, session, isRedo: false, persist: true, runInBackground: false, cancellationToken: default);
            if (!string.IsNullOrEmpty(result))
                throw new Exception($"Failed to delete items: {result}");
                
            // The returned descriptors were read before the delete, so they describe the items as
            // they were.
            return itemDescriptors;
        }

        private async Task<ContentItemDescriptor> RenameItemCoreAsync(
            Guid itemId,
            string newName,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            if (itemId == Guid.Empty)
                throw new ArgumentException("Item ID is required", nameof(itemId));

            if (string.IsNullOrWhiteSpace(newName))
                throw new ArgumentException("New name is required", nameof(newName));

            if (session == null)
                throw new ArgumentNullException(nameof(session));

            var item = LoadEntryItem(itemId, mainItem);
            if (item == null)
                throw new Exception("Item not found");

            if (mainItem == null)
                mainItem = ItemDescriptors.From(item);

            var operation = new RenameItemOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "rename-item",
                User = user ?? session?.User,
                MainItem = mainItem,
                NewName = newName,
                ToolCallId = toolCallId,
                ItemId = itemId
            };

            var result = await Execute(operation, session, isRedo: false, persist: true,
                runInBackground: false, cancellationToken: default);
            if (!string.IsNullOrEmpty(result))
            {
                throw new Exception(result);
            }

            // The renamed item is read back from the store and in the language it was loaded from.
            var updatedItem = ReadStoreItemById(item.StoreId, itemId, item.LanguageName);
            if (updatedItem == null)
                throw new Exception("Item was renamed but could not be retrieved");

            return updatedItem;
        }

        /// <summary>
        /// Duplicates an item under the same parent with a new GUID.
        /// </summary>
        /// <param name="sourceItemId">Source item ID.</param>
        /// <param name="name">Name for the duplicated item.</param>
        /// <param name="session">Current edit session.</param>
        /// <param name="user">User performing the operation.</param>
        /// <param name="mainItem">Main item descriptor.</param>
        /// <returns>The descriptor of the new duplicated item.</returns>
        public async Task<ContentItemDescriptor> DuplicateItemAsync(
            Guid sourceItemId,
            string name,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            var sourceItem = LoadEntryItem(sourceItemId, mainItem);
            if (sourceItem == null)
                throw new Exception("Source item not found");

            // For duplicate, we need to get the parent from the source item
            // Load the source item's parent
            var (parentId, positionInParent) = await ContractParentAndPositionAsync(sourceItem);
            if (parentId == null)
                throw new Exception($"The store does not say where '{sourceItem.Name}' is listed, so the duplicate has no place beside it.");

            // Read back the source item's index so the duplicate is inserted AFTER it,
            // NOT at index 0. Inserting at 0 causes the new item to appear first when
            // browsing the parent's children. A store that keeps no order between
            // siblings gets no position at all.
            int? targetIndex = null;
            // Only a store that keeps sibling order needs a position. There the duplicate goes one
            // after the source, so a source at position 3 gives a duplicate at position 4. Other
            // stores get a null index.
            if (!KeepsNoSiblingOrder(sourceItem.StoreId))
            {
                if (positionInParent == null)
                    throw new Exception(ChildrenUnavailable);
                targetIndex = positionInParent.Value + 1;
            }

            // Copy the source item to the same parent
            var copiedItems = await CopyItemsCoreAsync(
                new List<Guid> { sourceItemId },
                parentId.Value,
                targetIndex,
                session,
                user,
                mainItem ?? ItemDescriptors.From(sourceItem),
                callId,
                toolCallId,
                name);

            // A copy can succeed and still not be readable from the target parent's store, which
            // leaves the list empty. That case counts as a failed duplicate.
            if (copiedItems.Count == 0)
                throw new Exception("Failed to duplicate item");

            return copiedItems[0];
        }

        private async Task<List<ContentItemDescriptor>> CopyItemsCoreAsync(
            List<Guid> sourceItemIds,
            Guid targetParentId,
            int? targetIndex,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null,
            string name = null,
            bool copyChildren = true)
        {
            if (sourceItemIds == null || sourceItemIds.Count == 0)
                throw new ArgumentException("At least one source item ID is required", nameof(sourceItemIds));

            // Load target parent
            var targetParent = LoadEntryItem(targetParentId, mainItem);
            if (targetParent == null)
                throw new Exception("Target parent item not found");

            if (mainItem == null)
                mainItem = ItemDescriptors.From(targetParent);

            var operation = new CopyItemsOperation
            {
                Id = callId ?? System.Guid.NewGuid().ToString(),
                Type = "copy-items",
                User = user ?? session?.User,
                MainItem = mainItem,
                SourceItemIds = sourceItemIds,
                TargetParentId = targetParentId,
                TargetIndex = targetIndex,
                ToolCallId = toolCallId,
                Name = name,
                CopyChildren = copyChildren
            };

            var result = await Execute(operation, session, isRedo: false, persist: true,
                runInBackground: false, cancellationToken: default);
            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);

            var copiedItems = new List<ContentItemDescriptor>();
            // CreatedItemIds can be null, which yields an empty list and no error. Copies that
            // cannot be read back are skipped.
            if (operation.CreatedItemIds != null)
            {
                foreach (var createdId in operation.CreatedItemIds)
                {
                    // Each copy is read back from the target parent's store, at
                    // the target parent's language.
                    var copiedItem = ReadStoreItemById(targetParent.StoreId, createdId, targetParent.LanguageName);
                    if (copiedItem != null)
                        copiedItems.Add(copiedItem);
                }
            }

            return copiedItems;
        }

        /// <summary>
        /// Clones items (with their whole subtree when requested) into <paramref name="targetParentId"/>.
        /// Returns descriptors of the created clone roots that can be read back.
        /// </summary>
        /// <param name="sourceItemIds">Roots of the branches to clone.</param>
        /// <param name="targetParentId">Item that should receive the clone roots.</param>
        /// <param name="targetIndex">Optional sibling position for the clone roots.</param>
        /// <param name="session">Current edit session.</param>
        /// <param name="user">User performing the operation.</param>
        /// <param name="mainItem">Main item descriptor.</param>
        /// <param name="callId">Optional operation id.</param>
        /// <param name="toolCallId">Optional tool call id used by agent workflows.</param>
        /// <param name="name">Name for the clone root, or null for the default name.</param>
        /// <param name="cloneChildren">Whether to clone the whole branch (true) or only the roots (false).</param>
        /// <returns>List of created clone root descriptors.</returns>
        public async Task<IReadOnlyList<ContentItemDescriptor>> CloneItemsAsync(
            List<Guid> sourceItemIds,
            Guid targetParentId,
            int? targetIndex,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null,
            string name = null,
            bool cloneChildren = true)
        {
            // Cloning is allowed unless the host setting turns it off. The check runs before any
            // argument is validated.
            if (!HostSettings.GetBoolSetting("ItemCloning.Enabled", defaultValue: true))
                throw new InvalidOperationException("Item cloning is disabled (ItemCloning.Enabled = false in the host configuration).");

            if (sourceItemIds == null || sourceItemIds.Count == 0)
                throw new ArgumentException("At least one source item ID is required", nameof(sourceItemIds));

            var targetParent = LoadEntryItem(targetParentId, mainItem);
            if (targetParent == null)
                throw new Exception("Target parent item not found");

            if (mainItem == null)
                mainItem = ItemDescriptors.From(targetParent);

            var operation = new CloneItemsOperation
            {
                Id = callId ?? System.Guid.NewGuid().ToString(),
                Type = "clone-items",
                User = user ?? session?.User,
                MainItem = mainItem,
                SourceItemIds = sourceItemIds,
                TargetParentId = targetParentId,
                TargetIndex = targetIndex,
                ToolCallId = toolCallId,
                Name = name,
                CloneChildren = cloneChildren
            };

            var result = await Execute(operation, session, isRedo: false, persist: true,
                runInBackground: false, cancellationToken: default);
            if (!string.IsNullOrEmpty(result))
                throw new Exception($"Failed to clone items: {result}");

            var cloned = new List<ContentItemDescriptor>();
            // Only the clone roots are listed here, not the items in their subtrees, and a null
            // list yields an empty result.
            if (operation.CreatedItemIds != null)
            {
                // Each clone root is read back from the target parent's store.
                foreach (var createdId in operation.CreatedItemIds)
                {
                    var clonedItem = ReadStoreItemById(targetParent.StoreId, createdId, targetParent.LanguageName);
                    if (clonedItem != null)
                        cloned.Add(clonedItem);
                }
            }

            return cloned;
        }

        /// <summary>
        /// Deletes the specified item descriptors through the contract dispatcher.
        /// </summary>
        /// <param name="itemDescriptors">Item descriptors to delete.</param>
        /// <param name="hardDelete">Whether the items are to be removed permanently.</param>
        /// <returns>The items that were deleted.</returns>
        public List<ItemDescriptor> DeleteItems(ItemDescriptor[] itemDescriptors, bool hardDelete = false)
        {
            var dispatcher = ContractDispatcher;
            // Without a contract dispatcher nothing can be written, so the delete fails before
            // touching any item.
            if (dispatcher == null)
            {
                throw new ContentWriteUnavailableException(
                    NoContractRegistry("deleted"),
                    innerException: null);
            }

            return DeleteItemsThroughContract(dispatcher, itemDescriptors, hardDelete);
        }

        public Task<List<ItemReferenceInfo>> GetItemReferencesAsync(ItemDescriptor[] itemDescriptors, int limitPerItem = 0, System.Threading.CancellationToken cancellationToken = default)
        {
            // A null array is passed on as an empty array. limitPerItem is forwarded unchanged.
            return _linkDatabaseQueryService.GetItemReferrersAsync(itemDescriptors ?? Array.Empty<ItemDescriptor>(), limitPerItem, cancellationToken);
        }

        public async Task<object> ExecuteFieldAction(
            ItemDescriptor itemDescriptor,
            string requestFieldId,
            ItemDescriptor pageItemDescriptor,
            string requestAction,
            string? selectedText,
            Dictionary<string, string> parameters,
            Action<EditorAiResponse> callback,
            EditSession? session)
        {
            var item = GetContentItem(itemDescriptor);
            // A field that is found is rebuilt with its display value read through the contract. A
            // null field goes on unchanged, and its Id and Name are read further down, so it fails
            // there.
            var field = FieldDefinitionOf(item, requestFieldId);
            if (field != null)
                field = new ContentFieldDescriptor(field.Id, field.Name, field.TypeKey,
                    await ContractDisplayValueOfAsync(item, field), null, null, field.Kind, field.NativeType);

            // Only an action that parses as a Guid names a generator. Any other action, an unknown
            // generator id, or a store that is not registered leads to the final null return with
            // no agent started.
            if (Guid.TryParse(requestAction, out Guid generatorId))
            {
                var store = ServiceLocator.ServiceProvider.GetService(typeof(IAiGeneratorStore)) as IAiGeneratorStore;
                var generator = store?.Get(new SettingsId(generatorId));
                
                if (generator != null)
                {
                    // Resolve agent profile
                    AgentProfile agentProfile = null;
                    // The generator's own profile is tried first and the default profile second.
                    // If neither resolves, or the chosen profile has no model, an error response
                    // is returned before any agent is started.
                    if (generator.AgentProfileId != null)
                    {
                        agentProfile = AiHelper.GetAgentProfile(generator.AgentProfileId.Value);
                    }
                    if (agentProfile == null)
                    {
                        agentProfile = AiHelper.GetDefaultAgentProfile();
                    }
                    if (agentProfile == null)
                    {
                        _traceLog.Error<EditService>("Could not find AI profile for field generation");
                        return new EditorAiResponse { State = "Error", ErrorMessage = "Could not find AI profile for field generation" };
                    }
                    
                    if (agentProfile.GetModel() == null)
                    {
                        _traceLog.Error<EditService>("Could not find model in agent profile");
                        return new EditorAiResponse { State = "Error", ErrorMessage = "Could not find model in agent profile" };
                    }

                    // Build the prompt from the generator configuration
                    string prompt = generator.Prompt;
                    prompt = ReplaceTokens(prompt, field, item, parameters);

                    // Use RunAgentAsync to run the agent
                    var agentId = System.Guid.NewGuid();
                    // This reads session.SessionId without a null check, so a null session throws
                    // here even though the parameter is declared nullable.
                    var executionContext = new AgentExecutionContext
                    {
                        SessionId = session.SessionId,
                        Mode = "autonomous",
                        ModelId = null,
                        UserId = session.User?.Name,
                        UserDisplayName = session.User?.Name,
                        Deterministic = false, // AI generation should not be deterministic
                        Seed = null,
                        Context = new AgentContextData
                        {
                            SelectedText = selectedText,
                            CurrentItemId = pageItemDescriptor.Id,
                            CurrentItemRef = AgentCurrentItemRef.FromDescriptor(pageItemDescriptor),
                            Items = new List<AgentItemDescriptor>
                            {
                                new AgentItemDescriptor(
                                    Guid.Parse(pageItemDescriptor.Id),
                                    pageItemDescriptor.Language,
                                    pageItemDescriptor.Version)
                            },
                            Field = new AgentFieldContext
                            {
                                Item = itemDescriptor,
                                FieldId = field.Id.ToString(),
                                FieldName = field.Name,
                                FieldType = field.TypeKey
                            }
                        }
                    };

                    // Build a message for the agent
                    string message = $"Edit the field '{field.Name}' on item '{item.Name}' (componentId/datasourceItemId: {itemDescriptor.Id}, language: {item.LanguageName}). ";
                    // The agent is told the page id and the field's item id apart, because it
                    // edits the field item and not the page it sits on.
                    message += "IMPORTANT: The page ID is " + pageItemDescriptor.Id + " (see 'CURRENTLY LOADED ITEM' in context). Do NOT confuse the componentId/datasourceItemId with the pageId! ";
                    if (!string.IsNullOrWhiteSpace(selectedText))
                    {
                        message += $"The user has selected this text: \"{selectedText}\". ";
                    }
                    message += prompt;

                    var request = new RunAgentRequest
                    {
                        AgentId = agentId,
                        SessionId = session.SessionId,
                        ProfileId = agentProfile.Id,
                        Message = message,
                        Mode = "autonomous",
                        ModelId = null,
                        UserId = session.User?.Name,
                        UserDisplayName = session.User?.Name,
                        Context = executionContext.Context,
                        SkipInteractiveInstructions = true,
                        Name = $"Field Action: {field.Name}"
                    };

                    var runResponse = await _agentOrchestrator.RunAgentAsync(request, System.Threading.CancellationToken.None);
                    // Only an Error status stops here. Any other status goes on to the wait, which
                    // watches the agent by the id chosen above.
                    if (runResponse.Status == AgentExecutionStatus.Error)
                    {
                        _traceLog.Error<EditService>("Failed to start agent for field action: " + runResponse.Message);
                        return new EditorAiResponse { State = "Error", ErrorMessage = runResponse.Message ?? "Failed to start agent" };
                    }

                    try
                    {
                        // Poll for the agent execution to complete without blocking a thread pool thread.
                        var pollTimeout = DateTime.UtcNow.AddMinutes(2);
                        Models.AgentExecution? execution = null;
                        while (DateTime.UtcNow < pollTimeout)
                        {
                            execution = _agentOrchestrator.GetAgentExecution(agentId);
                            // A null execution stops the wait at once, as does any end state. If
                            // the 2 minutes pass first, execution holds the last state seen, which
                            // is still running.
                            if (execution == null ||
                                execution.Status == AgentExecutionStatus.Completed ||
                                execution.Status == AgentExecutionStatus.Error ||
                                execution.Status == AgentExecutionStatus.Cancelled)
                            {
                                break;
                            }
                            await Task.Delay(500);
                        }

                        // Without a callback nothing is returned from the try block, and the
                        // method falls through to the final null after the agent is closed.
                        if (callback != null)
                        {
                            // Only Completed, Error and Cancelled map to their own states. A null
                            // execution, or one still running when the wait ran out, is also
                            // reported as "finished", so "finished" alone does not prove the agent
                            // completed.
                            var callbackResponse = new EditorAiResponse
                            {
                                State = execution?.Status == AgentExecutionStatus.Completed ? "finished" :
                                        execution?.Status == AgentExecutionStatus.Error ? "Error" :
                                        execution?.Status == AgentExecutionStatus.Cancelled ? "cancelled" : "finished",
                                ErrorMessage = execution?.Status == AgentExecutionStatus.Error
                                    ? execution.Error ?? "Agent execution failed"
                                    : null
                            };

                            callback(callbackResponse);

                            return callbackResponse;
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<EditService>("Error during field action execution: " + ex.Message, ex);
                        return new EditorAiResponse { State = "Error", ErrorMessage = ex.Message };
                    }
                    finally
                    {
                        // This runs on every way out of the try block, a return, a caught error or
                        // falling through, so the agent started above is closed in each case. An
                        // error while closing is only logged, so it cannot replace the response
                        // already chosen.
                        try
                        {
                            // Always close the agent once the field action is over.
                            await _agentOrchestrator.CloseAgentAsync(agentId, "Field action completed", session.User?.Name);
                        }
                        catch (Exception closeEx)
                        {
                            _traceLog.Error<EditService>($"Failed to close agent {agentId} after field action: {closeEx.Message}", closeEx);
                        }
                    }
                }
            }

            return null;
        }

        public async Task<(IList<LookupSourceOption> Options, string Database)> GetLookupSourcesAsync(ContentItemDescriptor item, Guid fieldId)
        {
            var choices = await ResolveLookupSourceAsync(item, fieldId);
            return (choices.Options, choices.Database);
        }
    }
}
