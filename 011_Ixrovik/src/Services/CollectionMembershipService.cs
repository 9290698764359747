/*
 * Answers whether an item belongs to a collection, and flattens a collection's memberships into
 * one entry per item. Memberships come from the injected store. IsMember filters them by store, by
 * language (with "*" as a wildcard) and by optional version, then checks subtree memberships
 * against the item's ancestor chain from the browse tree. ExpandMembershipsAsync turns subtree
 * memberships into flat entries, either from one paged subtree listing or by walking child
 * listings, and removes duplicates across all inputs. With requireComplete set, a missing store, a
 * missing capability or a truncated listing throws instead of giving a partial result.
 */
using System;
using Ixrovik.Providers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Services
{
    public class CollectionMembershipService
    {
        private readonly ItemCollectionStore _collectionStore;

        public CollectionMembershipService(ItemCollectionStore collectionStore)
        {
            _collectionStore = collectionStore;
        }

        public async Task<bool> IsMember(Guid collectionId, string storeId, Guid itemId, string language,
            int? version = null)
        {
            var memberships = await GetMembershipsAsync(collectionId);
            return IsMember(memberships, storeId, itemId, language, version);
        }

        public bool IsMember(IEnumerable<CollectionItem> memberships, string storeId, Guid itemId, string language,
            int? version = null)
        {
            // Malformed arguments, including a negative version, give false rather than an
            // exception.
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(language) ||
                (version.HasValue && version.Value < 0))
            {
                return false;
            }

            // A missing version on either side matches anything. For example, with version 3
            // requested, memberships with ItemVersion null or 3 pass and one with 2 is dropped.
            // Null memberships are skipped.
            var candidates = (memberships ?? Enumerable.Empty<CollectionItem>())
                .Where(m => m != null && string.Equals(m.Store, storeId, StringComparison.Ordinal) &&
                            (string.Equals(m.Language, language, StringComparison.Ordinal) || m.Language == "*") &&
                            (!version.HasValue || !m.ItemVersion.HasValue || m.ItemVersion == version))
                .ToList();
            // A direct match counts whether or not the membership includes subitems.
            if (candidates.Any(m => m.ItemId == itemId))
            {
                return true;
            }

            // Only subtree memberships can cover descendants; with none, the ancestor lookup is
            // skipped.
            var subtreeRoots = new HashSet<Guid>(candidates.Where(m => m.IncludeSubitems).Select(m => m.ItemId));
            if (subtreeRoots.Count == 0)
            {
                return false;
            }

            // A null chain means no known hierarchy, so only direct membership could have matched.
            var ancestors = Operations.ContractBrowseTree.AncestorIdsOf(storeId, itemId);
            if (ancestors == null)
            {
                return false;
            }

            // Seeding with itemId makes a chain that loops back to the item, repeats an ancestor
            // or holds an empty id stop with false instead of running on.
            var visited = new HashSet<Guid> { itemId };
            foreach (var ancestor in ancestors)
            {
                if (ancestor == Guid.Empty || !visited.Add(ancestor))
                {
                    return false;
                }

                if (subtreeRoots.Contains(ancestor))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Expands subtree memberships into concrete store/item tuples.
        /// </summary>
        public async Task<IReadOnlyList<CollectionItem>> ExpandMembershipsAsync(
            IEnumerable<CollectionItem> memberships,
            bool requireComplete = false)
        {
            var result = new List<CollectionItem>();
            // The key includes language and version. The same item reached twice under equal
            // values is emitted once, but under a different language or version it is emitted
            // again.
            var emitted = new HashSet<Tuple<string, Guid, string, int?>>();
            foreach (var membership in memberships ?? Enumerable.Empty<CollectionItem>())
            {
                // Malformed memberships are skipped silently, even when requireComplete is set.
                if (membership == null || string.IsNullOrWhiteSpace(membership.Store) ||
                    membership.ItemId == Guid.Empty || string.IsNullOrWhiteSpace(membership.Language) ||
                    (membership.ItemVersion.HasValue && membership.ItemVersion.Value < 0))
                {
                    continue;
                }

                if (requireComplete
                    && !Operations.ContractBrowseTree.KnowsStore(membership.Store))
                {
                    throw new InvalidOperationException(
                        "Cannot count membership in an unavailable store: " + membership.Store);
                }

                // When expands is false, the walk below emits only the membership's own item,
                // because no children are pushed.
                var expands = membership.IncludeSubitems && Operations.ContractBrowseTree.ServesTree(membership.Store);
                if (requireComplete && membership.IncludeSubitems && !expands)
                {
                    throw new InvalidOperationException(
                        "Cannot count a subtree without the store's hierarchy capability: " + membership.Store);
                }

                // For paged stores, one SubtreeOfAsync call replaces the node-by-node walk. The
                // root is emitted first and then each returned row; a null subtree leaves just the
                // root.
                if (expands && Operations.ContractBrowseTree.ListsInPages(membership.Store))
                {
                    if (emitted.Add(Tuple.Create(membership.Store, membership.ItemId,
                        membership.Language, membership.ItemVersion)))
                    {
                        result.Add(new CollectionItem
                        {
                            Store = membership.Store,
                            ItemId = membership.ItemId,
                            Language = membership.Language,
                            ItemVersion = membership.ItemVersion,
                            IncludeSubitems = false
                        });
                    }
                    var subtree = await Operations.ContractBrowseTree.SubtreeOfAsync(
                        membership.Store, membership.ItemId, null, null)
                        .ConfigureAwait(false);
                    // Without requireComplete, an incomplete listing is accepted and its returned
                    // rows are still emitted.
                    if (requireComplete && subtree != null && !subtree.IsComplete)
                    {
                        throw new InvalidOperationException("Cannot count a subtree of "
                            + membership.Store + ": " + subtree.Refusal);
                    }

                    foreach (var row in subtree?.Rows ?? Enumerable.Empty<Content.Contracts.ContentStub>())
                    {
                        if (emitted.Add(Tuple.Create(membership.Store, row.Reference.ItemId,
                            membership.Language, membership.ItemVersion)))
                        {
                            result.Add(new CollectionItem
                            {
                                Store = membership.Store,
                                ItemId = row.Reference.ItemId,
                                Language = membership.Language,
                                ItemVersion = membership.ItemVersion,
                                IncludeSubitems = false
                            });
                        }
                    }

                    continue;
                }

                // Visited is per membership and guards against cycles within one tree; emitted is
                // shared and removes duplicates across memberships.
                var pending = new Stack<Guid>();
                var visited = new HashSet<Guid>();
                pending.Push(membership.ItemId);

                while (pending.Count > 0)
                {
                    var current = pending.Pop();
                    if (current == Guid.Empty || !visited.Add(current))
                    {
                        continue;
                    }

                    if (emitted.Add(Tuple.Create(membership.Store, current, membership.Language, membership.ItemVersion)))
                    {
                        result.Add(new CollectionItem
                        {
                            Store = membership.Store,
                            ItemId = current,
                            Language = membership.Language,
                            ItemVersion = membership.ItemVersion,
                            IncludeSubitems = false
                        });
                    }

                    if (expands)
                    {
                        // Each node's child listing is capped at 10000 entries. Past the cap, only
                        // the returned children are walked unless requireComplete turns this into
                        // an exception.
                        var childIds = await Operations.ContractBrowseTree.ChildIdsOfAsync(
                            membership.Store, current, 10000)
                            .ConfigureAwait(false);
                        if (requireComplete && childIds != null && !childIds.IsComplete)
                        {
                            throw new InvalidOperationException(
                                "Cannot count a subtree whose listing exceeds the traversal cap: "
                                + membership.Store);
                        }

                        foreach (var childId in childIds?.Rows ?? Enumerable.Empty<Guid>())
                        {
                            pending.Push(childId);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Passes straight through to the collection store; IsMember(Guid, ...) relies on it.
        /// </summary>
        public Task<IEnumerable<CollectionItem>> GetMembershipsAsync(Guid collectionId)
        {
            return _collectionStore.GetCollectionItemsAsync(collectionId);
        }
    }
}
