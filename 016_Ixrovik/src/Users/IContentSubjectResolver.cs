using Ixrovik.Security;

namespace Ixrovik.Users;

// Resolves content-permission subjects and the current user.
public interface IContentSubjectResolver
{
	ContentSubject Describe(string userName);
	bool Exists(string userName);
	bool IsInRole(string userName, string roleName);
	ContentSubject Current { get; }
}
