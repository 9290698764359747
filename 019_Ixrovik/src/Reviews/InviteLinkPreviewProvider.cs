/*
 * Resolves who is viewing a preview link, but only while the shared preview account is signed in.
 * It reads an assignment GUID from the review-assignment cookie, loads that assignment from
 * ReviewStore, and builds a PreviewContext from the reviewer's email and name. Each of these cases
 * yields null: any other signed-in user, an anonymous request, a missing or non-GUID cookie, an
 * unknown assignment, or a lookup that throws. GetContext is synchronous while the store call is
 * async, so it blocks until the lookup finishes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Sitecore;
using Sitecore.Data.Items;
using Sitecore.Security.Accounts;
using Sitecore.Security.Authentication;
using User = Sitecore.Security.Accounts.User;
using Ixrovik.UrlProviders;

namespace Ixrovik.Reviews
{
    public class InviteLinkPreviewProvider : IPreviewProvider
    {
        private readonly ReviewStore _reviewStore;
        private readonly EditUrlService _editUrlService;

        public InviteLinkPreviewProvider(ReviewStore reviewStore, EditUrlService editUrlService)
        {
            _reviewStore = reviewStore;
            _editUrlService = editUrlService;
        }
        public PreviewContext GetContext()
        {
            // A signed-in user other than the preview account gets null straight away; anonymous
            // requests skip the block below and end at the final null.
            if (Sitecore.Context.User != null && Sitecore.Context.User.IsAuthenticated && Sitecore.Context.User.Name != PreviewUserHelper.PreviewUserName)
                return null;

            // Read assignment ID from cookie
            if (Sitecore.Context.User != null && Sitecore.Context.User.IsAuthenticated && Sitecore.Context.User.Name == PreviewUserHelper.PreviewUserName)
            {
                // Outside a request HttpContext.Current is null; the null-conditional then leaves
                // cookie null and the method returns null.
                var cookie = HttpContext.Current?.Request.Cookies["ixrovik-review-assignment"];
                if (cookie != null && Guid.TryParse(cookie.Value, out var assignmentId))
                {
                    try
                    {
                        // Task.Run moves the async store call onto the thread pool, so blocking on
                        // GetResult here does not wait on the request's synchronization context to
                        // resume it.
                        var assignment = Task.Run(() => _reviewStore.GetAssignmentByIdAsync(assignmentId))
                                             .ConfigureAwait(false)
                                             .GetAwaiter()
                                             .GetResult();
                        if (assignment != null)
                        {
                            // The reviewer email fills both Id and Email, UserName is left null,
                            // and the same email and name are repeated in Properties.
                            return new PreviewContext
                            {
                                User = new PreviewUser
                                {
                                    Id = assignment.ReviewerEmail,
                                    UserName = null,
                                    Email = assignment.ReviewerEmail,
                                    DisplayName = assignment.ReviewerName
                                },
                                Properties = new Dictionary<string, string>
                                {
                                    { "ReviewerEmail", assignment.ReviewerEmail },
                                    { "ReviewerName", assignment.ReviewerName }
                                }
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the lookup is logged with the assignment ID, and the
                        // method then falls through to return null.
                        Sitecore.Diagnostics.Log.Error($"Failed to resolve preview assignment for id {assignmentId}", ex, this);
                    }
                }
            }

            return null;
        }

        public void SendInvitation(Item mainItem, PreviewRecipient recipient)
        {
        }
    }
}
