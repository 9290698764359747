/*
 * Signs a reviewer in as the guest account for one assignment and reports whether the current
 * ambient user is a preview identity. Login runs get-or-create and then sign-in, retrying the pair
 * when SQL Server error 1205 (deadlock victim) appears anywhere in the exception chain. The guest
 * account service comes from the service locator when registered, otherwise from the
 * directory-backed singleton.
 */
using System;
using System.Linq;
using System.Threading;

namespace Ixrovik.Reviews
{
    public static class PreviewUserHelper
    {
        public const string PreviewUserName = "Preview_Links";

        /// <summary>
        /// Evaluated on each access, so a null provider or a missing registration falls back to the
        /// directory singleton at that moment.
        /// </summary>
        private static IReviewGuestAccounts GuestAccounts =>
            Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IReviewGuestAccounts))
                as IReviewGuestAccounts ?? DirectoryReviewGuestAccounts.Instance;

        public static bool IsPreviewUserLoggedIn()
        {
            var currentUser = Ixrovik.Users.AmbientAccounts.Current;
            return currentUser != null && currentUser.IsAuthenticated && IsPreviewUserName(currentUser.UserName);
        }

        public static bool IsPreviewUserName(string userName)
        {
            return ReviewGuestRefusal.IsPreviewIdentityName(userName);
        }

        public static void LoginPreviewUser(Guid assignmentId, string displayName, string email)
        {
            const int maxAttempts = 4;
            // Four attempts at most, sleeping 150, 300, then 450 ms between them; the filter is
            // false on the last attempt, so its exception propagates, and any non-deadlock
            // exception propagates at once.
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    LoginPreviewUserCore(assignmentId, displayName, email);
                    return;
                }
                catch (Exception ex) when (attempt < maxAttempts && IsDeadlockException(ex))
                {
                    Thread.Sleep(150 * attempt);
                }
            }
        }

        private static void LoginPreviewUserCore(Guid assignmentId, string displayName, string email)
        {
            // Read once so that GetOrCreate and SignIn use the same implementation.
            var guestAccounts = GuestAccounts;
            var userName = guestAccounts.GetOrCreate(assignmentId, displayName, email);
            guestAccounts.SignIn(userName);
        }

        private static bool IsDeadlockException(Exception ex)
        {
            // Walks inner exceptions as well, since the SqlException can arrive wrapped; any
            // single deadlock error in the collection is enough.
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is System.Data.SqlClient.SqlException sqlException
                    && sqlException.Errors.Cast<System.Data.SqlClient.SqlError>().Any(error => error.Number == 1205))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
