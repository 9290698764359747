/*
 * Finds the one enabled, non-preview directory account with a given email address and returns its
 * user name. Null is returned when there is no ambient directory, when two different accounts
 * share the address, or when the directory throws.
 */
using System;
using Ixrovik.Users;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// A person who could be assigned a review.
    /// </summary>
    internal class Reviewer
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }

    internal static class ReviewerAccounts
    {
        internal static async System.Threading.Tasks.Task<string> FindByEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;
            var wanted = email.Trim().ToLowerInvariant();

            if (AmbientUserDirectory.Current is { } directory)
                return await FindDirectoryAccountAsync(directory, wanted).ConfigureAwait(false);
            return null;
        }

        private static async System.Threading.Tasks.Task<string> FindDirectoryAccountAsync(IUserDirectory directory, string email)
        {
            try
            {
                string found = null;
                for (var pageIndex = 0;; pageIndex++)
                {
                    var page = await directory.FindUsersAsync(null, email, pageIndex, 100, default).ConfigureAwait(false);
                    foreach (var entry in page.Users)
                    {
                        if (entry is null || entry.IsDisabled || entry.IsLimitedPreviewUser || PreviewUserHelper.IsPreviewUserName(entry.UserName)
                            || !string.Equals(entry.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // The same user name appearing on two entries is tolerated, but a second
                        // distinct name makes the address ambiguous.
                        if (found is not null && !string.Equals(found, entry.UserName, StringComparison.OrdinalIgnoreCase))
                            return null;
                        found = entry.UserName;
                    }
                    // Stops on an empty page or once the pages read cover Total; with a Total of
                    // 250, the loop ends after page 2 because 3 * 100 >= 250.
                    if (page.Users.Count == 0 || (pageIndex + 1) * 100 >= page.Total)
                        return found;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
