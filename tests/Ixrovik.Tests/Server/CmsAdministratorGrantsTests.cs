/*
 * Checks how grants coming from a CMS sign-in make a local user an administrator, and how hand
 * edits and administrator status in its own right override those grants. All tests share one
 * migrated SQL database through the Sql collection, so each user gets a fresh random name. Grants
 * are recorded per provider and scope. Both a promotion and a hand update rotate the security
 * stamp.
 */
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn;
using Ixrovik.Tests.Sql;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace Ixrovik.Tests.Server;

[Collection("Sql")]
public sealed class CmsAdministratorGrantsTests
{
	private readonly RuntimeUserStore _users;

	public CmsAdministratorGrantsTests(SqlDatabaseFixture db)
	{
		// Every test needs the schema in place, and the migration's error message is shown if it
		// failed.
		Assert.True(db.Migration.Success, db.Migration.ErrorMessage);
		// A low iteration count keeps password hashing cheap when the tests create users.
		_users = new RuntimeUserStore(
			Options.Create(new RuntimeSecurityOptions { PasswordIterations = 1000 }),
			NullLogger<RuntimeUserStore>.Instance);
	}

	/// <summary>
	/// This is "g" plus eight hex characters of a new Guid, nine characters in all, so tests in the
	/// shared database do not collide on names.
	/// </summary>
	private static string NewName() => "g" + Guid.NewGuid().ToString("N")[..8];

	[Fact]
	public async Task AProviderGrantMakesAnAdministratorUntilItsScopeIsWithdrawn()
	{
		var user = await _users.CreateLocalUserAsync(NewName(), "pw one");

		var promoted = await _users.ApplyAsync(user.SubjectId, "umbraco", [new CmsAdministratorStatement("site-a", CmsAdministratorRole.Held)], default);
		Assert.True(promoted.IsAdministrator);
		Assert.NotEqual(user.SecurityStamp, promoted.SecurityStamp);
		// The grant is recorded under the provider that made it, so another provider sees no
		// scopes for the same user.
		Assert.Equal(new[] { "site-a" }, await _users.GrantedScopesAsync(user.SubjectId, "umbraco", default));
		Assert.Empty(await _users.GrantedScopesAsync(user.SubjectId, "contentful", default));

		// Withdrawing a scope returns the subjects it affected and removes the administratorship
		// that the grant gave.
		Assert.Contains(user.SubjectId, await _users.WithdrawScopeAsync("umbraco", "site-a", default));
		Assert.False((await _users.FindBySubjectIdAsync(user.SubjectId))!.IsAdministrator);
	}

	[Fact]
	public async Task AnAdministratorInItsOwnRightIsNeitherGrantedNorDemotedByASignIn()
	{
		var user = await _users.CreateLocalUserAsync(NewName(), "pw two", administrator: true);

		// A NotHeld statement does not demote a user created as an administrator, and no grant is
		// recorded for that user.
		var after = await _users.ApplyAsync(user.SubjectId, "umbraco", [new CmsAdministratorStatement("site-a", CmsAdministratorRole.NotHeld)], default);

		Assert.True(after.IsAdministrator);
		Assert.Empty(await _users.GrantedScopesAsync(user.SubjectId, "umbraco", default));
	}
	[Fact]
	public async Task AnAdministratorshipTakenAwayByHandIsNotGrantedAgainUntilTheMarkIsCleared()
	{
		var user = await _users.CreateLocalUserAsync(NewName(), "pw three");
		var held = new[] { new CmsAdministratorStatement("site-b", CmsAdministratorRole.Held) };
		await _users.ApplyAsync(user.SubjectId, "typo3", held, default);

		// Turning administrator off by hand marks the account, drops its grant and rotates its
		// stamp. While the mark stands, the same held statement no longer promotes the user.
		var outcome = await _users.UpdateAccountAsync(user.SubjectId, new RuntimeAccountUpdate("Gus", null, false, false, []), default);
		Assert.Equal(RuntimeAccountUpdateStatus.Updated, outcome.Status);
		Assert.True(outcome.StampRotated);
		var listed = Assert.Single(await _users.ListAccountsAsync(["typo3"], default), account => account.SubjectId == user.SubjectId);
		Assert.True(listed.AdministratorRemovedByHand);
		Assert.Empty(listed.AdministratorGrantedBy);
		Assert.False((await _users.ApplyAsync(user.SubjectId, "typo3", held, default)).IsAdministrator);

		// Clearing the mark lets the held statement promote the user again.
		await _users.ClearAdministratorOverrideAsync(user.SubjectId, null, default);
		Assert.True((await _users.ApplyAsync(user.SubjectId, "typo3", held, default)).IsAdministrator);
		// A role name that is not known refuses the whole update with UnknownRole.
		Assert.Equal(RuntimeAccountUpdateStatus.UnknownRole,
			(await _users.UpdateAccountAsync(user.SubjectId, new RuntimeAccountUpdate("Gus", null, true, false, ["no such role"]), default)).Status);
	}
}
