/*
 * MVC controller that lists, reads, saves and deletes suggested edits, each tied to a page (main
 * item) and a target item, field and version. Every action checks IsAuthorized, resolves page and
 * target identities into ContractRow through SuggestedEditIdentity, and filters by scoped read or
 * write access. Ambient administrators pass every scoped check. Add runs in a fixed order: it
 * restores server-owned fields from the stored edit, validates identity and readability, and asks
 * the target store whether an accept may be written. It then reads the live field, applies the
 * concurrency policy and baseline rules, and creates or conditionally updates the record.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Security;
using Ixrovik.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.SessionState;
using FromUriAttribute = System.Web.Http.FromUriAttribute;

namespace Ixrovik.SuggestedEdits;

using Ixrovik.Content;

/// <summary>
/// With session state disabled, requests do not queue on the ASP.NET session lock; the user comes
/// from EditSessions or the ambient subject instead.
/// </summary>
[SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
public class SuggestedEditsController : BaseController
{
    /// <summary>
    /// Injected services are the only fields, so each action works out the user and access again.
    /// </summary>
    private readonly SuggestedEditsService _suggestedEditsService;
    private readonly EditSessions _sessions;
    private readonly ReviewStore _reviewStore;
    private readonly CollectionMembershipService _collectionMembershipService;

    public SuggestedEditsController(
        SuggestedEditsService suggestedEditsService,
        EditSessions sessions,
        ReviewStore reviewStore,
        CollectionMembershipService collectionMembershipService)
    {
        _suggestedEditsService = suggestedEditsService;
        _sessions = sessions;
        _reviewStore = reviewStore;
        _collectionMembershipService = collectionMembershipService;
    }

    /// <summary>
    /// Gets all suggested edits for a specific content item.
    /// </summary>
    /// <param name="mainItemId">The ID of the item.</param>
    /// <param name="mainItemLanguage">The language of the item.</param>
    /// <param name="mainItemVersion">The version of the item.</param>
    /// <returns>JSON array of suggested edits.</returns>
    [HttpGet]
    public async Task<ActionResult> Index(
        [FromUri] string mainItemStore,
        [FromUri] Guid mainItemId,
        [FromUri] string mainItemLanguage,
        [FromUri] int? mainItemVersion = null,
        [FromUri] Guid? reviewId = null)
    {
        // Validates the read scope, optionally accepts a review the caller may access, fetches the
        // page's suggestions, then drops each one that is unqualified, unresolvable, outside the
        // review's collection, unreadable or hidden by feedback visibility.
        if (!IsAuthorized())
            return new HttpUnauthorizedResult();

        List<SuggestedEdit> suggestedEdits;
        try
        {
            // Bad scope arguments surface as ArgumentException and become a 400 carrying its
            // message.
            CommentsStore.RequireReadScope(mainItemStore, mainItemId, mainItemLanguage, mainItemVersion);
        }
        catch (ArgumentException argumentException)
        {
            return ErrorResult(HttpStatusCode.BadRequest, argumentException.Message);
        }

        // Feedback discovery exposes suggested replacement values through
        // metadata before applying CanReadSuggestion. Negotiate the variant
        // page store first so a nested/remote variant page cannot supply the
        // current source's Suggestion extension.
        Ixrovik.Content.PersonReadRoute.Current?.AnswersFrom(new[] { mainItemStore });

        // The review stays null unless every check passes; a null review adds no membership
        // filtering and grants nothing.
        Review review = null;
        if (reviewId.HasValue)
        {
            Review requestedReview = await _reviewStore.GetReviewAsync(reviewId.Value);
            User currentUser = _sessions.GetUser();
            // Administrator status comes from either the session user record or the ambient
            // subject.
            bool viewerIsAdmin = (currentUser?.IsAdministrator ?? false) || IsAmbientAdministrator();
            if (requestedReview != null &&
                ReviewAuthorizationService.CanAccessReview(
                    requestedReview,
                    await _reviewStore.GetAssignmentsAsync(requestedReview.ReviewId),
                    currentUser?.Name ?? GetCurrentUserName(),
                    currentUser?.Email
                        ?? Ixrovik.Security.ContentSubjects.DescribeAmbient()?.Email,
                    viewerIsAdmin) &&
                (mainItemLanguage == "*" ||
                 await _collectionMembershipService.IsMember(
                     requestedReview.CollectionId,
                     mainItemStore,
                     mainItemId,
                     mainItemLanguage,
                     mainItemVersion)))
            {
                review = requestedReview;
            }
        }

        // The review id is null here when no accessible review was accepted.
        suggestedEdits = await _suggestedEditsService.GetSuggestedEditsByMainItemAsync(
            mainItemStore,
            mainItemId,
            mainItemLanguage,
            mainItemVersion,
            review?.ReviewId);
        List<SuggestedEdit> suggestedEditsVisibleToUser = new();
        foreach (SuggestedEdit suggestion in suggestedEdits)
        {
            // Unqualified legacy records are skipped outright here, unlike CanReadSuggestion,
            // which can admit them as audit records.
            if (!SuggestedEditIdentity.IsQualified(suggestion))
                continue;
            var item = GetMainItemFromSuggestion(suggestion);
            var target = GetTargetItem(suggestion);
            if (item == null || target == null)
                continue;
            // One membership result does two jobs: it excludes non-members when a review is set,
            // and it stands in for page read access below.
            bool reviewMemberSuggestion = review != null &&
                await _collectionMembershipService.IsMember(
                    review.CollectionId,
                    suggestion.MainItemStore,
                    suggestion.MainItemId,
                    suggestion.MainItemLanguage,
                    suggestion.MainItemVersion);
            if (review != null && !reviewMemberSuggestion)
                continue;
            // The discovery list cannot contradict the guarded aggregate
            // routes when the suggestion belongs to another page's target.
            bool pageOwnedTarget = target.StoreId == item.StoreId &&
                target.ItemId == item.ItemId &&
                target.Locale == item.Locale &&
                target.Version == item.Version;
            // Membership replaces page read access, but for the target it counts only when the
            // target is the page itself; a member suggestion on another item still needs that item
            // to be readable.
            if (!HasScopedReadAccess(item) && !reviewMemberSuggestion)
                continue;
            if (!HasScopedReadAccess(target) && !(reviewMemberSuggestion && pageOwnedTarget))
                continue;

            // A review reader sees only comments the author chose to share;
            // everything else stays between its author, editors and
            // administrators. Items themselves stay readable.
            bool isAdministrator = IsAmbientAdministrator();
            // Inputs are the admin flag, page write access, the review's sharing flag (false with
            // no review), the author and the caller.
            if (!FeedbackVisibilityPolicy.IsVisible(
                    isAdministrator,
                    HasScopedWriteAccess(item),
                    review?.ShareCommentsAndSuggestions ?? false,
                    suggestion.Author,
                    GetCurrentUserName()))
                continue;

            suggestedEditsVisibleToUser.Add(suggestion);
        }

        return JsonResult(suggestedEditsVisibleToUser);
    }

    /// <summary>
    /// Gets the latest suggested edits across all items (within last 30 days).
    /// </summary>
    /// <param name="take">Maximum number of suggested edits to return.</param>
    /// <param name="language">Language to filter by.</param>
    /// <returns>JSON array of suggested edits.</returns>
    [HttpGet]
    public async Task<ActionResult> Latest(
        [FromUri] int? take = null,
        [FromUri] string language = null)
    {
        // Looks back 30 days from UtcNow; take defaults to 50 both for the service call and after
        // filtering, so unreadable rows can leave fewer than take.
        if (!IsAuthorized())
            return new HttpUnauthorizedResult();

        var since = DateTime.UtcNow.AddDays(-30);
        var suggestedEdits = await _suggestedEditsService.GetLatestSuggestedEditsAsync(
            since,
            take ?? 50,
            language,
            GetCurrentUserName());

        // Filter out edits the user doesn't have access to
        suggestedEdits = suggestedEdits
            .Where(CanReadSuggestion)
            .Take(take ?? 50)
            .ToList();

        return JsonResult(suggestedEdits);
    }

    /// <summary>
    /// Gets suggested edits for an item and all of its descendants.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult> Subtree(
        [FromUri] string rootStore,
        [FromUri] Guid rootItemId,
        [FromUri] string language)
    {
        // The store, id and language are each validated before the root is resolved with no
        // version.
        if (!IsAuthorized())
            return new HttpUnauthorizedResult();
        if (!CommentIdentity.IsStore(rootStore))
            return ErrorResult(HttpStatusCode.BadRequest, "An explicit rootStore is required.");
        if (rootItemId == Guid.Empty)
            return ErrorResult(HttpStatusCode.BadRequest, "A valid rootItemId is required.");
        if (!CommentIdentity.IsLanguage(language))
            return ErrorResult(HttpStatusCode.BadRequest, "A concrete language is required.");
        ContractRow rootItem = SuggestedEditIdentity.Resolve(rootStore, rootItemId, language, null);
        // An unreadable root gets the same 404 as a missing one; a null answer from MayRead counts
        // as no access.
        if (rootItem == null || (!IsAmbientAdministrator() && !(ContractAccess.MayRead(rootItem.StoreId, rootItem.ItemId, rootItem.Locale).GetValueOrDefault())))
        {
            return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
        }

        List<CollectionItem> scopes = await Ixrovik.Reviews.FeedbackSubtree.CurrentScopesAsync(
            _collectionMembershipService,
            rootItem.StoreId,
            rootItem.ItemId,
            rootItem.Locale);

        // At most 1000 suggestions are requested for the whole subtree.
        List<SuggestedEdit> suggestedEdits = await _suggestedEditsService.GetSuggestedEditsForSubtreeAsync(
            scopes,
            GetCurrentUserName(),
            1000);

        // Extension-backed discovery already enforces review feedback
        // visibility and readability of every store along the spine. Keep
        // the wrapper check too: it also blocks scope rows that were not
        // proven by the backend's membership query.
        suggestedEdits = suggestedEdits.Where(CanReadSuggestion).ToList();
        return JsonResult(suggestedEdits);
    }

    /// <summary>
    /// Adds or updates a suggested edit.
    /// </summary>
    /// <param name="suggestion">The suggested edit to add or update.</param>
    /// <returns>No content on success.</returns>
    [HttpPost]
    public async Task<ActionResult> Add(
        SuggestedEdit suggestion,
        [FromUri] string expectedUpdated = null,
        [FromUri] string expectedFieldHash = null,
        [FromUri] bool acceptMatchingSibling = false)
    {
        // The null-body check runs before authorization, so a missing body is a 400 even for an
        // unauthorized caller.
        if (suggestion == null)
            return ErrorResult(HttpStatusCode.BadRequest, "Suggested edit cannot be null.");

        if (!IsAuthorized())
            return new HttpUnauthorizedResult();

        User currentUser = _sessions.GetUser();
        string currentUserName = currentUser?.Name ?? GetCurrentUserName();

        // A non-empty id that is not found is handled as a create and keeps the client's id.
        SuggestedEdit existingSuggestedEdit = suggestion.Id == Guid.Empty
            ? null
            : await _suggestedEditsService.GetSuggestedEditByIdAsync(suggestion.Id);

        ContractRow suggestionMainItem = null;
        bool canOverrideOwnership = false;
        if (existingSuggestedEdit != null)
        {
            if (!SuggestedEditIdentity.IsQualified(existingSuggestedEdit))
                return ErrorResult(HttpStatusCode.Conflict, "Unresolved legacy suggestions are read-only audit records.");
            suggestionMainItem = GetMainItemFromSuggestion(existingSuggestedEdit);
            if (suggestionMainItem == null)
                return ErrorResult(HttpStatusCode.NotFound, "Main item not found.");

            // Page write access lets the caller update other authors' suggestions and is also
            // passed to the conditional update.
            canOverrideOwnership = HasScopedWriteAccess(suggestionMainItem);
            if (!canOverrideOwnership &&
                !IsSuggestionAuthor(existingSuggestedEdit, currentUserName))
                return ErrorResult(HttpStatusCode.Forbidden, "You are not allowed to update this suggested edit.");

            // Keep immutable identity fields server-controlled.
            suggestion.MainItemId = existingSuggestedEdit.MainItemId;
            suggestion.MainItemStore = existingSuggestedEdit.MainItemStore;
            suggestion.TargetStore = existingSuggestedEdit.TargetStore;
            suggestion.MainItemLanguage = existingSuggestedEdit.MainItemLanguage;
            suggestion.MainItemVersion = existingSuggestedEdit.MainItemVersion;
            suggestion.ItemId = existingSuggestedEdit.ItemId;
            suggestion.ItemLanguage = existingSuggestedEdit.ItemLanguage;
            suggestion.ItemVersion = existingSuggestedEdit.ItemVersion;
            suggestion.FieldId = existingSuggestedEdit.FieldId;
            suggestion.Type = existingSuggestedEdit.Type;
            suggestion.Author = existingSuggestedEdit.Author;
            suggestion.AuthorDisplayName = existingSuggestedEdit.AuthorDisplayName;
            suggestion.Created = existingSuggestedEdit.Created;
        }
        // For a new suggestion this validates the identity the client supplied.
        if (!SuggestedEditIdentity.IsQualified(suggestion))
            return ErrorResult(HttpStatusCode.BadRequest, "Explicit page and target stores/locales and nonnegative versions are required.");
        if (SuggestedEditIdentity.RequiresConcreteSelection(
                suggestion,
                expectedFieldHash,
                acceptMatchingSibling))
            return ErrorResult(
                HttpStatusCode.Conflict,
                "Select a concrete target version and capture its revision before applying or rebasing an all-version suggestion. This endpoint cannot perform that selection.");

        // Reuses the page already resolved for a stored edit.
        var mainItem = suggestionMainItem ?? GetMainItemFromSuggestion(suggestion);
        if (mainItem == null)
            return ErrorResult(HttpStatusCode.NotFound, "Main item not found.");

        if (suggestion.Id == Guid.Empty)
            suggestion.Id = Guid.NewGuid();
        if (suggestion.Created == default)
            suggestion.Created = DateTime.UtcNow;
        // The author comes from the stored edit, or for a new edit from the session user, never
        // from the request.
        if (existingSuggestedEdit != null)
        {
            suggestion.Author = existingSuggestedEdit.Author;
            suggestion.AuthorDisplayName = existingSuggestedEdit.AuthorDisplayName;
            suggestion.Created = existingSuggestedEdit.Created;
        }
        else
        {
            suggestion.Author = currentUser.Name;
            suggestion.AuthorDisplayName = currentUser.FullName;
        }

        // A missing target is refused with the same 403 as an unreadable one.
        ContractRow item = GetTargetItem(suggestion);
        if (item == null || !HasScopedReadAccess(mainItem) || !HasScopedReadAccess(item))
            return ErrorResult(HttpStatusCode.Forbidden, "Suggestion page and target must both be readable.");

        // #251 refuses the write before it happens. The suggestion extension
        // writes through a server-wide backend, so the account is its own to
        // carry: a reviewer who cannot save the target by hand cannot be handed
        // the save through this form, and nobody else's name is put on it.
        string refusal = AcceptRefusal(ContentExtensions(), existingSuggestedEdit, suggestion, AmbientActing());
        if (refusal != null)
            return ErrorResult(HttpStatusCode.Forbidden, refusal);

        // Spellings are compared only when a hash is supplied or matching-sibling acceptance is
        // requested; only then does the live field carry a native value and a reference resolver.
        SuggestedEditLiveField liveField = await ReadLiveFieldAsync(
            ContractRowReads.Stores,
            item,
            suggestion.FieldId,
            acceptMatchingSibling || !string.IsNullOrWhiteSpace(expectedFieldHash));
        string liveFieldValue = liveField.Value;
        // Matching-sibling acceptance needs a stored pending edit, a requested "applied" status
        // and a field hash; otherwise the client gets a 409 with the stored edit and live value.
        if (acceptMatchingSibling)
        {
            if (existingSuggestedEdit == null ||
                !string.Equals(existingSuggestedEdit.Status, "pending", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(suggestion.Status, "applied", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(expectedFieldHash))
            {
                return ConflictResult(new
                {
                    message = "A guarded pending suggestion is required for matching-sibling acceptance.",
                    suggestedEdit = existingSuggestedEdit,
                    currentFieldValue = liveFieldValue
                });
            }

            // The page's suggestions are fetched without a review id and checked against the live
            // field.
            List<SuggestedEdit> pageSuggestions = await _suggestedEditsService.GetSuggestedEditsByMainItemAsync(
                mainItem.StoreId,
                mainItem.ItemId,
                mainItem.Locale,
                mainItem.Version);
            if (!SuggestedEditConcurrencyPolicy.HasMatchingSiblingAtFieldValue(
                    existingSuggestedEdit,
                    pageSuggestions,
                    liveField))
            {
                return ConflictResult(new
                {
                    message = "The live field was not advanced by a matching sibling suggestion.",
                    suggestedEdit = existingSuggestedEdit,
                    currentFieldValue = liveFieldValue
                });
            }
        }

        // Evaluate compares stored and requested status, the stored Updated stamp with
        // expectedUpdated, and the hash with the live field; a refusal returns 409 with material
        // for a retry.
        SuggestedEditConcurrencyDecision concurrency = SuggestedEditConcurrencyPolicy.Evaluate(
            existingSuggestedEdit?.Status,
            suggestion.Status,
            existingSuggestedEdit?.Updated,
            expectedUpdated,
            expectedFieldHash,
            liveField);
        if (!concurrency.Allowed)
        {
            return ConflictResult(new
            {
                message = concurrency.Reason,
                suggestedEdit = existingSuggestedEdit,
                currentFieldValue = liveFieldValue
            });
        }

        // Stamped only after the concurrency check, so a refused save changes nothing here.
        suggestion.Updated = DateTime.UtcNow;
        suggestion.UpdatedBy = currentUser.Name ?? "unknown";
        suggestion.ItemName = item?.Name;
        suggestion.MainItemName = mainItem.Name;

        // If neither the terminal-update rule nor the rebase applied, updates and blank baselines
        // take the live value. A new edit's OldValue "a  b" against live "a b" becomes "a b",
        // while "a" against live "b" is kept.
        bool terminalDecisionUpdate = SuggestedEditConcurrencyPolicy.PreservePatchValuesForTerminalUpdate(
            existingSuggestedEdit,
            suggestion);
        bool pendingBaselineRebaseApplied = SuggestedEditConcurrencyPolicy.ResolvePendingUpdateBaseline(
            existingSuggestedEdit,
            suggestion,
            liveField.SpellingForHash(expectedFieldHash) ?? liveFieldValue,
            !string.IsNullOrWhiteSpace(expectedFieldHash));
        if (!terminalDecisionUpdate && !pendingBaselineRebaseApplied)
        {
            // A new suggestion must carry the exact baseline on which its
            // author built the replacement.
            if (existingSuggestedEdit != null ||
                suggestion.OldValue == null ||
                HasEquivalentVisibleText(suggestion.OldValue, liveFieldValue))
            {
                suggestion.OldValue = liveFieldValue;
            }
        }

        if (existingSuggestedEdit == null)
        {
            // A failed create means the id already exists; the current record is returned only if
            // the caller may read it.
            if (!await _suggestedEditsService.TryCreateSuggestedEditAsync(
                    mainItem.StoreId,
                    mainItem.ItemId,
                    mainItem.Locale,
                    mainItem.Version,
                    suggestion))
            {
                SuggestedEdit current = await _suggestedEditsService.GetSuggestedEditByIdAsync(suggestion.Id);
                return ConflictResult(new
                {
                    message = "A suggestion with this id was created concurrently.",
                    suggestedEdit = current != null && CanReadSuggestion(current) ? current : null,
                    currentFieldValue = liveFieldValue
                });
            }
        }
        else if (!await _suggestedEditsService.TryUpdateSuggestedEditAsync(
                     mainItem.StoreId,
                     mainItem.ItemId,
                     mainItem.Locale,
                     mainItem.Version,
                     suggestion,
                     existingSuggestedEdit.Updated,
                     existingSuggestedEdit.Status,
                     currentUserName,
                     canOverrideOwnership))
        {
            SuggestedEdit current = await _suggestedEditsService.GetSuggestedEditByIdAsync(suggestion.Id);
            return ConflictResult(new
            {
                message = "Suggestion changed while the update was being saved.",
                suggestedEdit = current,
                currentFieldValue = liveFieldValue
            });
        }

        // The response carries every server-set field, including Id, Updated and OldValue.
        return JsonResult(suggestion);
    }

    /// <summary>
    /// Returns an empty ordinal value for a null item or stores, an empty field id, a store that
    /// fails to resolve, or a missing field. When spellings are compared, it reads through an
    /// editing view and adds the native value and a resolver tied to the target's store and locale.
    /// </summary>
    internal static async Task<SuggestedEditLiveField> ReadLiveFieldAsync(
        IContentStores stores,
        ContractRow item,
        Guid fieldId,
        bool comparesSpellings)
    {
        if (item == null || stores == null || fieldId == Guid.Empty)
            return SuggestedEditLiveField.Ordinal(string.Empty);

        ContentBackend backend;
        try
        {
            // Any resolve failure is absorbed, so an unreachable store reads as an empty field.
            backend = stores.Resolve(item.StoreId);
        }
        catch (Exception)
        {
            return SuggestedEditLiveField.Ordinal(string.Empty);
        }

        FieldValue value = await ContractGuardReads.FieldOnViewAsync(
            backend,
            item.Stub.Reference,
            fieldId,
            null,
            comparesSpellings
                ? new EditingViewOptions(true, false)
                : null);
        if (value == null)
            return SuggestedEditLiveField.Ordinal(string.Empty);
        if (!comparesSpellings)
        {
            return new SuggestedEditLiveField(
                value.Kind,
                value.CanonicalValue,
                null,
                null);
        }
        // Resolve referenced identities through the immutable target row's
        // store and locale so external, content-store and all-language values
        // compare in their actual store domains.
        string targetStoreId = item.StoreId;
        string targetLocale = item.Locale;
        return new SuggestedEditLiveField(
            value.Kind,
            value.CanonicalValue,
            value.NativeValue,
            reference => ContractRowReads.ReferenceTargetIdIn(targetStoreId, targetLocale, reference));
    }

    /// <summary>
    /// Only a move from a non-applied stored edit to "applied", with a target store and extensions
    /// present, is checked; null means no refusal. A store without the attribution extension also
    /// yields null, and a null subject is sent as Unknown.
    /// </summary>
    internal static string AcceptRefusal(
        IContentExtensions extensions,
        SuggestedEdit existing,
        SuggestedEdit requested,
        Ixrovik.Content.ActingSubject accepting)
    {
        if (existing == null || requested == null ||
            !string.Equals(requested.Status, "applied", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(existing.Status, "applied", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(existing.TargetStore) ||
            extensions == null)
            return null;

        try
        {
            return extensions
                .Of<Ixrovik.Extensions.Attribution.IWriteAttributionExtension>(existing.TargetStore)?
                .WriteRefusalFor(accepting ?? Ixrovik.Content.ActingSubject.Unknown);
        }
        catch (Exception)
        {
            // A failure inside the extension refuses the accept rather than letting it through.
            return "The content store '" + existing.TargetStore +
                "' could not confirm the account this accept was written as, so the " +
                "suggestion stays as it was.";
        }
    }

    /// <summary>
    /// Gives null when no provider is registered or lookup throws, and AcceptRefusal then returns
    /// null.
    /// </summary>
    private static IContentExtensions ContentExtensions()
    {
        try
        {
            return ServiceLocator.ServiceProvider?.GetService(typeof(IContentExtensions)) as IContentExtensions;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A failed lookup gives null, which AcceptRefusal turns into ActingSubject.Unknown.
    /// </summary>
    private static Ixrovik.Content.ActingSubject AmbientActing()
    {
        try
        {
            return ContentSubjects.DescribeAmbient()?.Acting();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Each whitespace run collapses to one space and the ends are trimmed: "  Hello\n world " and
    /// "Hello world" count as equal.
    /// </summary>
    private static bool HasEquivalentVisibleText(string clientValue, string liveFieldValue)
    {
        if (string.Equals(clientValue, liveFieldValue, StringComparison.Ordinal))
            return true;

        string client = Regex.Replace(clientValue ?? string.Empty, "\\s+", " ").Trim();
        string live = Regex.Replace(liveFieldValue ?? string.Empty, "\\s+", " ").Trim();
        return string.Equals(client, live, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gets a specific suggested edit by ID.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult> Get(Guid id)
    {
        // A missing id gives 404 before the access check; an existing but unreadable one gives
        // 403.
        if (!IsAuthorized())
            return new HttpUnauthorizedResult();

        var suggestion = await _suggestedEditsService.GetSuggestedEditByIdAsync(id);
        if (suggestion == null)
            return HttpNotFound();

        if (!CanReadSuggestion(suggestion))
            return ErrorResult(HttpStatusCode.Forbidden, "You do not have access to this suggested edit.");

        return JsonResult(suggestion);
    }

    /// <summary>
    /// Deletes a suggested edit.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> Delete(Guid id)
    {
        // Legacy records give 409, and the target's readability is checked before a missing page
        // gives 404. Deleting needs page write access or authorship, and the response is 200 once
        // the service call returns.
        if (!IsAuthorized())
            return new HttpUnauthorizedResult();

        var suggestion = await _suggestedEditsService.GetSuggestedEditByIdAsync(id);
        if (suggestion == null)
            return HttpNotFound();

        if (!SuggestedEditIdentity.IsQualified(suggestion))
            return ErrorResult(HttpStatusCode.Conflict, "Unresolved legacy suggestions are read-only audit records.");
        var item = GetMainItemFromSuggestion(suggestion);
        var target = GetTargetItem(suggestion);

        if (target == null || !HasScopedReadAccess(target))
            return ErrorResult(HttpStatusCode.Forbidden, "Suggestion target is not readable.");

        User currentUser = _sessions.GetUser();
        if (item == null)
            return ErrorResult(HttpStatusCode.NotFound, "Main item not found.");

        bool isOwner = IsSuggestionAuthor(suggestion, currentUser?.Name ?? GetCurrentUserName());
        if (!HasScopedWriteAccess(item) && !isOwner)
            return ErrorResult(HttpStatusCode.Forbidden, "You can only delete your own suggestions.");

        await _suggestedEditsService.DeleteSuggestedEditAsync(
            item.StoreId,
            item.ItemId,
            item.Locale,
            item.Version,
            id);
        return new HttpStatusCodeResult(HttpStatusCode.OK);
    }

    /// <summary>
    /// Resolves the page identity; null when it cannot be resolved.
    /// </summary>
    private ContractRow GetMainItemFromSuggestion(SuggestedEdit suggestion)
    {
        return SuggestedEditIdentity.Resolve(
            suggestion.MainItemStore,
            suggestion.MainItemId,
            suggestion.MainItemLanguage,
            suggestion.MainItemVersion);
    }

    /// <summary>
    /// Resolves the target identity from TargetStore, ItemId, ItemLanguage and ItemVersion.
    /// </summary>
    private ContractRow GetTargetItem(SuggestedEdit suggestion)
    {
        return SuggestedEditIdentity.Resolve(
            suggestion.TargetStore,
            suggestion.ItemId,
            suggestion.ItemLanguage,
            suggestion.ItemVersion);
    }

    /// <summary>
    /// Legacy records defer to the audit rule. Otherwise page and target must be readable, and the
    /// caller must have page write access or be the author, so Latest, Subtree and Get show other
    /// authors' suggestions only to editors.
    /// </summary>
    private bool CanReadSuggestion(SuggestedEdit suggestion)
    {
        if (!SuggestedEditIdentity.IsQualified(suggestion))
            return SuggestedEditIdentity.CanReadLegacyAudit(
                suggestion,
                GetCurrentUserName(),
                IsAmbientAdministrator());
        var item = GetMainItemFromSuggestion(suggestion);
        var target = GetTargetItem(suggestion);

        if (item == null || target == null)
            return false;
        if (!HasScopedReadAccess(item) || !HasScopedReadAccess(target))
            return false;

        return HasScopedWriteAccess(item) ||
               IsSuggestionAuthor(suggestion, GetCurrentUserName());
    }

    /// <summary>
    /// A null item or blank store is false, administrators pass, and otherwise the version-specific
    /// read check decides, with null counting as false.
    /// </summary>
    private bool HasScopedReadAccess(ContractRow item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.StoreId))
            return false;
        return IsAmbientAdministrator() ||
               (ContractAccess.MayReadAt(item.StoreId, item.ItemId, item.Locale, item.Version).GetValueOrDefault());
    }

    /// <summary>
    /// Same shape as the read check, using MayEdit at the row's version.
    /// </summary>
    private bool HasScopedWriteAccess(ContractRow item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.StoreId))
            return false;
        return IsAmbientAdministrator() ||
               (ContractAccess.MayEdit(item.StoreId, item.ItemId, item.Locale, item.Version).GetValueOrDefault());
    }

    /// <summary>
    /// Author names match case-insensitively, and a blank name on either side never matches.
    /// </summary>
    private static bool IsSuggestionAuthor(SuggestedEdit suggestion, string userName)
    {
        return !string.IsNullOrWhiteSpace(suggestion?.Author) &&
               !string.IsNullOrWhiteSpace(userName) &&
               string.Equals(suggestion.Author, userName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the session user's name and falls back to the ambient subject's, including when the
    /// session lookup throws.
    /// </summary>
    private string GetCurrentUserName()
    {
        try
        {
            return _sessions.GetUser()?.Name ?? ContentSubjects.DescribeAmbient()?.UserName;
        }
        catch
        {
            return ContentSubjects.DescribeAmbient()?.UserName;
        }
    }
}
