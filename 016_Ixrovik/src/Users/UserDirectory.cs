using System;
using System.Collections.Generic;
using Ixrovik.Services;

namespace Ixrovik.Users
{
    /// <summary>
    /// A user as the user-view host sees it: the platform account with its role memberships and
    /// administration state.
    /// </summary>
    public sealed class UserDirectoryEntry
    {
        /// <param name="subjectId">The platform account's stable user GUID; required.</param>
        /// <param name="userName">The account's user name; required.</param>
        /// <param name="displayName">The account's display name, or the user name when absent.</param>
        /// <param name="email">The account's email, or empty when there is none.</param>
        /// <param name="isAdministrator">Whether the account holds administration.</param>
        /// <param name="isDisabled">Whether the account is disabled.</param>
        /// <param name="isLimitedPreviewUser">Whether the account is limited to content review.</param>
        /// <param name="roleNames">The names of the roles the account belongs to; null is empty.</param>
        public UserDirectoryEntry(
            string subjectId,
            string userName,
            string displayName,
            string email,
            bool isAdministrator,
            bool isDisabled,
            bool isLimitedPreviewUser,
            IReadOnlyList<string> roleNames)
        {
            // Subject id and user name are the only required fields; empty strings are still
            // accepted.
            SubjectId = subjectId ?? throw new ArgumentNullException(nameof(subjectId));
            UserName = userName ?? throw new ArgumentNullException(nameof(userName));
            // A null display name falls back to the user name, so DisplayName is never null.
            DisplayName = displayName ?? userName;
            Email = email ?? string.Empty;
            IsAdministrator = isAdministrator;
            IsDisabled = isDisabled;
            IsLimitedPreviewUser = isLimitedPreviewUser;
            // The caller's list is kept as given, not copied.
            RoleNames = roleNames ?? Array.Empty<string>();
        }

        /// <summary>The platform account's stable user GUID.</summary>
        public string SubjectId { get; }

        /// <summary>The account's user name.</summary>
        public string UserName { get; }

        /// <summary>The account's display name.</summary>
        public string DisplayName { get; }

        /// <summary>The account's email, or empty.</summary>
        public string Email { get; }

        /// <summary>Whether the account holds administration.</summary>
        public bool IsAdministrator { get; }

        /// <summary>Whether the account is disabled.</summary>
        public bool IsDisabled { get; }

        /// <summary>Whether the account is limited to content review.</summary>
        public bool IsLimitedPreviewUser { get; }

        /// <summary>The names of the roles the account belongs to; never null.</summary>
        public IReadOnlyList<string> RoleNames { get; }
    }

    /// <summary>One page of the user directory.</summary>
    public sealed class UserDirectoryPage
    {
        /// <param name="users">The page's entries; null is empty.</param>
        /// <param name="total">The filtered total across pages.</param>
        public UserDirectoryPage(IReadOnlyList<UserDirectoryEntry> users, int total)
        {
            // Total is stored as given and is not checked against Users.Count, because it counts
            // the filtered set across all pages.
            Users = users ?? Array.Empty<UserDirectoryEntry>();
            Total = total;
        }

        /// <summary>The page's entries; never null.</summary>
        public IReadOnlyList<UserDirectoryEntry> Users { get; }

        /// <summary>The filtered total across pages.</summary>
        public int Total { get; }
    }

    /// <summary>
    /// The ambient user directory — the single seam between the user-view host and the platform,
    /// which installs its directory at startup.
    /// </summary>
    public static class AmbientUserDirectory
    {
        private static IUserDirectory _current;
        private static ISignInService _signIn;

        /// <summary>The directory the user-view host reads; null until the platform installs one.</summary>
        public static IUserDirectory Current
        {
            get => System.Threading.Volatile.Read(ref _current);
        }

        /// <summary>The platform sign-in authority; null until the platform installs one.</summary>
        public static ISignInService SignIn => System.Threading.Volatile.Read(ref _signIn);

        /// <summary>
        /// Installs the platform directory and sign-in authority.
        /// </summary>
        /// <param name="directory">The provider-backed directory; required.</param>
        /// <param name="signIn">The provider-backed sign-in authority; required.</param>
        public static void Initialize(IUserDirectory directory, ISignInService signIn)
        {
            // Both arguments are checked before either field is written, so a failed call leaves
            // the previous installation intact.
            if (directory == null) throw new ArgumentNullException(nameof(directory));
            if (signIn == null) throw new ArgumentNullException(nameof(signIn));
            // The two writes are separate, so a concurrent reader can briefly see the new
            // directory alongside the old sign-in authority.
            System.Threading.Volatile.Write(ref _current, directory);
            System.Threading.Volatile.Write(ref _signIn, signIn);
        }

        /// <summary>
        /// Removes the installed directory and sign-in authority.
        /// </summary>
        public static void Reset()
        {
            // After Reset both properties read null; readers must handle that just as they do
            // before Initialize.
            System.Threading.Volatile.Write(ref _current, null);
            System.Threading.Volatile.Write(ref _signIn, null);
        }
    }
}
