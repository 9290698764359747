/*
 * Tests local accounts in the runtime user store, set up with a low password iteration count and
 * lockout after three failed attempts for fifteen minutes. Covers sign-in, tickets bound to the
 * security stamp, lockout, membership search with either wildcard, role assignment, administrator
 * setup by a one-time code, and provisioning of external identities. Users get random names so
 * that tests sharing the database do not clash.
 */
using Ixrovik.Server.Security;
using Ixrovik.Tests.Sql;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace Ixrovik.Tests.Server;

[Collection("Sql")]
public sealed class RuntimeUserStoreTests
{
	private readonly RuntimeUserStore _users;

	public RuntimeUserStoreTests(SqlDatabaseFixture db)
	{
		Assert.True(db.Migration.Success, db.Migration.ErrorMessage);
		// 1000 iterations keeps password hashing quick in tests, and three failed attempts set the
		// lockout threshold that the lockout test relies on.
		_users = new RuntimeUserStore(
			Options.Create(new RuntimeSecurityOptions { PasswordIterations = 1000, MaxFailedAccessAttempts = 3, LockoutMinutes = 15 }),
			NullLogger<RuntimeUserStore>.Instance);
	}

	private static string NewName() => "u" + Guid.NewGuid().ToString("N")[..8];

	[Fact]
	public async Task ALocalUserSignsInWithItsPasswordAndItsTicketHoldsUntilThePasswordChanges()
	{
		var name = NewName();
		var created = await _users.CreateLocalUserAsync(name, "correct horse", "Ann", "ann@example.org");
		// The stored user name is the given name with the ixrovik\ prefix.
		Assert.Equal(@"ixrovik\" + name, created.UserName);

		// Sign-in with the name in upper case finds the same subject, so the lookup ignores case.
		var signedIn = await _users.AuthenticateAsync(name.ToUpperInvariant(), "correct horse");
		Assert.Equal(created.SubjectId, signedIn!.SubjectId);
		Assert.True(await _users.ValidateTicketAsync(created.SubjectId, created.SecurityStamp, default));

		await _users.SetPasswordAsync(created.SubjectId, "battery staple", default);
		// Changing the password replaces the security stamp, so the ticket issued with the old
		// stamp no longer validates and only the new password signs in.
		Assert.False(await _users.ValidateTicketAsync(created.SubjectId, created.SecurityStamp, default));
		Assert.Null(await _users.AuthenticateAsync(name, "correct horse"));
		Assert.NotNull(await _users.AuthenticateAsync(name, "battery staple"));
	}

	[Fact]
	public async Task RepeatedWrongPasswordsLockTheAccountEvenAgainstTheRightOne()
	{
		var name = NewName();
		await _users.CreateLocalUserAsync(name, "secret one");

		// Two wrong passwords stay below the limit of three, so the right password still signs in
		// here.
		Assert.Null(await _users.AuthenticateAsync(name, "wrong"));
		Assert.Null(await _users.AuthenticateAsync(name, "wrong"));
		Assert.NotNull(await _users.AuthenticateAsync(name, "secret one"));
		// Three more wrong passwords reach the limit.
		for (var attempt = 0; attempt < 3; attempt++)
		{
			Assert.Null(await _users.AuthenticateAsync(name, "wrong"));
		}

		// Once the account is locked, even the correct password is refused, and the record reports
		// itself locked out at the current time.
		Assert.Null(await _users.AuthenticateAsync(name, "secret one"));
		Assert.True((await _users.FindByUserNameAsync(name))!.IsLockedOut(DateTime.UtcNow));
	}

	[Fact]
	public async Task MembershipSearchPatternsMatchWithEitherWildcardAndRolesReachTheRecord()
	{
		var marker = Guid.NewGuid().ToString("N")[..6];
		await _users.CreateLocalUserAsync("alpha" + marker, "pw-alpha", email: "alpha@example.org");
		await _users.CreateLocalUserAsync("beta" + marker, "pw-beta");

		// "*" and "%" both work as wildcards. The total counts every match, whatever the page
		// size.
		var (star, starTotal) = await _users.FindUsersAsync("*" + marker + "*", null!, 0, 10);
		// With a page size of 1, one row comes back even though two users match.
		var (percent, _) = await _users.FindUsersAsync("%" + marker + "%", null!, 0, 1);
		Assert.Equal(2, starTotal);
		Assert.Equal(2, star.Count);
		Assert.Single(percent);

		// A role given without a prefix is stored as ixrovik\Editors and found again in lower
		// case.
		await _users.SetUserRolesAsync("beta" + marker, ["Editors"]);
		Assert.Contains(@"ixrovik\Editors", (await _users.FindByUserNameAsync("beta" + marker))!.RoleNames);
		Assert.True(await _users.RoleExistsAsync("editors", default));
		await _users.RemoveUserRolesAsync("beta" + marker, ["Editors"]);
		Assert.Empty((await _users.FindByUserNameAsync("beta" + marker))!.RoleNames);
	}

	[Fact]
	public async Task TheSetupCodeCreatesOneAdministratorAndCountsWrongCodes()
	{
		// The shared database may hold an administrator from another test; setup answers that first.
		if (await _users.HasEnabledAdministratorAsync(default))
		{
			Assert.Equal(AdministratorSetupOutcome.AdministratorExists,
				(await _users.CreateAdministratorWithSetupCodeAsync([1], 3, NewName(), "A", null, "pw", default)).Outcome);
			return;
		}

		// Removing any existing code first makes the next attempt report NoActiveCode.
		await _users.DeleteAdministratorSetupCodeAsync(default);
		Assert.Equal(AdministratorSetupOutcome.NoActiveCode,
			(await _users.CreateAdministratorWithSetupCodeAsync([1], 2, NewName(), "A", null, "pw", default)).Outcome);

		byte[] code = [1, 2, 3];
		await _users.IssueAdministratorSetupCodeAsync(code, DateTime.UtcNow.AddHours(1), default);
		// A wrong code while a code is active reports InvalidCode.
		Assert.Equal(AdministratorSetupOutcome.InvalidCode,
			(await _users.CreateAdministratorWithSetupCodeAsync([9], 2, NewName(), "A", null, "pw", default)).Outcome);

		var name = NewName();
		// The right code creates an administrator who holds the ixrovik\Administrators role.
		var (outcome, user) = await _users.CreateAdministratorWithSetupCodeAsync(code, 2, name, "First Admin", null, "long password", default);
		Assert.Equal(AdministratorSetupOutcome.Created, outcome);
		Assert.True(user!.IsAdministrator);
		Assert.Contains(@"ixrovik\Administrators", user.RoleNames);
		// Once an administrator exists, every further attempt reports AdministratorExists, even
		// with the same valid code.
		Assert.Equal(AdministratorSetupOutcome.AdministratorExists,
			(await _users.CreateAdministratorWithSetupCodeAsync(code, 2, NewName(), "A", null, "pw", default)).Outcome);
	}

	[Fact]
	public async Task AnExternalIdentityIsProvisionedOnceAndNeverTakesOverAnExistingName()
	{
		var name = NewName();
		await _users.CreateLocalUserAsync(name, "local secret");
		var subject = Guid.NewGuid().ToString("N");

		// With provisioning not allowed, an unknown external subject gives null.
		Assert.Null(await _users.GetOrProvisionExternalUserAsync("https://idp.test", subject, name, "Ann", null, allowProvisioning: false));
		// The wanted name already belongs to a local user, so the provisioned user gets that name
		// plus a dash and a suffix.
		var provisioned = await _users.GetOrProvisionExternalUserAsync("https://idp.test", subject, name, "Ann", "ann@example.org", allowProvisioning: true);
		Assert.NotEqual(@"ixrovik\" + name, provisioned.UserName);
		Assert.StartsWith(@"ixrovik\" + name + "-", provisioned.UserName);

		// The same issuer and subject return the same user, even with another name and with
		// provisioning turned off.
		var again = await _users.GetOrProvisionExternalUserAsync("https://idp.test", subject, "other", null, null, allowProvisioning: false);
		Assert.Equal(provisioned.SubjectId, again.SubjectId);
	}
}
