/*
 * Decides which agent profiles the current caller may use. A caller who is neither a logged-in
 * preview user nor a reviewer with an email in context gets every configured profile. A preview
 * session with no reviewer email gets none. Otherwise the caller gets only the profiles on the
 * reviewer group reached through the signed review-assignment cookie. That lookup goes from
 * assignment to review to collection to reviewer group, blocking on each async store call, and any
 * missing link or exception grants no profiles rather than all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Ixrovik.Content;
using Ixrovik.Reviews;
using Ixrovik.Services;


namespace Ixrovik.Ai
{
  public class DefaultAgentProfileProvider : IAgentProfileProvider
  {
    private readonly ReviewAccessService _reviewAccessService;
    private readonly ReviewStore _reviewStore;
    private readonly ItemCollectionStore _collectionStore;
    private readonly ReviewerSettingsService _reviewerSettingsService;

    public DefaultAgentProfileProvider(
      ReviewAccessService reviewAccessService,
      ReviewStore reviewStore,
      ItemCollectionStore collectionStore,
      ReviewerSettingsService reviewerSettingsService
    )
    {
      // All four collaborators are required, so a null one fails construction at once instead of
      // failing at the first profile lookup.
      _reviewAccessService = reviewAccessService ?? throw new ArgumentNullException(nameof(reviewAccessService));
      _reviewStore = reviewStore ?? throw new ArgumentNullException(nameof(reviewStore));
      _collectionStore = collectionStore ?? throw new ArgumentNullException(nameof(collectionStore));
      _reviewerSettingsService = reviewerSettingsService ?? throw new ArgumentNullException(nameof(reviewerSettingsService));
    }

    public IEnumerable<AgentProfile> GetProfiles(Operations.ItemDescriptor contextItem = null)
    {
      IList<AgentProfile> allProfiles = AiHelper.GetAgentProfiles();

      var reviewerEmail = _reviewAccessService.GetReviewerEmailFromContext();

      // Not in preview mode and no reviewer email - return all profiles
      if (!PreviewUserHelper.IsPreviewUserLoggedIn() && string.IsNullOrEmpty(reviewerEmail))
      {
        return allProfiles;
      }

      // Reviewers must have a verified email in context. Do not derive profiles from cookie/session alone.
      if (string.IsNullOrEmpty(reviewerEmail))
      {
        return Enumerable.Empty<AgentProfile>();
      }

      // A null or empty set denies every profile, so on the reviewer path a failure narrows access
      // to nothing instead of widening it to all.
      var allowedProfileIds = GetAllowedProfileIdsFromReviewSettings();
      if (allowedProfileIds == null || !allowedProfileIds.Any())
      {
        return Enumerable.Empty<AgentProfile>();
      }

      // The filter is lazy and runs when the caller enumerates it, keeping AiHelper's order.
      // Profiles whose Id is not in the allowed set are dropped.
      return allProfiles.Where(p => allowedProfileIds.Contains(p.Id));
    }

    /// <summary>
    /// Returns the profile ids a reviewer may use, or null to deny. The cookie must validate, its
    /// assignment must exist and belong to the signed review, the review must exist, and its
    /// collection must hold at least one item.
    /// </summary>
    private HashSet<Guid> GetAllowedProfileIdsFromReviewSettings()
    {
      Guid? assignmentId = null;
      Review review = null;

      try
      {
        var assignmentCookie = HttpContext.Current?.Request.Cookies["ixrovik-review-assignment"];
        if (assignmentCookie != null &&
            ReviewUnlockCookieHelper.TryValidateAssignmentCookie(assignmentCookie.Value, out var signedAssignment))
        {
          assignmentId = signedAssignment.AssignmentId;
          // Task.Run runs the async store call on the thread pool and the result is then taken
          // synchronously. This pattern keeps the awaited continuation off the caller's
          // synchronization context.
          var assignment = Task.Run(() => _reviewStore.GetAssignmentByIdAsync(assignmentId.Value)).ConfigureAwait(false).GetAwaiter().GetResult();
          if (assignment == null)
          {
            return null;
          }

          // A valid cookie is not enough on its own: the stored assignment must point at the
          // review the cookie signed, otherwise the request is logged and denied.
          if (assignment.ReviewId != signedAssignment.ReviewId)
          {
            TraceLogResolver.Resolve().Warn<DefaultAgentProfileProvider>(
              $"DefaultAgentProfileProvider: Assignment {assignment.AssignmentId} does not match signed review {signedAssignment.ReviewId}.");
            return null;
          }

          review = Task.Run(() => _reviewStore.GetReviewAsync(assignment.ReviewId)).ConfigureAwait(false).GetAwaiter().GetResult();
          if (review == null)
          {
            return null;
          }

          var collectionItems = Task.Run(() => _collectionStore.GetCollectionItemsAsync(review.CollectionId)).ConfigureAwait(false).GetAwaiter().GetResult();
          var collectionItemsList = collectionItems?.ToList();
          if (collectionItemsList == null || !collectionItemsList.Any())
          {
            return null;
          }

          // Runs the person prefetch for all collection items to completion before the
          // reviewer-group lookup below.
          Task.Run(() =>
            Content.PersonReadPrefetch.PrefetchStoredAsync(Content.PersonReadPrefetch.NamesOfRecord(collectionItemsList)))
            .ConfigureAwait(false).GetAwaiter().GetResult();

          // Only the first collection item chooses the reviewer group, and a language of "*" is
          // passed as null. For items (storeA, id1, "*") then (storeB, id2, "en"), the group comes
          // from storeA/id1 with no language.
          var firstCollectionItem = collectionItemsList.First();
          var group = _reviewerSettingsService.GetReviewerGroupFor(
            firstCollectionItem.Store,
            firstCollectionItem.ItemId,
            firstCollectionItem.Language == "*" ? null : firstCollectionItem.Language);

          if (group == null)
          {
            return null;
          }

          var reviewAgentProfileIds = group.ReviewAgentProfileIds;
          TraceLogResolver.Resolve().Debug<DefaultAgentProfileProvider>(
            $"DefaultAgentProfileProvider: Reviewer group '{group.Key}' found. Review Agent Profiles contains {reviewAgentProfileIds?.Count ?? 0} profile IDs.");

          // A group with no review agent profiles denies access rather than falling back to all
          // profiles.
          if (reviewAgentProfileIds == null || !reviewAgentProfileIds.Any())
          {
            TraceLogResolver.Resolve().Debug<DefaultAgentProfileProvider>(
              $"DefaultAgentProfileProvider: No profiles configured on reviewer group '{group.Key}'. Denying profile access.");
            return null;
          }

          var allowedProfileIds = new HashSet<Guid>(reviewAgentProfileIds);
          TraceLogResolver.Resolve().Debug<DefaultAgentProfileProvider>(
            $"DefaultAgentProfileProvider: Filtering to {allowedProfileIds.Count} allowed profile(s): {string.Join(", ", allowedProfileIds)}");
          return allowedProfileIds.Count > 0 ? allowedProfileIds : null;
        }

        TraceLogResolver.Resolve().Debug<DefaultAgentProfileProvider>("DefaultAgentProfileProvider: No review assignment cookie found.");
        return null;
      }
      catch (Exception ex)
      {
        // Any exception, from cookie validation or from the blocking store calls, is logged with
        // whatever assignment, review and collection ids were reached, and it denies access.
        TraceLogResolver.Resolve().Error<DefaultAgentProfileProvider>(
          $"DefaultAgentProfileProvider: Failed to get allowed agent profiles from review settings. AssignmentId: {assignmentId}, ReviewId: {review?.ReviewId}, CollectionId: {review?.CollectionId}",
          ex);
        return null;
      }
    }
  }
}
