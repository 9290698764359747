/*
 * Finds users for a search box by merging Membership name and email lookups per pattern, an
 * optional UserDirectoryStore search and an exact account lookup, keeping the first entry seen per
 * user name. The merged set is filtered so every query token matches. It is then ranked with
 * display-name and user-name prefix matches first and cut to the limit. Users seen in Membership,
 * resolved by name or signed in are upserted into the directory store in the background, throttled
 * per user name through a static map shared by all instances in the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Security;
using Ixrovik.Security;

namespace Ixrovik.Users
{
    public class UserSearchService : IUserSearchService
    {
        public const string DisabledSettingName = "Ixrovik.UserDirectory.Disabled";

        // De-dupes the fire-and-forget profile upserts on the search hot path:
        // a user is refreshed at most once per throttle window per process.
        // In-memory only.
        private static readonly TimeSpan UpsertThrottle = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Keys compare ignoring case, so "Ann" and "ann" share one throttle window.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> LastUpsertUtc =
            new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private readonly UserDirectoryStore _directoryStore;

        public UserSearchService(UserDirectoryStore directoryStore = null)
        {
            _directoryStore = directoryStore;
        }

        public static bool DirectoryDisabled => UserDirectorySettings.DirectoryDisabled;

        /// <summary>
        /// A service built without a store, or with the disabled setting on, never searches or
        /// upserts the directory.
        /// </summary>
        private bool DirectoryEnabled => _directoryStore != null && !DirectoryDisabled;

        public async Task<List<UserSearchResult>> SearchAsync(string query, int limit = 20)
        {
            // Limit is clamped to 1..50, so 0 becomes 1 and 200 becomes 50. With the default 20,
            // each pattern asks Membership for up to 60 users by name and 40 by email.
            limit = Math.Max(1, Math.Min(limit, 50));
            var searchTerm = (query ?? string.Empty).Trim();
            var normalizedSearchTerm = searchTerm.ToLowerInvariant();

            // results keeps the first entry per user name from any source; seenProfiles holds only
            // Membership users and feeds the background upsert.
            var results = new Dictionary<string, UserSearchResult>(StringComparer.OrdinalIgnoreCase);
            var seenProfiles = new Dictionary<string, UserSearchResult>(StringComparer.OrdinalIgnoreCase);

            // A one-character term returns an empty list here because nothing has been collected
            // yet; a blank term carries on and searches with the "*" pattern.
            if (normalizedSearchTerm.Length < 2 && !string.IsNullOrWhiteSpace(normalizedSearchTerm))
            {
                return results.Values
                    .OrderBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .Take(limit)
                    .ToList();
            }

            // Sources run in this order and RecordUser keeps the first entry, so Membership data
            // wins over directory data, which wins over the exact account lookup.
            foreach (var searchPattern in UserSearchMatching.BuildSearchPatterns(searchTerm))
            {
                try
                {
                    int totalRecords;
                    // Each lookup swallows its own failure, so one failing call stops neither the
                    // other lookup nor later patterns.
                    Membership.FindUsersByName(searchPattern, 0, limit * 3, out totalRecords)
                        .Cast<MembershipUser>()
                        .ToList()
                        .ForEach(membershipUser => RecordMembershipUser(membershipUser, results, seenProfiles, searchTerm));
                }
                catch
                {
                    // Membership lookup is best effort.
                }

                try
                {
                    int totalRecords;
                    Membership.FindUsersByEmail(searchPattern, 0, limit * 2, out totalRecords)
                        .Cast<MembershipUser>()
                        .ToList()
                        .ForEach(membershipUser => RecordMembershipUser(membershipUser, results, seenProfiles, searchTerm));
                }
                catch
                {
                    // Membership lookup is best effort.
                }
            }

            if (DirectoryEnabled && !string.IsNullOrWhiteSpace(searchTerm))
            {
                try
                {
                    var directoryMatches = await _directoryStore
                        .SearchAsync(UserSearchMatching.Tokenize(searchTerm), limit)
                        .ConfigureAwait(false);
                    foreach (var match in directoryMatches)
                    {
                        if (match != null)
                        {
                            RecordUser(match.UserName, match.DisplayName, match.Email, results, searchTerm);
                        }
                    }
                }
                catch
                {
                    // Directory lookup is best effort; membership remains usable.
                }
            }

            // The whole trimmed term is also tried as an exact account name, so an account only
            // reachable by its full name still appears.
            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                try
                {
                    if (ContentSubjects.ExistsAccount(searchTerm))
                    {
                        var wellKnownAccount = ContentSubjects.DescribeAccount(searchTerm);
                        if (wellKnownAccount != null)
                        {
                            RecordUser(
                                wellKnownAccount.UserName,
                                wellKnownAccount.DisplayName,
                                null,
                                results,
                                searchTerm);
                        }
                    }
                }
                catch
                {
                    // Exact account lookup is best effort and must not fail search.
                }
            }

            // Filtering applies all tokens again, so a user pulled in by "ann" alone is dropped
            // for "ann lee" unless "lee" also appears; a blank term keeps everyone. For "ann",
            // display name "Anna" ranks first, then user name "ann1", then alphabetical order.
            var finalResults = results.Values
                .Where(u => UserSearchMatching.Matches(u.UserName, u.DisplayName, u.Email, normalizedSearchTerm))
                .OrderBy(u => UserSearchMatching.StartsWith(u.DisplayName, normalizedSearchTerm) ? 0 : 1)
                .ThenBy(u => UserSearchMatching.StartsWith(u.UserName, normalizedSearchTerm) ? 0 : 1)
                .ThenBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(u => u.UserName, StringComparer.OrdinalIgnoreCase)
                .Take(limit)
                .ToList();

            // Upsert covers every Membership user seen, including those filtered out or cut by the
            // limit, and runs without delaying the returned list.
            UpsertSeenUsers(seenProfiles.Values);
            return finalResults;
        }

        /// <summary>
        /// Returns null for a blank name, for a missing account when requireExists is true, or on
        /// any exception. Otherwise a blank display name falls back to the user name and a blank
        /// email becomes null.
        /// </summary>
        public UserSearchResult ResolveUser(string userName, bool requireExists = true)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }

            try
            {
                if (requireExists && !ContentSubjects.ExistsAccount(userName))
                {
                    return null;
                }

                var wellKnownAccount = ContentSubjects.DescribeAccount(userName);
                if (wellKnownAccount == null)
                {
                    return null;
                }

                var displayName = wellKnownAccount.DisplayName;
                var email = wellKnownAccount.Email;
                UpsertSeenUser(wellKnownAccount.UserName, displayName, email);
                return new UserSearchResult
                {
                    UserName = wellKnownAccount.UserName,
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? wellKnownAccount.UserName : displayName,
                    Email = string.IsNullOrWhiteSpace(email) ? null : email,
                };
            }
            catch
            {
                return null;
            }
        }

        public void RecordCurrentUser()
        {
            if (!DirectoryEnabled)
            {
                return;
            }

            try
            {
                // Only an authenticated ambient account is recorded, and that write is throttled
                // like the others.
                var ambient = AmbientAccounts.Current;
                if (ambient == null || !ambient.IsAuthenticated)
                {
                    return;
                }

                UpsertSeenUser(ambient.UserName, ambient.DisplayName, ambient.Email);
            }
            catch
            {
                // Recording the current user is best effort.
            }
        }

        private void UpsertSeenUsers(IEnumerable<UserSearchResult> users)
        {
            if (!DirectoryEnabled)
            {
                return;
            }

            // MarkUpsertDue stamps each user while filtering, before any write, and ToList fixes
            // the batch and all stamps at once.
            var due = users
                .Where(u => u != null && !string.IsNullOrWhiteSpace(u.UserName) && MarkUpsertDue(u.UserName))
                .ToList();
            if (due.Count == 0)
            {
                return;
            }

            // The background loop stops at the first failed upsert; the remaining users were
            // already stamped, so they are not tried again until their 30-minute window passes.
            _ = Task.Run(async () =>
            {
                foreach (var user in due)
                {
                    try
                    {
                        await _directoryStore
                            .UpsertAsync(user.UserName, user.DisplayName, user.Email)
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                        return;
                    }
                }
            });
        }

        private void UpsertSeenUser(string userName, string fullName, string email)
        {
            if (!DirectoryEnabled || string.IsNullOrWhiteSpace(userName) || !MarkUpsertDue(userName))
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await _directoryStore.UpsertAsync(userName, fullName, email).ConfigureAwait(false);
                }
                catch
                {
                    // Directory maintenance is best effort.
                }
            });
        }

        /// <summary>
        /// Returns false when the last stamp is under 30 minutes old, otherwise stamps now and
        /// returns true. With a stamp at minute 0, a call at minute 20 returns false and one at
        /// minute 31 returns true.
        /// </summary>
        private static bool MarkUpsertDue(string userName)
        {
            var now = DateTime.UtcNow;
            DateTime lastUpsertUtc;
            if (LastUpsertUtc.TryGetValue(userName, out lastUpsertUtc) && now - lastUpsertUtc < UpsertThrottle)
            {
                return false;
            }

            LastUpsertUtc[userName] = now;
            return true;
        }

        private void RecordMembershipUser(MembershipUser membershipUser, Dictionary<string, UserSearchResult> results, Dictionary<string, UserSearchResult> seenProfiles, string searchTerm)
        {
            if (membershipUser == null)
            {
                return;
            }

            var userName = membershipUser.UserName;
            if (string.IsNullOrWhiteSpace(userName))
            {
                return;
            }

            // Any name containing "anonymous" in any case, such as "AnonymousGuest", is left out
            // of both results and upserts.
            if (userName.IndexOf("anonymous", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            var wellKnownAccount = ContentSubjects.DescribeAccount(userName);
            var displayName = wellKnownAccount?.DisplayName;
            // Only the first sighting is kept for upsert, and its display name may be null, unlike
            // the result entry, which falls back to the user name.
            if (!seenProfiles.ContainsKey(userName))
            {
                seenProfiles[userName] = new UserSearchResult
                {
                    UserName = userName,
                    DisplayName = displayName,
                    Email = membershipUser.Email,
                };
            }

            RecordUser(userName, displayName, membershipUser.Email, results, searchTerm);
        }

        private void RecordUser(string userName, string displayName, string email, Dictionary<string, UserSearchResult> results, string searchTerm)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return;
            }

            // An entry already recorded for this name by an earlier source is kept unchanged.
            if (results.ContainsKey(userName))
            {
                return;
            }

            var resolvedDisplayName = string.IsNullOrWhiteSpace(displayName) ? userName : displayName;
            results[userName] = new UserSearchResult
            {
                UserName = userName,
                DisplayName = resolvedDisplayName,
                Email = string.IsNullOrWhiteSpace(email) ? null : email,
            };
        }
    }
}
