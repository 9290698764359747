/*
 * Supplies the preview identity for a reviewer who came in through an invite link. GetContext acts
 * only when the ambient user is authenticated under a preview user name. It then reads the
 * review-assignment cookie, checks its signature, loads the assignment it names and confirms it
 * belongs to the same review. In that case it builds a preview user from the reviewer's email and
 * name. Every other path returns null.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Services;
using Ixrovik.UrlProviders;
using Ixrovik.Users;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Reviews {
  public sealed class PreviewUser {
    public string Id { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string DisplayName { get; set; }
  }

  public sealed class PreviewContext {
    public PreviewUser User { get; set; }
    public IReadOnlyDictionary<string, string> Properties { get; set; }
  }

  public sealed class PreviewRecipient {
    public string Name { get; set; }
    public string Email { get; set; }
    public string UserName { get; set; }
  }

  public class InviteLinkPreviewProvider : IPreviewProvider {
    private readonly ReviewStore _reviewStore;
    private readonly EditUrlService _editUrlService;

    public InviteLinkPreviewProvider(ReviewStore reviewStore, EditUrlService editUrlService) {
      _reviewStore = reviewStore;
      _editUrlService = editUrlService;
    }

    /// <summary>
    /// Each access asks RegisteredUserContext.Require again instead of caching the user.
    /// </summary>
    private static IUserContext AmbientUser => RegisteredUserContext.Require();

    public PreviewContext GetContext() {
      var user = AmbientUser;
      // An authenticated non-preview user gets null here; an anonymous user fails the next check
      // as well and also ends with null.
      if (user.IsAuthenticated && !PreviewUserHelper.IsPreviewUserName(user.UserName)) {
        return null;
      }

      if (user.IsAuthenticated && PreviewUserHelper.IsPreviewUserName(user.UserName)) {
        var cookie = HttpContext.Current?.Request.Cookies["ixrovik-review-assignment"];
        // The cookie counts only once TryValidateAssignmentCookie accepts it and produces the
        // signed assignment and review ids.
        if (cookie != null && ReviewUnlockCookieHelper.TryValidateAssignmentCookie(cookie.Value, out var signedCookie)) {
          try {
            // The async store call runs on a thread-pool thread and GetResult blocks this
            // synchronous method until it finishes, rethrowing any failure into the catch below.
            var assignment = System.Threading.Tasks.Task.Run(() =>
              _reviewStore.GetAssignmentByIdAsync(signedCookie.AssignmentId)).ConfigureAwait(false).GetAwaiter().GetResult();
            // An assignment from a different review than the cookie names is ignored, leaving the
            // result null.
            if (assignment != null && assignment.ReviewId == signedCookie.ReviewId) {
              // The reviewer's email serves as both Id and Email, and UserName stays null.
              return new PreviewContext {
                User = new PreviewUser {
                  Id = assignment.ReviewerEmail,
                  UserName = null,
                  Email = assignment.ReviewerEmail,
                  DisplayName = assignment.ReviewerName
                },
                Properties = new Dictionary<string, string> {
                  ["ReviewerEmail"] = assignment.ReviewerEmail,
                  ["ReviewerName"] = assignment.ReviewerName
                }
              };
            }
          } catch (Exception ex) {
            // A failed lookup is logged with the assignment id and then falls through to null.
            TraceLogResolver.Resolve().Error<InviteLinkPreviewProvider>($"Failed to resolve preview assignment for id {signedCookie.AssignmentId}", ex);
          }
        }
      }
      return null;
    }

    public void SendInvitation(ContentItemDescriptor mainItem, PreviewRecipient recipient) { }
  }
}
