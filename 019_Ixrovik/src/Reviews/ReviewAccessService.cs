/*
 * Filters the items a preview reviewer may see. FilterAuthorizedItems identifies the reviewer from
 * the preview account and the assignment cookie. It then gathers the collections reachable through
 * that reviewer's unexpired, unlocked reviews and loads each collection's item memberships. An
 * input item passes if it matches a membership directly, is an ancestor of any member item, or is
 * a datasource of a component on an authorized page. Requests not made by a preview reviewer get
 * the input back unfiltered, and a reviewer with no reachable collection gets an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;
using Sitecore.Data;
using Sitecore.Data.Items;
using Ixrovik.Operations;
using Ixrovik.ComponentProviders;
using Ixrovik.Services;

namespace Ixrovik.Reviews
{
    public class ReviewAccessService
    {
        private readonly ReviewStore _reviewStore;
        private readonly ItemCollectionStore _collectionStore;
        private readonly CollectionMembershipService _membershipService;
        private readonly ComponentsProviderFactory _componentsProviderFactory;

        public ReviewAccessService(ReviewStore reviewStore, ItemCollectionStore collectionStore, CollectionMembershipService membershipService, ComponentsProviderFactory componentsProviderFactory)
        {
            // Every dependency is required; a null argument throws at construction.
            _reviewStore = reviewStore ?? throw new ArgumentNullException(nameof(reviewStore));
            _collectionStore = collectionStore ?? throw new ArgumentNullException(nameof(collectionStore));
            _membershipService = membershipService ?? throw new ArgumentNullException(nameof(membershipService));
            _componentsProviderFactory = componentsProviderFactory ?? throw new ArgumentNullException(nameof(componentsProviderFactory));
        }

        public string GetReviewerEmailFromContext()
        {
            // Anyone other than the preview account gets null, which makes FilterAuthorizedItems
            // skip filtering entirely.
            if (!PreviewUserHelper.IsPreviewUserLoggedIn())
                return null;

            // Uses the same cookie, GUID parse and blocking lookup as
            // InviteLinkPreviewProvider.GetContext; a missing or malformed cookie gives null.
            var cookie = HttpContext.Current?.Request.Cookies["ixrovik-review-assignment"];
            if (cookie == null || !Guid.TryParse(cookie.Value, out var assignmentId))
                return null;

            try
            {
                var assignment = Task.Run(() => _reviewStore.GetAssignmentByIdAsync(assignmentId))
                                     .ConfigureAwait(false)
                                     .GetAwaiter()
                                     .GetResult();
                // An unknown assignment gives null, as does a lookup that throws below.
                return assignment?.ReviewerEmail;
            }
            catch (Exception ex)
            {
                Sitecore.Diagnostics.Log.Error($"Failed to resolve preview assignment for id {assignmentId}", ex, this);
                return null;
            }
        }

        private async Task<HashSet<Guid>> GetAccessibleCollectionIdsAsync(string reviewerEmail)
        {
            // A null or empty email reaches no collection.
            if (string.IsNullOrEmpty(reviewerEmail))
                return new HashSet<Guid>();

            var assignments = await _reviewStore.GetAssignmentsByEmailAsync(reviewerEmail);
            // Several assignments for one review collapse to one ID, so each review is loaded and
            // checked once.
            var reviewIds = assignments.Select(a => a.ReviewId).Distinct();
            
            var collectionIds = new HashSet<Guid>();
            foreach (var reviewId in reviewIds)
            {
                var review = await _reviewStore.GetReviewAsync(reviewId);
                // Reviews are fetched one at a time. A review contributes no collection if it is
                // missing, if its ExpiresAtUtc is earlier than DateTime.UtcNow, or if its secret
                // is not unlocked. A review with no expiry never lapses.
                if (review == null)
                    continue;

                // Check if expired
                if (review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < DateTime.UtcNow)
                    continue;

                // If review has a secret, check if reviewer has unlocked it
                if (!await IsReviewSecretValidatedAsync(review, reviewerEmail))
                    continue;

                // Several reviews may point at the same collection; the set keeps it once.
                collectionIds.Add(review.CollectionId);
            }

            return collectionIds;
        }

        private async Task<bool> IsReviewSecretValidatedAsync(Review review, string reviewerEmail)
        {
            // A review without a secret hash needs no unlock cookie.
            if (string.IsNullOrEmpty(review.SecretHash))
                return true;

            var assignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
            // The reviewer is matched to the review's assignment by exact, case-sensitive email
            // comparison; without an assignment there is no ID to bind the unlock token to.
            var assignment = assignments.FirstOrDefault(a => a.ReviewerEmail == reviewerEmail);
            if (assignment == null)
            {
                return false;
            }

            // Each review has its own unlock cookie, so unlocking one secret-protected review does
            // not open another.
            var cookieName = ReviewUnlockCookieHelper.GetCookieName(review.ReviewId);
            var cookie = HttpContext.Current?.Request.Cookies[cookieName];
            if (cookie == null || string.IsNullOrWhiteSpace(cookie.Value))
            {
                return false;
            }

            // The token is checked against both the review ID and this reviewer's assignment ID.
            return ReviewUnlockCookieHelper.ValidateUnlockToken(review.ReviewId, assignment.AssignmentId, cookie.Value);
        }

        private async Task<Dictionary<Guid, List<CollectionItem>>> LoadCollectionMembershipsAsync(HashSet<Guid> collectionIds)
        {
            // Keyed by collection ID; each collection's items are awaited one after another and
            // materialised into a list.
            var memberships = new Dictionary<Guid, List<CollectionItem>>();
            
            foreach (var collectionId in collectionIds)
            {
                var items = await _collectionStore.GetCollectionItemsAsync(collectionId);
                memberships[collectionId] = items.ToList();
            }

            return memberships;
        }

        public async Task<List<ItemDescriptor>> FilterAuthorizedItems(
            IEnumerable<ItemDescriptor> descriptors,
            ItemDescriptor pageItem = null)
        {
            // A null input is treated as an empty list.
            var descriptorsList = descriptors?.ToList() ?? new List<ItemDescriptor>();
            
            var reviewerEmail = GetReviewerEmailFromContext();
            // With no reviewer identity the request is not a preview-link session, so nothing is
            // filtered out.
            if (string.IsNullOrEmpty(reviewerEmail))
            {
                return descriptorsList;
            }

            var collectionIds = await GetAccessibleCollectionIdsAsync(reviewerEmail);
            // A reviewer with no reachable collection sees nothing at all.
            if (collectionIds.Count == 0)
            {
                return new List<ItemDescriptor>();
            }

            var allCollectionItems = await LoadCollectionMembershipsAsync(collectionIds);

            // A flat set of every member item ID, regardless of language or IncludeSubitems, feeds
            // the ancestor step below.
            var directlyAuthorizedItemIds = new HashSet<Guid>();
            foreach (var membershipList in allCollectionItems.Values)
            {
                foreach (var membership in membershipList)
                {
                    directlyAuthorizedItemIds.Add(membership.ItemId);
                }
            }

            var authorized = new List<ItemDescriptor>();

            // Direct matches keep their input order and come first in the result.
            foreach (var descriptor in descriptorsList)
            {
                bool isAuthorized = IsDescriptorDirectlyAuthorized(descriptor, allCollectionItems);
                
                if (isAuthorized)
                {
                    authorized.Add(descriptor);
                }
            }

            // Holds the IDs already accepted, so the ancestor and datasource passes never add the
            // same descriptor twice.
            var authorizedItemIds = new HashSet<Guid>();
            foreach (var authorizedDescriptor in authorized)
            {
                if (Guid.TryParse(authorizedDescriptor.Id, out var authorizedId))
                    authorizedItemIds.Add(authorizedId);
            }

            // If an item is in the collection, all its ancestors must also be visible.
            var ancestorIds = ComputeAncestorIdsOfAuthorizedItems(directlyAuthorizedItemIds, descriptorsList.FirstOrDefault()?.Language ?? "en");
            // Ancestors come from every collection member, not just from descriptors that passed,
            // resolved in the first descriptor's language or "en". Example: if member C sits under
            // B under A, the descriptors for A and B are added here even though neither is in a
            // collection.
            foreach (var descriptor in descriptorsList)
            {
                if (Guid.TryParse(descriptor.Id, out var itemId) && !authorizedItemIds.Contains(itemId) && ancestorIds.Contains(itemId))
                {
                    authorized.Add(descriptor);
                    authorizedItemIds.Add(itemId);
                }
            }

            // Datasource items become visible only through an authorized page that uses them.
            var datasourceItemIds = new HashSet<Guid>();
            
            // With a pageItem, only that page is scanned, and only if it has a layout and is
            // already accepted or directly authorized. Without one, every accepted descriptor
            // whose item has a layout is scanned.
            if (pageItem != null)
            {
                var pageItemObj = Helper.GetItem(pageItem);
                if (pageItemObj != null && Helper.HasLayout(pageItemObj))
                {
                    bool isPageInAuthorizedList = authorized.Any(a =>
                        Guid.TryParse(a.Id, out var id) && id == pageItemObj.ID.Guid);
                    bool isPageDirectlyAuthorized = IsDescriptorDirectlyAuthorized(pageItem, allCollectionItems);
                    bool isPageAuthorized = isPageInAuthorizedList || isPageDirectlyAuthorized;
                    
                    if (isPageAuthorized)
                    {
                        var pageDatasources = await ExtractDatasourceItemIdsAsync(new List<ItemDescriptor> { pageItem });
                        foreach (var dsId in pageDatasources)
                        {
                            datasourceItemIds.Add(dsId);
                        }
                    }
                }
            }
            else
            {
                var authorizedPages = authorized.Where(d =>
                {
                    var item = Helper.GetItem(d);
                    return item != null && Helper.HasLayout(item);
                }).ToList();
                
                var allDatasources = await ExtractDatasourceItemIdsAsync(authorizedPages);
                foreach (var dsId in allDatasources)
                {
                    datasourceItemIds.Add(dsId);
                }
            }

            // Datasources are appended last, and only for input descriptors not accepted earlier.
            foreach (var descriptor in descriptorsList)
            {
                if (Guid.TryParse(descriptor.Id, out var itemId) && 
                    !authorizedItemIds.Contains(itemId) && 
                    datasourceItemIds.Contains(itemId))
                {
                    authorized.Add(descriptor);
                    authorizedItemIds.Add(itemId);
                }
            }

            return authorized;
        }

        private bool IsDescriptorDirectlyAuthorized(ItemDescriptor descriptor, Dictionary<Guid, List<CollectionItem>> allCollectionItems)
        {
            // Null, empty or non-GUID IDs never pass.
            if (descriptor == null || string.IsNullOrEmpty(descriptor.Id))
                return false;

            if (!Guid.TryParse(descriptor.Id, out var itemId))
                return false;

            var item = Helper.GetItem(descriptor);
            if (item != null)
            {
                // Items under /sitecore/system or /sitecore/templates pass whatever the
                // memberships are; the path is lower-cased first, and this check runs before any
                // membership lookup.
                var itemPath = item.Paths.FullPath.ToLowerInvariant();
                if (itemPath.StartsWith("/sitecore/system") || itemPath.StartsWith("/sitecore/templates"))
                {
                    return true;
                }
            }

            // Collections are tried in turn and the first match returns true. A membership passes
            // an item when its ItemId equals the item's ID and its Language equals the
            // descriptor's or is "*". An IncludeSubitems membership also passes descendants in
            // those languages. Example: {ItemId A, IncludeSubitems, Language "en"} admits
            // grandchild C requested in "en" but not in "de".
            foreach (var kvp in allCollectionItems)
            {
                var membershipList = kvp.Value;
                
                if (membershipList.Any(m => m.ItemId == itemId && m.Language == descriptor.Language))
                {
                    return true;
                }

                if (membershipList.Any(m => m.ItemId == itemId && m.Language == "*"))
                {
                    return true;
                }

                // Subitem matching needs the resolved item to walk its parents, so an ID that does
                // not resolve can only match directly.
                if (item != null)
                {
                    var ancestorIds = GetAncestorIds(item);
                    foreach (var membership in membershipList.Where(m => m.IncludeSubitems))
                    {
                        if (membership.Language == descriptor.Language || membership.Language == "*")
                        {
                            if (ancestorIds.Contains(membership.ItemId))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        // Returns the ancestor IDs of every authorized item, resolved in the given language.
        private HashSet<Guid> ComputeAncestorIdsOfAuthorizedItems(HashSet<Guid> authorizedItemIds, string language)
        {
            var ancestorIds = new HashSet<Guid>();
            foreach (var authId in authorizedItemIds)
            {
                try
                {
                    // Each member is resolved as version 1 in the given language; a member that
                    // does not resolve or that throws adds nothing.
                    var d = new ItemDescriptor { Id = authId.ToString(), Language = language, Version = 1 };
                    var item = Helper.GetItem(d);
                    if (item == null) continue;

                    // The walk reaches the tree root, so every item above the member is added but
                    // the member itself is not.
                    var parent = item.Parent;
                    while (parent != null)
                    {
                        ancestorIds.Add(parent.ID.Guid);
                        parent = parent.Parent;
                    }
                }
                catch
                {
                    // Ignore items that don't exist
                }
            }
            return ancestorIds;
        }

        /// <summary>
        /// Lists parent IDs from the nearest parent up to the root, excluding the item itself.
        /// </summary>
        private List<Guid> GetAncestorIds(Item item)
        {
            var ancestorIds = new List<Guid>();
            var parent = item.Parent;
            while (parent != null)
            {
                ancestorIds.Add(parent.ID.Guid);
                parent = parent.Parent;
            }
            return ancestorIds;
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task.
        /// </summary>
        private Task<HashSet<Guid>> ExtractDatasourceItemIdsAsync(List<ItemDescriptor> authorizedPages)
        {
            var datasourceIds = new HashSet<Guid>();
            // One visited set serves the whole call, so a placeholder key is walked at most once
            // across all pages passed in.
            var processedPlaceholders = new HashSet<string>();
            foreach (var descriptor in authorizedPages)
            {
                var item = Helper.GetItem(descriptor);
                if (item == null || !Helper.HasLayout(item))
                {
                    continue;
                }

                try
                {
                    var componentsProvider = _componentsProviderFactory.GetProviderForPageItem(item);
                    if (componentsProvider == null)
                    {
                        continue;
                    }

                    var rootPlaceholders = componentsProvider.GetRootPlaceholders() ?? new List<string>();
                    
                    foreach (var placeholderKey in rootPlaceholders)
                    {
                        ProcessPlaceholderRecursively(componentsProvider, placeholderKey, datasourceIds, processedPlaceholders);
                    }
                }
                catch (Exception ex)
                {
                    // A failing page is logged and skipped; IDs already collected from it stay in
                    // the set.
                    Sitecore.Diagnostics.Log.Warn($"[ReviewAccessService.ExtractDatasourceItemIdsAsync] Failed to extract datasources for page {descriptor.Id}: {ex.Message}", ex, this);
                }
            }

            return Task.FromResult(datasourceIds);
        }

        private void ProcessPlaceholderRecursively(IComponentsProvider provider, string placeholderKey, HashSet<Guid> datasourceIds, HashSet<string> processedPlaceholders)
        {
            // Visited keys end the recursion, so placeholders that lead back to an earlier key do
            // not loop.
            if (processedPlaceholders.Contains(placeholderKey))
                return;

            processedPlaceholders.Add(placeholderKey);

            var components = provider.GetComponents(placeholderKey) ?? new List<ComponentData>();
            
            foreach (var component in components)
            {
                // A component without a datasource item adds no ID, but its own placeholders are
                // still walked when it has an Id.
                if (component.DataSourceItem != null)
                {
                    datasourceIds.Add(component.DataSourceItem.ID.Guid);
                }

                if (!string.IsNullOrEmpty(component.Id))
                {
                    var componentPlaceholders = provider.GetPlaceholders(component.Id) ?? new List<string>();
                    foreach (var placeholder in componentPlaceholders)
                    {
                        ProcessPlaceholderRecursively(provider, placeholder, datasourceIds, processedPlaceholders);
                    }
                }
            }
        }
        public bool IsPreviewUser()
        {
            return PreviewUserHelper.IsPreviewUserLoggedIn();
        }
    }
}
