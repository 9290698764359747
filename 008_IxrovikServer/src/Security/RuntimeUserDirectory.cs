/*
 * Adapts RuntimeUserStore to the IUserDirectory interface. Lookups, paging, credential checks and
 * user creation go to the store, and their records come back as UserDirectoryEntry values through
 * ToEntry. Role and profile changes also pass the acting account's subject id, taken from the
 * optional RuntimeUserContext. Subject ids are strings at this boundary and Guids in the store, so
 * they are parsed here. The cancellation token reaches the store only for authentication, deletion
 * and role queries or creation; the other methods do not pass it on.
 */
using System.Linq;
using Ixrovik.Users;

namespace Ixrovik.Server.Security
{
    /// <summary>Exposes the durable runtime users through Ixrovik's stable user-directory abstraction.</summary>
    internal sealed class RuntimeUserDirectory : IUserDirectory
    {
        private readonly RuntimeUserStore _users;
        /// <summary>
        /// Optional; when absent, ActorSubjectId is null and role and profile changes reach the
        /// store with no acting subject.
        /// </summary>
        private readonly RuntimeUserContext _actor;

        public RuntimeUserDirectory(RuntimeUserStore users, RuntimeUserContext actor = null)
        {
            _users = users ?? throw new System.ArgumentNullException(nameof(users));
            _actor = actor;
        }

        /// <summary>
        /// Re-parsed on every access; a missing context, a null id, or a string that is not a Guid
        /// all give null instead of throwing.
        /// </summary>
        private System.Guid? ActorSubjectId =>
            System.Guid.TryParse(_actor?.SubjectId, out var subjectId) ? subjectId : null;

        public async System.Threading.Tasks.Task<UserDirectoryEntry> FindByNameAsync(string userName, System.Threading.CancellationToken cancellationToken = default)
            => ToEntry(await _users.FindByUserNameAsync(userName).ConfigureAwait(false));

        /// <summary>
        /// A subject id that is not a Guid returns null without querying the store, the same result
        /// as an unknown user.
        /// </summary>
        public async System.Threading.Tasks.Task<UserDirectoryEntry> FindBySubjectIdAsync(string subjectId, System.Threading.CancellationToken cancellationToken = default)
            => System.Guid.TryParse(subjectId, out var stableSubjectId)
                ? ToEntry(await _users.FindBySubjectIdAsync(stableSubjectId).ConfigureAwait(false))
                : null;

        public async System.Threading.Tasks.Task<UserDirectoryPage> FindUsersAsync(string name, string email, int pageIndex, int pageSize, System.Threading.CancellationToken cancellationToken = default)
        {
            (System.Collections.Generic.IReadOnlyList<RuntimeUserRecord> users, int total) =
                await _users.FindUsersAsync(name, email, pageIndex, pageSize).ConfigureAwait(false);
            // The total is the store's count, passed through unchanged beside the mapped entries
            // of this page.
            return new UserDirectoryPage(users.Select(ToEntry).ToArray(), total);
        }

        /// <summary>
        /// Only whether the store returns a record matters; the authenticated record itself is
        /// discarded.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ValidateCredentialsAsync(string userName, string password, System.Threading.CancellationToken cancellationToken = default)
            => await _users.AuthenticateAsync(userName, password, cancellationToken).ConfigureAwait(false) is not null;

        public async System.Threading.Tasks.Task<UserDirectoryEntry> CreateUserAsync(string userName, string password, string email, System.Threading.CancellationToken cancellationToken = default)
            => ToEntry(await _users.CreateLocalUserAsync(userName, password, email: email).ConfigureAwait(false));

        public async System.Threading.Tasks.Task<UserDirectoryEntry> GetOrCreatePreviewUserAsync(string stableKey, string displayName, string email, System.Threading.CancellationToken cancellationToken = default)
            => ToEntry(await _users.GetOrCreatePreviewUserAsync(stableKey, displayName, email).ConfigureAwait(false));

        public System.Threading.Tasks.Task<bool> DeleteUserAsync(string userName, System.Threading.CancellationToken cancellationToken = default)
            => _users.DeleteUserAsync(userName, cancellationToken);

        public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> GetAllRolesAsync(System.Threading.CancellationToken cancellationToken = default)
            => _users.GetAllRolesAsync(cancellationToken);

        public System.Threading.Tasks.Task<bool> RoleExistsAsync(string roleName, System.Threading.CancellationToken cancellationToken = default)
            => _users.RoleExistsAsync(roleName, cancellationToken);

        public System.Threading.Tasks.Task CreateRoleAsync(string roleName, System.Threading.CancellationToken cancellationToken = default)
            => _users.CreateRoleAsync(roleName, cancellationToken);

        /// <summary>
        /// Goes to the store's SetUserRolesAsync rather than an add call, so how roles outside
        /// roleNames are treated is decided by that method.
        /// </summary>
        public System.Threading.Tasks.Task AddUserToRolesAsync(string userName, System.Collections.Generic.IReadOnlyList<string> roleNames, System.Threading.CancellationToken cancellationToken = default)
            => _users.SetUserRolesAsync(userName, roleNames, actorSubjectId: ActorSubjectId);

        public System.Threading.Tasks.Task RemoveUserFromRolesAsync(string userName, System.Collections.Generic.IReadOnlyList<string> roleNames, System.Threading.CancellationToken cancellationToken = default)
            => _users.RemoveUserRolesAsync(userName, roleNames, actorSubjectId: ActorSubjectId);

        public System.Threading.Tasks.Task UpdateProfileAsync(string userName, string displayName, string email, bool isAdministrator, System.Threading.CancellationToken cancellationToken = default)
            => _users.UpdateProfileAsync(userName, displayName, email, isAdministrator, actorSubjectId: ActorSubjectId);

        /// <summary>
        /// Null maps to null, so every lookup reports a missing user as null. DisplayName falls
        /// back to UserName, and a null Email becomes an empty string: a user "ana" with neither
        /// gives display "ana" and email "". The subject id uses the "D" format, 32 hex digits in
        /// hyphenated groups.
        /// </summary>
        internal static UserDirectoryEntry ToEntry(RuntimeUserRecord user)
            => user is null
                ? null
                : new UserDirectoryEntry(
                    user.SubjectId.ToString("D"),
                    user.UserName,
                    user.DisplayName ?? user.UserName,
                    user.Email ?? string.Empty,
                    user.IsAdministrator,
                    user.IsDisabled,
                    user.IsLimitedPreviewUser,
                    user.RoleNames);
    }
}
