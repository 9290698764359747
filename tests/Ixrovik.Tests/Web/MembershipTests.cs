/*
 * Tests the static Membership and Roles APIs through AmbientUserDirectory. A fake Directory
 * implements both IUserDirectory and ISignInService. WithDirectory installs it around each test
 * body, and the fake records what the static calls pass to it. Only the members these tests reach
 * are implemented. Every other member throws NotSupportedException, so a static call that lands
 * there fails the test.
 */
using System.Web.Security;
using Ixrovik.Users;
using Xunit;

namespace Ixrovik.Tests.Web;

public class MembershipTests
{
    /// <summary>
    /// In-memory directory with two fixed users and a role list that starts with "Editors".
    /// LastName keeps the last name filter passed to FindUsersAsync.
    /// </summary>
    private sealed class Directory : IUserDirectory, ISignInService
    {
        public readonly List<string> Roles = new() { "Editors" };
        public string LastName;

        private static readonly UserDirectoryEntry Ann = new("1", "ixrovik\\Ann", "Ann", "ann@example.org", false, false, false, null);
        /// <summary>
        /// Bob differs from Ann in id, names and email, and in the sixth constructor argument being
        /// true. The test expects Bob to come back not approved.
        /// </summary>
        private static readonly UserDirectoryEntry Bob = new("2", "ixrovik\\Bob", "Bob", "bob@example.org", false, true, false, null);

        /// <summary>
        /// Matches the full user name exactly, including the "ixrovik\" prefix. An unknown name
        /// yields null.
        /// </summary>
        public Task<UserDirectoryEntry> FindByNameAsync(string userName, CancellationToken cancellationToken = default)
            => Task.FromResult(new[] { Ann, Bob }.FirstOrDefault(u => u.UserName == userName));

        /// <summary>
        /// Ignores the name and email filters when selecting users and reports a total of 2 every
        /// time. Paging is Skip(pageIndex * pageSize).Take(pageSize): page 0 of size 10 returns
        /// both users, and page 1 of size 1 returns only Bob.
        /// </summary>
        public Task<UserDirectoryPage> FindUsersAsync(string name, string email, int pageIndex, int pageSize, CancellationToken cancellationToken = default)
        {
            LastName = name;
            return Task.FromResult(new UserDirectoryPage(new[] { Ann, Bob }.Skip(pageIndex * pageSize).Take(pageSize).ToArray(), 2));
        }

        /// <summary>
        /// List.Contains compares ordinally, so role names are case-sensitive here. CreateRoleAsync
        /// appends without checking for duplicates.
        /// </summary>
        public Task<bool> RoleExistsAsync(string roleName, CancellationToken cancellationToken = default) => Task.FromResult(Roles.Contains(roleName));
        public Task CreateRoleAsync(string roleName, CancellationToken cancellationToken = default) { Roles.Add(roleName); return Task.CompletedTask; }

        public Task<UserDirectoryEntry> FindBySubjectIdAsync(string subjectId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> ValidateCredentialsAsync(string userName, string password, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<UserDirectoryEntry> CreateUserAsync(string userName, string password, string email, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<UserDirectoryEntry> GetOrCreatePreviewUserAsync(string stableKey, string displayName, string email, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> DeleteUserAsync(string userName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<string>> GetAllRolesAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task AddUserToRolesAsync(string userName, IReadOnlyList<string> roleNames, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task RemoveUserFromRolesAsync(string userName, IReadOnlyList<string> roleNames, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task UpdateProfileAsync(string userName, string displayName, string email, bool isAdministrator, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public bool SignIn(string userName, bool persistent) => throw new NotSupportedException();
        public void SignOut() => throw new NotSupportedException();
    }

    private static void WithDirectory(Directory directory, Action body)
    {
        // Captures both ambient values before swapping, so whatever was installed before this test
        // can be put back.
        var previous = (AmbientUserDirectory.Current, AmbientUserDirectory.SignIn);
        AmbientUserDirectory.Initialize(directory, directory);
        try
        {
            body();
        }
        finally
        {
            // Initialize takes both services, so it is only called again when both previous values
            // were set. Otherwise the ambient directory is reset.
            if (previous.Current != null && previous.SignIn != null)
            {
                AmbientUserDirectory.Initialize(previous.Current, previous.SignIn);
            }
            else
            {
                AmbientUserDirectory.Reset();
            }
        }
    }

    [Fact]
    public void FindUsersByNameReadsAPageOfTheUserDirectory()
    {
        var directory = new Directory();
        WithDirectory(directory, () =>
        {
            // The "*a*" pattern must reach the directory unchanged. The total comes from the
            // directory's page, not from counting the returned list.
            var page = Membership.FindUsersByName("*a*", 0, 10, out var total).Cast<MembershipUser>().ToList();

            Assert.Equal("*a*", directory.LastName);
            Assert.Equal(2, total);
            Assert.Equal(new[] { "ixrovik\\Ann", "ixrovik\\Bob" }, page.Select(u => u.UserName));
            Assert.Equal("ann@example.org", page[0].Email);
            // A disabled account is not approved.
            Assert.True(page[0].IsApproved);
            Assert.False(page[1].IsApproved);
            // GetUser returns null for a name FindByNameAsync does not know.
            Assert.Null(Membership.GetUser("ixrovik\\Nobody"));
        });
    }

    [Fact]
    public void CreateRoleAddsAMissingRoleToTheDirectory()
    {
        var directory = new Directory();
        WithDirectory(directory, () =>
        {
            // The role is missing from the fake's initial list, so it must read as absent until
            // CreateRole adds it.
            Assert.False(Roles.RoleExists("Ixrovik Users"));
            Roles.CreateRole("Ixrovik Users");

            Assert.True(Roles.RoleExists("Ixrovik Users"));
            // A whitespace-only role name must throw ArgumentException.
            Assert.Throws<ArgumentException>(() => Roles.CreateRole(" "));
        });
    }
}
