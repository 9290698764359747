/*
 * Async user and role directory. It finds users by name or subject id and searches by name and
 * email in pages, and it validates credentials. It also creates, deletes and updates users, gets
 * or creates preview users by a stable key, and manages roles and membership. Every method takes
 * an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Users;

public interface IUserDirectory
{
	Task<UserDirectoryEntry> FindByNameAsync(
		string userName,
		CancellationToken cancellationToken = default);

	Task<UserDirectoryEntry> FindBySubjectIdAsync(
		string subjectId,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Paged search: pageIndex and pageSize pick the slice, and the result comes back as a
	/// UserDirectoryPage.
	/// </summary>
	Task<UserDirectoryPage> FindUsersAsync(
		string name,
		string email,
		int pageIndex,
		int pageSize,
		CancellationToken cancellationToken = default);

	Task<bool> ValidateCredentialsAsync(
		string userName,
		string password,
		CancellationToken cancellationToken = default);

	Task<UserDirectoryEntry> CreateUserAsync(
		string userName,
		string password,
		string email,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Unlike CreateUserAsync, this takes no password, and the entry is found or created by
	/// stableKey rather than by user name.
	/// </summary>
	Task<UserDirectoryEntry> GetOrCreatePreviewUserAsync(
		string stableKey,
		string displayName,
		string email,
		CancellationToken cancellationToken = default);

	Task<bool> DeleteUserAsync(
		string userName,
		CancellationToken cancellationToken = default);

	Task<IReadOnlyList<string>> GetAllRolesAsync(
		CancellationToken cancellationToken = default);
	Task<bool> RoleExistsAsync(
		string roleName,
		CancellationToken cancellationToken = default);
	Task CreateRoleAsync(
		string roleName,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Membership changes take role names, not ids; callers holding ids can resolve them through
	/// IAccountIdDirectory.FindRoleNamesAsync.
	/// </summary>
	Task AddUserToRolesAsync(
		string userName,
		IReadOnlyList<string> roleNames,
		CancellationToken cancellationToken = default);

	Task RemoveUserFromRolesAsync(
		string userName,
		IReadOnlyList<string> roleNames,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// isAdministrator is a required parameter, so every profile update sets that flag along with
	/// display name and email.
	/// </summary>
	Task UpdateProfileAsync(
		string userName,
		string displayName,
		string email,
		bool isAdministrator,
		CancellationToken cancellationToken = default);
}
