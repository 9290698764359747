/*
 * Tests role administration on the runtime user store against the shared database. A role name is
 * trimmed, stored with the ixrovik\ prefix and matched without regard to case. Roles are listed
 * with their member counts, and a role can be deleted only when no user holds it. The
 * administrators role can be neither added nor deleted.
 */
using Ixrovik.Server.Security;
using Ixrovik.Tests.Sql;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace Ixrovik.Tests.Server;

[Collection("Sql")]
public sealed class RuntimeRoleAdminTests
{
	private readonly RuntimeUserStore _users;

	public RuntimeRoleAdminTests(SqlDatabaseFixture db)
	{
		Assert.True(db.Migration.Success, db.Migration.ErrorMessage);
		_users = new RuntimeUserStore(
			Options.Create(new RuntimeSecurityOptions { PasswordIterations = 1000 }),
			NullLogger<RuntimeUserStore>.Instance);
	}

	[Fact]
	public async Task ARoleIsAddedOnceListedWithItsMembersAndDeletedOnlyWhenNobodyHoldsIt()
	{
		var role = "r" + Guid.NewGuid().ToString("N")[..8];
		var user = "u" + Guid.NewGuid().ToString("N")[..8];

		// The leading and trailing spaces are trimmed, so the stored name is the prefix plus the
		// bare role.
		var (added, name) = await _users.AddRoleAsync(" " + role + " ", default);
		Assert.Equal(RuntimeRoleChange.Done, added);
		Assert.Equal(@"ixrovik\" + role, name);
		// The same role in upper case reports Exists, so the name match ignores case.
		Assert.Equal(RuntimeRoleChange.Exists, (await _users.AddRoleAsync(role.ToUpperInvariant(), default)).Change);

		await _users.CreateLocalUserAsync(user, "pw-role-test");
		await _users.SetUserRolesAsync(user, [role]);
		var listed = await _users.ListRolesAsync(default);
		// The administrators role comes first in the list.
		Assert.True(listed[0].IsAdministrators);
		Assert.Equal(1, Assert.Single(listed, summary => summary.Name == name).MemberCount);
		// While a user holds the role, deleting it answers HasMembers.
		Assert.Equal(RuntimeRoleChange.HasMembers, await _users.DeleteRoleAsync(role, default));

		await _users.RemoveUserRolesAsync(user, [role]);
		Assert.Equal(RuntimeRoleChange.Done, await _users.DeleteRoleAsync(role, default));
		// Deleting the role a second time finds nothing to delete.
		Assert.Equal(RuntimeRoleChange.NotFound, await _users.DeleteRoleAsync(role, default));
		Assert.DoesNotContain(await _users.ListRolesAsync(default), summary => summary.Name == name);
	}

	[Fact]
	public async Task TheAdministratorsRoleCanBeNeitherAddedNorDeleted()
	{
		// Adding "Administrators" reports Exists, and deleting it by its lower-case full name
		// reports BuiltIn.
		Assert.Equal(RuntimeRoleChange.Exists, (await _users.AddRoleAsync("Administrators", default)).Change);
		Assert.Equal(RuntimeRoleChange.BuiltIn, await _users.DeleteRoleAsync(@"ixrovik\administrators", default));
	}
}
