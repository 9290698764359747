/*
 * Async batch lookups between account ids and user names, and between role ids and role names.
 * Each method takes a collection and returns a dictionary, so many keys are resolved in one call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Users;

public interface IAccountIdDirectory
{
	Task<IReadOnlyDictionary<string, AccountRecord>> FindAccountsAsync(
		IReadOnlyCollection<string> accountIds,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// The reverse direction of FindAccountsAsync: user names go in and account id strings come
	/// out.
	/// </summary>
	Task<IReadOnlyDictionary<string, string>> ResolveAccountIdsAsync(
		IReadOnlyCollection<string> userNames,
		CancellationToken cancellationToken = default);

	Task<IReadOnlyDictionary<string, string>> FindRoleNamesAsync(
		IReadOnlyCollection<string> roleIds,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// The reverse of FindRoleNamesAsync: role names go in and role ids come out.
	/// </summary>
	Task<IReadOnlyDictionary<string, string>> ResolveRoleIdsAsync(
		IReadOnlyCollection<string> roleNames,
		CancellationToken cancellationToken = default);
}
