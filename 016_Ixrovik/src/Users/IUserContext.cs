/*
 * Read-only view of the current user: identity strings, authentication and administrator flags,
 * role names and ids, and a limited preview flag.
 */
using System.Collections.Generic;

namespace Ixrovik.Users;

public interface IUserContext
{
	string SubjectId { get; }
	string UserName { get; }
	string DisplayName { get; }
	string Email { get; }
	bool IsAuthenticated { get; }
	bool IsAdministrator { get; }
	IReadOnlyCollection<string> RoleNames { get; }
	IReadOnlyCollection<string> RoleIds { get; }
	bool IsLimitedPreviewUser { get; }
}
