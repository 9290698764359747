/*
 * Searches users (limit 20 by default), resolves one user name, and records the current user.
 */
namespace Ixrovik.Users;

public interface IUserSearchService
{
    Task<List<UserSearchResult>> SearchAsync(string query, int limit = 20);
    UserSearchResult? ResolveUser(string userName, bool requireExists = true);
    void RecordCurrentUser();
}
