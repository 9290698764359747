/*
 * Decides which content items a review guest may see, and how that guest's navigation tree
 * answers, from the reviews tied to the guest. The guest is identified by a signed assignment
 * cookie whose assignment must still belong to the signed review. The reviewer's email then leads
 * to every assignment, and each unexpired review adds its collection, provided any review secret
 * has been unlocked by a per-review cookie. FilterAuthorizedItemsDetailedForMemberships authorizes
 * requested descriptors in successive layers, and each layer skips coordinates an earlier one
 * already accepted. Content reads go through ElevatedFor, so stores that read as the person are
 * never given system elevation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Operations;
using Ixrovik.Server.Web.Mvc;
using Ixrovik.Security;
using Ixrovik.Services;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Holds no per-request state of its own: reviewer identity and unlock cookies are read from
    /// HttpContext.Current on every call, so results depend on the current request.
    /// </summary>
    public class ReviewAccessService
    {
        private readonly ReviewStore _reviewStore;
        private readonly ItemCollectionStore _collectionStore;
        private readonly CollectionMembershipService _membershipService;
        private readonly ComponentProviders.ComponentsProviderFactory _componentsProviderFactory;
        /// <summary>
        /// May be null because the constructor defaults it; it is only handed on to
        /// ContractServiceReads.Read.
        /// </summary>
        private readonly Content.Contracts.IContentStores _stores;

        public ReviewAccessService(ReviewStore reviewStore, ItemCollectionStore collectionStore, CollectionMembershipService membershipService, ComponentProviders.ComponentsProviderFactory componentsProviderFactory, Content.Contracts.IContentStores stores = null)
        {
            _reviewStore = reviewStore ?? throw new ArgumentNullException(nameof(reviewStore));
            _collectionStore = collectionStore ?? throw new ArgumentNullException(nameof(collectionStore));
            _membershipService = membershipService ?? throw new ArgumentNullException(nameof(membershipService));
            _componentsProviderFactory = componentsProviderFactory ?? throw new ArgumentNullException(nameof(componentsProviderFactory));
            _stores = stores;
        }

        /// <summary>
        /// Returns null whenever AssignmentFromContext finds no valid assignment, which
        /// FilterAuthorizedItemsDetailed treats as not a reviewer request.
        /// </summary>
        public string GetReviewerEmailFromContext()
        {
            return AssignmentFromContext()?.ReviewerEmail;
        }

        /// <summary>
        /// A review counts as open when it exists and either has no expiry or expires at or after
        /// the current UTC time; an expiry exactly equal to now still counts as open.
        /// </summary>
        public bool HasOpenReviewFromContext()
        {
            var assignment = AssignmentFromContext();
            if (assignment == null)
            {
                return false;
            }

            try
            {
                // Task.Run starts the asynchronous store call on the thread pool, so blocking on
                // it with GetResult does not wait for a continuation on the request's
                // synchronization context.
                var review = Task.Run(() => _reviewStore.GetReviewAsync(assignment.ReviewId)).ConfigureAwait(false).GetAwaiter().GetResult();
                return review != null && (!review.ExpiresAtUtc.HasValue || review.ExpiresAtUtc.Value >= DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                // Store failures are logged and reported as no open review rather than thrown to
                // the caller.
                TraceLogResolver.Resolve().Error<ReviewAccessService>($"Failed to resolve review {assignment.ReviewId} of preview assignment {assignment.AssignmentId}", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns an assignment only when all three gates pass: a logged-in preview user, a cookie
        /// that validates as signed, and a stored assignment whose review matches the one in the
        /// cookie.
        /// </summary>
        private ReviewAssignment AssignmentFromContext()
        {
            if (!PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return null;
            }

            // HttpContext.Current is null outside a request, in which case the cookie is null and
            // no assignment is returned.
            var cookie = System.Web.HttpContext.Current?.Request.Cookies["ixrovik-review-assignment"];
            if (cookie == null || !ReviewUnlockCookieHelper.TryValidateAssignmentCookie(cookie.Value, out var signedCookie))
            {
                return null;
            }

            try
            {
                var assignment = Task.Run(() => _reviewStore.GetAssignmentByIdAsync(signedCookie.AssignmentId))
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();
                // Checking ReviewId stops a validly signed cookie from being paired with an
                // assignment that now belongs to a different review.
                return assignment != null && assignment.ReviewId == signedCookie.ReviewId
                    ? assignment
                    : null;
            }
            catch (Exception ex)
            {
                TraceLogResolver.Resolve().Error<ReviewAccessService>($"Failed to resolve preview assignment for id {signedCookie.AssignmentId}", ex);
                return null;
            }
        }

        /// <summary>
        /// Collects the collection ids of every review this email is assigned to, skipping reviews
        /// that are missing, expired, or secret-protected but not unlocked; an empty or null email
        /// yields an empty set.
        /// </summary>
        private async Task<HashSet<Guid>> GetAccessibleCollectionIdsAsync(string reviewerEmail)
        {
            if (string.IsNullOrEmpty(reviewerEmail))
            {
                return new HashSet<Guid>();
            }

            var assignments = await _reviewStore.GetAssignmentsByEmailAsync(reviewerEmail);
            // Several assignments can point to the same review, so review ids are deduplicated
            // before each review is loaded once.
            var reviewIds = assignments.Select(a => a.ReviewId).Distinct();
            var collectionIds = new HashSet<Guid>();

            foreach (var reviewId in reviewIds)
            {
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                {
                    continue;
                }
                // Uses the same boundary as HasOpenReviewFromContext: only an expiry strictly
                // before now excludes the review.
                if (review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < DateTime.UtcNow)
                {
                    continue;
                }

                if (await IsReviewSecretValidatedAsync(review, reviewerEmail))
                {
                    collectionIds.Add(review.CollectionId);
                }
            }

            return collectionIds;
        }

        /// <summary>
        /// A review without a secret hash is open to every assigned email; otherwise the request
        /// must carry this review's unlock cookie, and the token is checked against the matching
        /// assignment's id.
        /// </summary>
        private async Task<bool> IsReviewSecretValidatedAsync(Review review, string reviewerEmail)
        {
            if (string.IsNullOrEmpty(review.SecretHash))
            {
                return true;
            }

            // The first assignment whose email matches by EmailMatches is used, so the unlock
            // token is bound to that assignment id.
            var assignment = (await _reviewStore.GetAssignmentsAsync(review.ReviewId))
                .FirstOrDefault(a => ReviewAuthorizationService.EmailMatches(a.ReviewerEmail, reviewerEmail));
            if (assignment == null)
            {
                return false;
            }

            var cookieName = ReviewUnlockCookieHelper.GetCookieName(review.ReviewId);
            var cookie = System.Web.HttpContext.Current?.Request.Cookies[cookieName];
            // A missing cookie or one holding only whitespace means the secret was never unlocked
            // in this browser.
            if (cookie == null || string.IsNullOrWhiteSpace(cookie.Value))
            {
                return false;
            }

            return ReviewUnlockCookieHelper.ValidateUnlockToken(review.ReviewId, assignment.AssignmentId, cookie.Value);
        }

        /// <summary>
        /// Loads the member list of each collection one at a time; the result maps collection id to
        /// its items, and FilterAuthorizedItemsDetailedForMemberships and GuestTreeAsync consume
        /// it.
        /// </summary>
        private async Task<Dictionary<Guid, List<CollectionItem>>> LoadCollectionMembershipsAsync(HashSet<Guid> collectionIds)
        {
            var memberships = new Dictionary<Guid, List<CollectionItem>>();
            foreach (var collectionId in collectionIds)
            {
                var items = await _collectionStore.GetCollectionItemsAsync(collectionId);
                memberships[collectionId] = items.ToList();
            }
            return memberships;
        }

        /// <summary>
        /// Drops the BypassItemSecurity flag and keeps only the authorized descriptors, in the
        /// order the detailed filter produced them.
        /// </summary>
        public virtual async Task<List<ItemDescriptor>> FilterAuthorizedItems(IEnumerable<ItemDescriptor> descriptors, ItemDescriptor pageItem = null)
        {
            return (await FilterAuthorizedItemsDetailed(descriptors, pageItem)).Select(x => x.Descriptor).ToList();
        }

        /// <summary>
        /// When there is no reviewer email, every descriptor passes through with BypassItemSecurity
        /// false. A reviewer with no accessible collection gets an empty list. Otherwise the
        /// memberships are loaded and the layered filter decides.
        /// </summary>
        public virtual async Task<List<AuthorizedDescriptor>> FilterAuthorizedItemsDetailed(IEnumerable<ItemDescriptor> descriptors, ItemDescriptor pageItem = null)
        {
            var descriptorsList = descriptors?.ToList() ?? new List<ItemDescriptor>();
            var reviewerEmail = GetReviewerEmailFromContext();
            if (string.IsNullOrEmpty(reviewerEmail))
            {
                return descriptorsList.Select(d => new AuthorizedDescriptor { Descriptor = d, BypassItemSecurity = false }).ToList();
            }

            var accessibleCollectionIds = await GetAccessibleCollectionIdsAsync(reviewerEmail);
            if (accessibleCollectionIds.Count == 0)
            {
                // Returning empty here, rather than passing through, means a reviewer whose
                // reviews are all expired or locked sees nothing.
                return new List<AuthorizedDescriptor>();
            }

            var allCollectionItems = await LoadCollectionMembershipsAsync(accessibleCollectionIds);
            return await FilterAuthorizedItemsDetailedForMemberships(descriptorsList, pageItem, allCollectionItems);
        }

        /// <summary>
        /// Takes memberships directly, so callers holding prepared collection data can run the
        /// layers without cookies or stores for reviews. A null descriptor sequence or membership
        /// map is treated as empty.
        /// </summary>
        internal async Task<List<AuthorizedDescriptor>> FilterAuthorizedItemsDetailedForMemberships(
            IEnumerable<ItemDescriptor> descriptors,
            ItemDescriptor pageItem,
            Dictionary<Guid, List<CollectionItem>> allCollectionItems)
        {
            var descriptorsList = descriptors?.ToList() ?? new List<ItemDescriptor>();
            allCollectionItems ??= new Dictionary<Guid, List<CollectionItem>>();

            // Phase 1: direct layer — guest-readable system places and items with a collection membership
            var authorized = new List<AuthorizedDescriptor>();
            // Tracks every accepted coordinate; each later layer checks it so a descriptor already
            // granted is not added again with a different bypass flag.
            var authorizedCoordinates = new HashSet<ContentCoordinate>();
            foreach (var descriptor in descriptorsList)
            {
                // A system path gives BypassItemSecurity false, and review membership gives true,
                // so member items are shown even where normal item security would hide them.
                var authorization = GetDirectAuthorization(descriptor, allCollectionItems, out var coordinate);
                if (authorization != DirectAuthorization.None)
                {
                    authorized.Add(new AuthorizedDescriptor
                    {
                        Descriptor = descriptor,
                        BypassItemSecurity = authorization == DirectAuthorization.ReviewScope
                    });
                    authorizedCoordinates.Add(coordinate);
                }
            }

            // Ancestors of member items are computed only in the languages that requested
            // descriptors from the same store actually use, so the walks stay limited to what
            // could match.
            var reviewScopeAncestors = ComputeAncestorCoordinatesOfMemberships(
                allCollectionItems.Values.SelectMany(x => x ?? Enumerable.Empty<CollectionItem>()),
                descriptorsList);
            foreach (var descriptor in descriptorsList)
            {
                // An ancestor is granted without bypass, so normal item security still applies.
                // Its coordinate includes the version, so only the version found by the ancestor
                // walk matches.
                if (TryLoadExact(descriptor, out _, out var coordinate)
                    && !authorizedCoordinates.Contains(coordinate)
                    && reviewScopeAncestors.Contains(coordinate))
                {
                    authorized.Add(new AuthorizedDescriptor { Descriptor = descriptor, BypassItemSecurity = false });
                    authorizedCoordinates.Add(coordinate);
                }
            }

            // Content-root layer, preview users only: a requested item that is a content root of a
            // store holding any membership is granted without bypass.
            if (IsPreviewUser())
            {
                var reviewStores = new HashSet<string>(allCollectionItems.Values
                    .SelectMany(items => items ?? Enumerable.Empty<CollectionItem>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Store))
                    .Select(item => item.Store),
                    StringComparer.Ordinal);
                // Caches each store's content-root ids so the roots query runs at most once per
                // store within this call.
                var contentRoots = new Dictionary<string, HashSet<Guid>>(StringComparer.Ordinal);
                foreach (var descriptor in descriptorsList)
                {
                    // TryLoadRoot compares fields directly, so a descriptor with version 0 matches
                    // whatever version was loaded.
                    if (TryLoadRoot(descriptor, out var item, out var coordinate)
                        && !authorizedCoordinates.Contains(coordinate)
                        && reviewStores.Contains(item.StoreId))
                    {
                        if (!contentRoots.TryGetValue(item.StoreId, out var roots))
                            contentRoots[item.StoreId] = roots = await ContentRootIdsOfAsync(item.StoreId);
                        if (roots.Contains(item.Id))
                        {
                            authorized.Add(new AuthorizedDescriptor { Descriptor = descriptor, BypassItemSecurity = false });
                            authorizedCoordinates.Add(coordinate);
                        }
                    }
                }
            }

            // Datasource layer: items used as component datasources on an authorized page are
            // granted with bypass.
            var datasourceCoordinates = new HashSet<ContentCoordinate>();

            // With a page item, only that page's datasources count, and only when the page is
            // authorized by an earlier layer or by direct authorization. The page itself need not
            // be among the descriptors.
            if (pageItem != null)
            {
                Content.ContentItemDescriptor pageItemDescriptor;
                using (ElevatedFor(pageItem.Database))
                {
                    pageItemDescriptor = ContractServiceReads.Read(pageItem, _stores);
                }
                if (IsExactLoadedItem(pageItemDescriptor, pageItem)
                    && _componentsProviderFactory.CanHandlePage(ComponentProviders.ContentItemReferences.ToLoadedContentItemReference(pageItemDescriptor)))
                {
                    // Holds a bool despite its name: true when the page's coordinate was already
                    // accepted by one of the layers above.
                    var pageCoordinate = ContentCoordinate.TryCreate(pageItemDescriptor, out var currentPageCoordinate)
                        && authorizedCoordinates.Contains(currentPageCoordinate);
                    var pageAuthorization = GetDirectAuthorization(pageItem, allCollectionItems, out _);
                    if (pageCoordinate || pageAuthorization != DirectAuthorization.None)
                    {
                        var pageDescriptors = new List<ItemDescriptor> { pageItem };
                        foreach (var coordinate in await ExtractDatasourceCoordinatesAsync(pageDescriptors))
                        {
                            datasourceCoordinates.Add(coordinate);
                        }
                    }
                }
            }
            else
            {
                // Without a page item, every authorized descriptor that the components provider
                // factory can render as a page is a source of datasources.
                var authorizedPageDescriptors = authorized
                    .Where(d =>
                    {
                        using (ElevatedFor(d.Descriptor.Database))
                        {
                            var item = ContractServiceReads.Read(d.Descriptor, _stores);
                            return IsExactLoadedItem(item, d.Descriptor)
                                && _componentsProviderFactory.CanHandlePage(ComponentProviders.ContentItemReferences.ToLoadedContentItemReference(item));
                        }
                    })
                    .Select(d => d.Descriptor)
                    .ToList();
                foreach (var coordinate in await ExtractDatasourceCoordinatesAsync(authorizedPageDescriptors))
                {
                    datasourceCoordinates.Add(coordinate);
                }
            }

            // A datasource is granted only when it was also requested and not already accepted;
            // datasources found but not requested are ignored.
            foreach (var descriptor in descriptorsList)
            {
                if (TryLoadExact(descriptor, out _, out var coordinate)
                    && !authorizedCoordinates.Contains(coordinate)
                    && datasourceCoordinates.Contains(coordinate))
                {
                    authorized.Add(new AuthorizedDescriptor { Descriptor = descriptor, BypassItemSecurity = true });
                    authorizedCoordinates.Add(coordinate);
                }
            }

            // Phase 3: owner-derived presentation. An item rendered by an already authorized
            // presentation surface is not a standalone preview page:
            // it is visible because its owning presentation item is an explicit review member.
            var explicitMembers = (IsPreviewUser()
                ? allCollectionItems.Values
                    .SelectMany(items => items ?? Enumerable.Empty<CollectionItem>())
                    .Where(member => member != null && member.ItemId != Guid.Empty && !string.IsNullOrWhiteSpace(member.Store))
                    .ToList()
                : new List<CollectionItem>());
            // When there are no explicit members, or the user is not a preview user, the loop runs
            // over an empty list and this layer grants nothing.
            foreach (var descriptor in explicitMembers.Count == 0 ? new List<ItemDescriptor>() : descriptorsList)
            {
                if (!TryLoadExact(descriptor, out var item, out var coordinate) || authorizedCoordinates.Contains(coordinate))
                    continue;
                var owner = OwnerOf(item);
                // The owner must be an explicit member with the same item id and store, and with
                // language "*" or the item's own language. The membership's version is not
                // compared here.
                if (owner != null && explicitMembers.Any(member =>
                        member.ItemId == owner.ItemId
                        && string.Equals(member.Store, item.StoreId, StringComparison.Ordinal)
                        && (member.Language == "*" || string.Equals(member.Language, item.LanguageName, StringComparison.Ordinal))))
                {
                    authorized.Add(new AuthorizedDescriptor { Descriptor = descriptor, BypassItemSecurity = true });
                    authorizedCoordinates.Add(coordinate);
                }
            }

            return authorized;
        }

        /// <summary>
        /// Returns the owner reference from the item's current stub, but only when the owner lives
        /// in the same store; a missing browse backend or any exception gives null.
        /// </summary>
        private static Content.Contracts.ContentRef OwnerOf(Content.ContentItemDescriptor item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.StoreId))
                return null;
            var browse = Operations.ContractRowReads.Stores?.Resolve(item.StoreId)?.Browse;
            if (browse == null)
                return null;
            try
            {
                using (ElevatedFor(item.StoreId))
                {
                    var stub = browse.Describe(new Content.Contracts.ContentRef(item.StoreId, item.Id, item.LanguageName, Content.Contracts.VersionSelector.Current));
                    var owner = stub?.Owner;
                    return owner != null && string.Equals(owner.StoreId, item.StoreId, StringComparison.Ordinal) ? owner : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the descriptor exactly, then checks the guest-readable places before membership. A
        /// member item at a guest-readable path therefore gets SystemPath and no bypass.
        /// </summary>
        private DirectAuthorization GetDirectAuthorization(ItemDescriptor descriptor, Dictionary<Guid, List<CollectionItem>> allCollectionItems, out ContentCoordinate coordinate)
        {
            coordinate = null;
            if (!TryLoadExact(descriptor, out var item, out coordinate))
                return DirectAuthorization.None;
            // Guest-readable system places.
            if (item != null && ReviewGuestReadablePlaces.Contain(item.Path))
                return DirectAuthorization.SystemPath;
            // Items that are members of an accessible review collection.
            foreach (var membership in allCollectionItems.Values)
            {
                // Stops at the first collection whose member list contains the item according to
                // the membership service, with its store, id, language and version.
                if (_membershipService.IsMember(membership, item.StoreId, item.Id, item.LanguageName, item.Version))
                    return DirectAuthorization.ReviewScope;
            }
            return DirectAuthorization.None;
        }

        /// <summary>
        /// Builds the set of ancestor coordinates of all usable memberships. Memberships missing a
        /// store, item id or language, or with a negative version, are skipped.
        /// </summary>
        private HashSet<ContentCoordinate> ComputeAncestorCoordinatesOfMemberships(IEnumerable<CollectionItem> memberships, IReadOnlyList<ItemDescriptor> requestedDescriptors)
        {
            var coordinates = new HashSet<ContentCoordinate>();

            foreach (var membership in memberships ?? Enumerable.Empty<CollectionItem>())
            {
                if (membership == null || string.IsNullOrWhiteSpace(membership.Store)
                    || membership.ItemId == Guid.Empty || string.IsNullOrWhiteSpace(membership.Language))
                {
                    continue;
                }

                // A membership with a negative version cannot be walked.
                if (membership.ItemVersion != null && membership.ItemVersion < 0)
                {
                    continue;
                }

                // Example: a membership with language "*" and requested items in "en" and "de"
                // from its store gives one walk per language. A membership in "en" gives a walk
                // only if some requested item in that store is in "en".
                var languages = new HashSet<string>(StringComparer.Ordinal);
                foreach (var requested in requestedDescriptors)
                {
                    if (!TryLoadExact(requested, out var requestedItem, out _)
                        || !string.Equals(requestedItem.StoreId, membership.Store, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (membership.Language == "*" || string.Equals(requestedItem.LanguageName, membership.Language, StringComparison.Ordinal))
                        languages.Add(requestedItem.LanguageName);
                }

                // Each walk failure is swallowed for that language only, so the other memberships
                // still contribute ancestors.
                foreach (var language in languages)
                {
                    try
                    {
                        foreach (var coordinate in AncestorCoordinatesOf(membership, language))
                            coordinates.Add(coordinate);
                    }
                    catch
                    {
                        // A stale membership must not turn the whole preview filter into a failure.
                    }
                }
            }

            return coordinates;
        }

        /// <summary>
        /// Walks upward from one member item in one concrete language and returns the coordinates
        /// of its ancestors, not including the item itself. Language "*", a blank language, or a
        /// backend without Editable or Browse yields an empty list.
        /// </summary>
        private static List<ContentCoordinate> AncestorCoordinatesOf(CollectionItem membership, string language)
        {
            var ancestors = new List<ContentCoordinate>();
            var backend = Operations.ContractRowReads.Stores?.Resolve(membership.Store);
            var browse = backend?.Browse;
            if (backend?.Editable == null || browse == null || string.IsNullOrWhiteSpace(language) || language == "*")
            {
                return ancestors;
            }

            // The membership's own level is read elevated for the owning store.
            Content.Contracts.ContentStub root;
            using (ElevatedFor(membership.Store))
            {
                // A missing version, or one at or below zero, reads the current version; a
                // positive version reads that persisted version.
                var selector = !membership.ItemVersion.HasValue || membership.ItemVersion.Value <= 0
                    ? Content.Contracts.VersionSelector.Current
                    : backend.Editable.SelectorForPersistedVersion(membership.ItemVersion.Value);
                root = browse.Describe(new Content.Contracts.ContentRef(membership.Store, membership.ItemId, language, selector));
            }
            // Example: ItemVersion 3 reads persisted version 3 and continues only if the stub's
            // coordinate version is 3. ItemVersion 0 reads Current and continues only if that
            // stub's coordinate version is 0, which TryCreate gives for a moving version.
            if (!ContentCoordinate.TryCreate(root, backend, out var rootCoordinate)
                || !IsLevel(rootCoordinate, membership.Store, membership.ItemId, language)
                || (membership.ItemVersion != null && rootCoordinate.Version != membership.ItemVersion.Value))
            {
                return ancestors;
            }

            // Seeding the member's own id means a parent chain that loops back to the member stops
            // the walk.
            var visited = new HashSet<Guid> { membership.ItemId };
            var parent = root.Parent;
            // The walk is capped at 1024 steps and ends at a missing parent or an empty parent id.
            for (var steps = 0; steps < 1024 && parent != null && parent.ItemId != Guid.Empty; steps++)
            {
                Content.Contracts.ContentStub ancestor;
                try
                {
                    // Ancestors are read at their current version and outside any elevated scope,
                    // unlike the member itself.
                    ancestor = browse.Describe(new Content.Contracts.ContentRef(membership.Store, parent.ItemId, language, Content.Contracts.VersionSelector.Current));
                }
                catch (Exception)
                {
                    break;
                }
                // Any unreadable, repeated or mismatched ancestor ends the walk, but ancestors
                // gathered before it are kept.
                if (ancestor == null || !visited.Add(ancestor.Reference.ItemId)
                    || !ContentCoordinate.TryCreate(ancestor, backend, out var ancestorCoordinate)
                    || !IsLevel(ancestorCoordinate, membership.Store, parent.ItemId, language))
                {
                    break;
                }
                ancestors.Add(ancestorCoordinate);
                parent = ancestor.Parent;
            }

            return ancestors;
        }

        /// <summary>
        /// Always returns something to dispose, so callers can use one using block whichever way
        /// the store reads.
        /// </summary>
        private static IDisposable ElevatedFor(string storeId)
        {
            // A backend that reads as the person does not get the system elevation.
            return StatesReadsAsPerson(storeId) ? NoElevation.Instance : SystemContentScope.Enter();
        }

        /// <summary>
        /// An empty store id, a missing extension, or a failing lookup all count as not reading as
        /// the person, so the caller is given system elevation.
        /// </summary>
        private static bool StatesReadsAsPerson(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId))
                return false;
            try
            {
                return Content.PersonReadRoute.Extensions?
                    .Of<Extensions.Attribution.IReadAttributionExtension>(storeId)?.ReadsAsPerson == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A shared no-op disposable returned when a store reads as the person.
        /// </summary>
        private sealed class NoElevation : IDisposable
        {
            internal static readonly NoElevation Instance = new NoElevation();
            public void Dispose() { }
        }

        /// <summary>
        /// Compares store, item and language ordinally and ignores the version, which callers check
        /// separately where needed.
        /// </summary>
        private static bool IsLevel(ContentCoordinate coordinate, string store, Guid itemId, string language)
        {
            return coordinate != null
                && coordinate.ItemId == itemId
                && string.Equals(coordinate.Store, store, StringComparison.Ordinal)
                && string.Equals(coordinate.Language, language, StringComparison.Ordinal);
        }

        /// <summary>
        /// Succeeds only when the descriptor loads, the loaded item matches it per
        /// IsExactLoadedItem, and a coordinate can be built; otherwise both outputs stay null.
        /// </summary>
        private bool TryLoadExact(ItemDescriptor descriptor, out Content.ContentItemDescriptor item, out ContentCoordinate coordinate)
        {
            item = null;
            coordinate = null;
            if (descriptor == null)
                return false;
            using (ElevatedFor(descriptor.Database))
            {
                item = ContractServiceReads.Read(descriptor, _stores);
            }
            return IsExactLoadedItem(item, descriptor) && ContentCoordinate.TryCreate(item, out coordinate);
        }

        /// <summary>
        /// Any exception during conversion or comparison counts as no match, so an unreadable item
        /// is never treated as authorized.
        /// </summary>
        private static bool IsExactLoadedItem(Content.ContentItemDescriptor item, ItemDescriptor descriptor)
        {
            try
            {
                var loadedDescriptor = ItemDescriptors.From(item);
                // The requested descriptor is first reduced by CoordinateOf, so derived descriptor
                // types are compared on Id, Language, Version and Database only.
                return descriptor != null && loadedDescriptor != null && loadedDescriptor.Equals(loadedDescriptor, CoordinateOf(descriptor));
            }
            catch
            {
                return false;
            }
        }

        private static ItemDescriptor CoordinateOf(ItemDescriptor descriptor)
        {
            // An instance of exactly ItemDescriptor needs no copy; any subclass is flattened into
            // a plain ItemDescriptor.
            if (descriptor.GetType() == typeof(ItemDescriptor))
                return descriptor;

            // Derived descriptor types compare by their structural coordinates rather than by object type.
            return new ItemDescriptor
            {
                Id = descriptor.Id,
                Language = descriptor.Language,
                Version = descriptor.Version,
                Database = descriptor.Database
            };
        }

        /// <summary>
        /// Runs synchronously and wraps the result with Task.FromResult. Each page is reloaded and
        /// rechecked, and its placeholder tree is walked from the provider's root placeholders.
        /// </summary>
        private Task<HashSet<ContentCoordinate>> ExtractDatasourceCoordinatesAsync(List<ItemDescriptor> authorizedPages)
        {
            var datasourceCoordinates = new HashSet<ContentCoordinate>();

            foreach (var pageDescriptor in authorizedPages)
            {
                Content.ContentItemDescriptor loadedPage;
                using (ElevatedFor(pageDescriptor.Database))
                {
                    loadedPage = ContractServiceReads.Read(pageDescriptor, _stores);
                }
                // A page that no longer loads exactly, or that the factory cannot render,
                // contributes no datasources.
                if (!IsExactLoadedItem(loadedPage, pageDescriptor) || !_componentsProviderFactory.CanHandlePage(ComponentProviders.ContentItemReferences.ToLoadedContentItemReference(loadedPage)))
                {
                    continue;
                }

                try
                {
                    // Resolve provider through the factory using the page descriptor
                    var provider = _componentsProviderFactory.GetProviderForPage(ComponentProviders.ContentItemReferences.ToLoadedContentItemReference(loadedPage));
                    if (provider == null)
                        continue;

                    var rootPlaceholders = provider.GetRootPlaceholders() ?? new List<string>();
                    // Visited placeholder keys are kept per page, so the same key on two different
                    // pages is walked for each page.
                    var processedPlaceholders = new HashSet<string>();

                    foreach (var root in rootPlaceholders)
                    {
                        ProcessPlaceholderRecursively(provider, root, loadedPage, datasourceCoordinates, processedPlaceholders);
                    }
                }
                catch (Exception ex)
                {
                    // A failing provider or placeholder walk is logged as a warning and skips only
                    // this page; coordinates already found for earlier pages are kept.
                    TraceLogResolver.Resolve().Warn<ReviewAccessService>(
                        $"[ReviewAccessService.ExtractDatasourceCoordinatesAsync] Failed to extract datasources for page {pageDescriptor.Id}: {ex.Message}", ex);
                }
            }

            return Task.FromResult(datasourceCoordinates);
        }

        /// <summary>
        /// Depth-first walk: each component's datasource is resolved, then the placeholders keyed
        /// to that component's id are visited. A key seen before returns at once, which also stops
        /// cycles.
        /// </summary>
        private void ProcessPlaceholderRecursively(ComponentProviders.IComponentsProvider provider, string placeholderKey, Content.ContentItemDescriptor pageItem, HashSet<ContentCoordinate> datasourceCoordinates, HashSet<string> processedPlaceholders)
        {
            if (processedPlaceholders.Contains(placeholderKey))
                return;

            processedPlaceholders.Add(placeholderKey);

            // A provider returning null components or placeholders is treated as empty.
            var components = provider.GetComponents(placeholderKey) ?? new List<ComponentProviders.ComponentData>();
            foreach (var component in components)
            {
                if (TryResolveDatasourceCoordinate(component.DataSourceItem, pageItem, out var datasourceCoordinate))
                {
                    datasourceCoordinates.Add(datasourceCoordinate);
                }

                // Descend into placeholders keyed to the component's id
                if (!string.IsNullOrEmpty(component.Id))
                {
                    var nestedPlaceholders = provider.GetPlaceholders(component.Id) ?? new List<string>();
                    foreach (var nested in nestedPlaceholders)
                    {
                        ProcessPlaceholderRecursively(provider, nested, pageItem, datasourceCoordinates, processedPlaceholders);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a component's datasource reference to a coordinate in the page's own store.
        /// Version 0 in the reference accepts whatever version loads, and a positive version must
        /// match exactly.
        /// </summary>
        private bool TryResolveDatasourceCoordinate(ComponentProviders.ContentItemReference reference, Content.ContentItemDescriptor pageItem, out ContentCoordinate coordinate)
        {
            coordinate = null;
            // References without an id or language, or with a negative version, and pages without
            // a store are rejected before any read.
            if (reference == null || reference.Id == Guid.Empty
                || string.IsNullOrWhiteSpace(reference.Language) || reference.Version < 0
                || string.IsNullOrWhiteSpace(pageItem?.StoreId))
            {
                return false;
            }

            try
            {
                var descriptor = ComponentProviders.ContentItemReferences.ToItemDescriptor(reference);
                Content.ContentItemDescriptor item;
                using (ElevatedFor(descriptor.Database))
                {
                    item = ContractServiceReads.Read(descriptor, _stores);
                }
                // Example: reference version 2 accepts only a loaded version 2, while reference
                // version 0 accepts loaded version 5. A language differing in case fails, because
                // the comparison is ordinal.
                if (item == null || item.Id != reference.Id || item.Version < 0
                    || !string.Equals(item.LanguageName, reference.Language, StringComparison.Ordinal)
                    || (reference.Version > 0 && item.Version != reference.Version))
                {
                    return false;
                }

                // Cross-store datasources do not flow through this pipeline.
                if (!string.Equals(item.StoreId, pageItem.StoreId, StringComparison.Ordinal))
                {
                    return false;
                }

                // Any read or conversion exception is reported as no datasource, so a broken
                // component never fails the whole page.
                return ContentCoordinate.TryCreate(item, out coordinate);
            }
            catch
            {
                return false;
            }
        }

        public bool IsPreviewUser()
        {
            return PreviewUserHelper.IsPreviewUserLoggedIn();
        }

        /// <summary>
        /// Value identity of one item version: store, item id, language and version. The private
        /// constructor is only reached through TryCreate, which rejects blank stores and languages,
        /// empty ids and negative versions.
        /// </summary>
        private sealed class ContentCoordinate : IEquatable<ContentCoordinate>
        {
            private ContentCoordinate(string store, Guid itemId, string language, int version)
            {
                Store = store;
                ItemId = itemId;
                Language = language;
                Version = version;
            }

            public string Store { get; }
            public Guid ItemId { get; }
            public string Language { get; }
            public int Version { get; }

            /// <summary>
            /// A moving version reference becomes version 0; otherwise the backend maps it to its
            /// persisted number. A negative result or any exception gives no coordinate.
            /// </summary>
            public static bool TryCreate(Content.Contracts.ContentStub stub, Content.Contracts.ContentBackend backend, out ContentCoordinate coordinate)
            {
                coordinate = null;
                var reference = stub?.Reference;
                if (reference == null || backend?.Editable == null || string.IsNullOrWhiteSpace(reference.StoreId)
                    || string.IsNullOrWhiteSpace(reference.Locale) || reference.ItemId == Guid.Empty)
                {
                    return false;
                }
                int version;
                try
                {
                    version = reference.Version.IsMoving ? 0 : backend.Editable.PersistedVersionOf(reference.Version);
                }
                catch (Exception)
                {
                    return false;
                }
                if (version < 0)
                {
                    return false;
                }
                coordinate = new ContentCoordinate(reference.StoreId, reference.ItemId, reference.Locale, version);
                return true;
            }

            /// <summary>
            /// Takes the descriptor's fields as they are; a blank store or language, an empty id or
            /// a negative version gives no coordinate.
            /// </summary>
            public static bool TryCreate(Content.ContentItemDescriptor item, out ContentCoordinate coordinate)
            {
                coordinate = null;
                if (item == null || string.IsNullOrWhiteSpace(item.StoreId) || string.IsNullOrWhiteSpace(item.LanguageName)
                    || item.Version < 0 || item.Id == Guid.Empty)
                {
                    return false;
                }
                coordinate = new ContentCoordinate(item.StoreId, item.Id, item.LanguageName, item.Version);
                return true;
            }

            public bool Equals(ContentCoordinate other)
            {
                return other != null
                    && string.Equals(Store, other.Store, StringComparison.Ordinal)
                    && ItemId == other.ItemId
                    && string.Equals(Language, other.Language, StringComparison.Ordinal)
                    && Version == other.Version;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as ContentCoordinate);
            }

            /// <summary>
            /// Store and Language are never null because of the TryCreate checks, so
            /// StringComparer.Ordinal.GetHashCode does not throw. The unchecked block lets the
            /// multiplications by 397 wrap around on overflow.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = StringComparer.Ordinal.GetHashCode(Store);
                    hash = (hash * 397) ^ ItemId.GetHashCode();
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(Language);
                    hash = (hash * 397) ^ Version;
                    return hash;
                }
            }
        }

        /// <summary>
        /// Pairs a granted descriptor with whether normal item security may be skipped for it.
        /// </summary>
        public class AuthorizedDescriptor
        {
            public ItemDescriptor Descriptor { get; set; }
            /// <summary>
            /// True for review members, datasources of authorized pages and owner-derived items;
            /// false for guest-readable places, member ancestors, content roots and pass-through
            /// results.
            /// </summary>
            public bool BypassItemSecurity { get; set; }
        }

        /// <summary>
        /// One page to show under a tree node; IncludeSubitems is true if any membership for that
        /// item includes subitems.
        /// </summary>
        public sealed class GuestTreePage
        {
            public GuestTreePage(Guid itemId, bool includeSubitems)
            {
                ItemId = itemId;
                IncludeSubitems = includeSubitems;
            }

            public Guid ItemId { get; }
            public bool IncludeSubitems { get; }
        }

        /// <summary>
        /// Pages lists members under a top node, Nothing shows an empty node, Listing defers to
        /// ordinary child listing, and Refused denies the node.
        /// </summary>
        public enum GuestTreeKind
        {
            Pages,
            Nothing,
            Listing,
            Refused
        }

        /// <summary>
        /// Only PagesOf carries pages; the three shared instances always have an empty page list.
        /// </summary>
        public sealed class GuestTreeAnswer
        {
            public static readonly GuestTreeAnswer Nothing = new GuestTreeAnswer(GuestTreeKind.Nothing, null);
            public static readonly GuestTreeAnswer Listing = new GuestTreeAnswer(GuestTreeKind.Listing, null);
            public static readonly GuestTreeAnswer Refused = new GuestTreeAnswer(GuestTreeKind.Refused, null);

            public static GuestTreeAnswer PagesOf(IReadOnlyList<GuestTreePage> pages)
            {
                return new GuestTreeAnswer(GuestTreeKind.Pages, pages ?? Array.Empty<GuestTreePage>());
            }

            private GuestTreeAnswer(GuestTreeKind kind, IReadOnlyList<GuestTreePage> pages)
            {
                Kind = kind;
                // Guarantees Pages is never null, so callers can enumerate without checks.
                Pages = pages ?? Array.Empty<GuestTreePage>();
            }

            public GuestTreeKind Kind { get; }
            public IReadOnlyList<GuestTreePage> Pages { get; }
        }

        /// <summary>
        /// Result of the first layer: None is not granted, SystemPath is granted without bypass,
        /// and ReviewScope is granted with bypass.
        /// </summary>
        private enum DirectAuthorization
        {
            None,
            SystemPath,
            ReviewScope
        }

        /// <summary>
        /// Kind of a preview guest's tree node. An id on no stored top node is answered
        /// with <see cref="GuestTreeAnswer.Refused"/> unless the guest's memberships include it.
        /// </summary>
        public virtual async Task<GuestTreeAnswer> GuestTreeAsync(string storeId, Guid parentId, string locale)
        {
            // Returns null, not Refused, for users who are not preview users, so callers can tell
            // that no guest rules apply.
            if (!IsPreviewUser())
                return null;

            // A missing reviewer email yields no collections, so the guest tree then has no
            // memberships to show.
            var accessibleCollectionIds = await GetAccessibleCollectionIdsAsync(GetReviewerEmailFromContext());
            var collectionMemberships = await LoadCollectionMembershipsAsync(accessibleCollectionIds);
            var roots = await Operations.ContractBrowseTree.RootsOfAsync(storeId);
            var memberships = collectionMemberships.Values.SelectMany(items => items ?? Enumerable.Empty<CollectionItem>()).ToList();
            // The page-to-root map is computed before GuestTreeFor runs; GuestTreeFor shows every
            // member under each content root when the map is null.
            return GuestTreeFor(storeId, parentId, locale, memberships, roots, ContentRootsOfPages(storeId, parentId, locale, memberships, roots));
        }

        /// <summary>
        /// For stores with several content roots, maps each member item in the store to the content
        /// root it sits under. It returns null when there are fewer than two content roots, when
        /// parentId is not a content root, or when the locale is blank.
        /// </summary>
        private static IReadOnlyDictionary<Guid, Guid> ContentRootsOfPages(string storeId, Guid parentId, string locale, IEnumerable<CollectionItem> memberships, IReadOnlyList<Content.Contracts.ContentBrowseRoot> roots)
        {
            var contentRoots = new HashSet<Guid>((roots ?? Array.Empty<Content.Contracts.ContentBrowseRoot>())
                .Where(root => root?.Stub?.Reference != null
                    && root.Kind == Content.Contracts.ContentBrowseRootKind.Content
                    && string.Equals(root.Stub.Reference.StoreId, storeId, StringComparison.Ordinal))
                .Select(root => root.Stub.Reference.ItemId));
            if (contentRoots.Count < 2 || !contentRoots.Contains(parentId) || string.IsNullOrWhiteSpace(locale))
                return null;
            var browse = Operations.ContractRowReads.Stores?.Resolve(storeId)?.Browse;
            if (browse == null)
                return null;

            // Members whose walk fails, loops, or finds no content root within 64 steps are left
            // out of the map.
            var result = new Dictionary<Guid, Guid>();
            foreach (var reviewRoot in (memberships ?? Enumerable.Empty<CollectionItem>())
                .Where(m => m != null && m.ItemId != Guid.Empty && string.Equals(m.Store, storeId, StringComparison.Ordinal))
                .Select(m => m.ItemId)
                .Distinct())
            {
                var visited = new HashSet<Guid> { reviewRoot };
                try
                {
                    Content.Contracts.ContentRef parent;
                    using (ElevatedFor(storeId))
                    {
                        // The walk starts at the member's parent, so a member that is itself a
                        // content root is mapped only if a content root lies above it.
                        var stub = browse.Describe(new Content.Contracts.ContentRef(storeId, reviewRoot, locale, Content.Contracts.VersionSelector.Current));
                        parent = stub?.Parent;
                    }
                    for (var steps = 0; steps < 64 && parent != null && parent.ItemId != Guid.Empty; steps++)
                    {
                        // The content-root check comes before the visited check, so the first
                        // content root met on the way up wins.
                        if (contentRoots.Contains(parent.ItemId))
                        {
                            result[reviewRoot] = parent.ItemId;
                            break;
                        }
                        if (!visited.Add(parent.ItemId))
                            break;
                        using (ElevatedFor(storeId))
                        {
                            var stub = browse.Describe(new Content.Contracts.ContentRef(storeId, parent.ItemId, locale, Content.Contracts.VersionSelector.Current));
                            parent = stub?.Parent;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Looser than TryLoadExact: it compares the loaded id, store, language and version
        /// directly with the descriptor, and version 0 accepts any loaded version.
        /// </summary>
        private bool TryLoadRoot(ItemDescriptor descriptor, out Content.ContentItemDescriptor item, out ContentCoordinate coordinate)
        {
            item = null;
            coordinate = null;
            // A descriptor whose id cannot be read is rejected before any content read.
            if (descriptor == null || !descriptor.TryGetId(out var id))
                return false;
            using (ElevatedFor(descriptor.Database))
            {
                item = ContractServiceReads.Read(descriptor, _stores);
            }
            if (item == null || item.Id != id
                || !string.Equals(item.StoreId, descriptor.Database, StringComparison.Ordinal)
                || !string.Equals(item.LanguageName, descriptor.Language, StringComparison.Ordinal)
                || (descriptor.Version != 0 && item.Version != descriptor.Version)
                || !ContentCoordinate.TryCreate(item, out coordinate))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The identifiers of the store's content roots.
        /// </summary>
        private static async Task<HashSet<Guid>> ContentRootIdsOfAsync(string storeId)
        {
            // A failing roots query gives an empty set, so no item in that store is granted by the
            // content-root layer.
            var ids = new HashSet<Guid>();
            IReadOnlyList<Content.Contracts.ContentBrowseRoot> roots;
            try
            {
                roots = await Operations.ContractBrowseTree.RootsOfAsync(storeId);
            }
            catch (Exception)
            {
                return ids;
            }
            // Only roots of kind Content belonging to this store are counted.
            foreach (var root in roots ?? Array.Empty<Content.Contracts.ContentBrowseRoot>())
                if (root?.Stub?.Reference != null
                    && root.Kind == Content.Contracts.ContentBrowseRootKind.Content
                    && string.Equals(root.Stub.Reference.StoreId, storeId, StringComparison.Ordinal))
                    ids.Add(root.Stub.Reference.ItemId);
            return ids;
        }

        /// <summary>
        /// Answers a guest's request to expand one node, using memberships filtered to the store
        /// and to the locale or "*". Blank input or an empty parent id is refused.
        /// </summary>
        internal GuestTreeAnswer GuestTreeFor(string storeId, Guid parentId, string locale, IEnumerable<CollectionItem> memberships, IReadOnlyList<Content.Contracts.ContentBrowseRoot> roots, IReadOnlyDictionary<Guid, Guid> rootOfPage = null)
        {
            if (string.IsNullOrWhiteSpace(storeId) || parentId == Guid.Empty || string.IsNullOrWhiteSpace(locale))
                return GuestTreeAnswer.Refused;

            var loaded = (memberships ?? Enumerable.Empty<CollectionItem>()).Where(m =>
                m != null && m.ItemId != Guid.Empty && string.Equals(m.Store, storeId, StringComparison.Ordinal)
                && (m.Language == "*" || string.Equals(m.Language, locale, StringComparison.Ordinal))).ToList();

            // When the parent is a top node of the store, the answer depends on that node's kind
            // rather than on membership.
            var file = roots?.FirstOrDefault(candidate =>
                candidate?.Stub?.Reference != null && candidate.Stub.Reference.ItemId == parentId
                && string.Equals(candidate.Stub.Reference.StoreId, storeId, StringComparison.Ordinal));
            if (file != null)
            {
                if (file.Kind != Content.Contracts.ContentBrowseRootKind.Content)
                    return GuestTreeAnswer.Nothing;
                // First cannot throw here: the matched top node is itself a Content root of this
                // store, so at least one candidate exists.
                var firstContentRoot = roots.First(candidate =>
                    candidate?.Stub?.Reference != null && candidate.Kind == Content.Contracts.ContentBrowseRootKind.Content
                    && string.Equals(candidate.Stub.Reference.StoreId, storeId, StringComparison.Ordinal))
                    .Stub.Reference.ItemId;
                // Example: content roots A, listed first, and B; member X maps to B, member Y is
                // unmapped. Expanding A shows Y and expanding B shows X. Without a map, both show
                // under every content root.
                var pages = loaded.Where(m => rootOfPage == null || (rootOfPage.TryGetValue(m.ItemId, out var ownRoot) ? ownRoot == parentId : parentId == firstContentRoot))
                    .GroupBy(m => m.ItemId)
                    .Select(group => new GuestTreePage(group.Key, group.Any(m => m.IncludeSubitems)))
                    .ToList();
                return GuestTreeAnswer.PagesOf(pages);
            }

            // An explicit member lists its children only if at least one of its memberships
            // includes subitems; otherwise the node is shown empty.
            if (loaded.Any(m => m.ItemId == parentId))
            {
                if (!loaded.Any(m => m.ItemId == parentId && m.IncludeSubitems))
                    return GuestTreeAnswer.Nothing;
                return GuestTreeAnswer.Listing;
            }

            // Any other node is handed to the membership service without a version; it is refused
            // unless the service counts it within the loaded memberships.
            if (!_membershipService.IsMember(loaded, storeId, parentId, locale, null))
                return GuestTreeAnswer.Refused;
            return GuestTreeAnswer.Listing;
        }
    }
}
