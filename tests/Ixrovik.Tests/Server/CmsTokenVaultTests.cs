/*
 * Checks the linked CMS token vault and the OAuth attempt store against the shared SQL database.
 * The vault links a person to a CMS user within a provider and scope, keeps the token under data
 * protection, and guards token replacement with a version. Attempts are single-use. A connector
 * attempt is consumed only with its state and matching correlation bytes. A callback attempt moves
 * from pending to completed and is later expired. Ephemeral data protection keeps its keys in
 * memory, so protected values last only as long as the test process.
 */
using Ixrovik.Content;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.OAuth;
using Ixrovik.Tests.Sql;
using Ixrovik.Users;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixrovik.Tests.Server;

[Collection("Sql")]
public sealed class CmsTokenVaultTests
{
	private readonly SqlDatabaseFixture _db;
	private readonly RuntimeLinkedCmsTokenStore _vault;

	public CmsTokenVaultTests(SqlDatabaseFixture db)
	{
		Assert.True(db.Migration.Success, db.Migration.ErrorMessage);
		_db = db;
		_vault = new RuntimeLinkedCmsTokenStore(new EphemeralDataProtectionProvider(), NullLogger<RuntimeLinkedCmsTokenStore>.Instance);
	}

	/// <summary>
	/// A fresh scope per test keeps links made by other tests out of view.
	/// </summary>
	private static string NewScope() => "space-" + Guid.NewGuid().ToString("N")[..8];

	private static ActingSubject Person(Guid id) => new(ActingSubjectKind.Person, id.ToString("D"), "ann");

	[Fact]
	public async Task ALinkedPersonReadsTheTokenBackUntilTheLinkIsUnlinked()
	{
		var person = Guid.NewGuid();
		var scope = NewScope();
		var link = await _vault.LinkAsync(person, "contentful", scope, "cfpat-1", "cms-user-1", "ann@example.org", LinkedAccountOrigin.SignIn);

		// The same value is passed for both scope arguments here.
		var lookup = _vault.TryGetToken("contentful", scope, scope, Person(person));
		Assert.Equal(LinkedTokenStatus.Linked, lookup.Status);
		Assert.Equal("cfpat-1", lookup.Token);
		// The CMS user id stored at link time is read back for the person.
		Assert.Equal("cms-user-1", (await _vault.CmsUserOfAsync("contentful", scope, Person(person), default)).CmsUserId);

		Assert.True(await _vault.UnlinkAsync(link));
		// Unlinking twice reports false the second time, so the result tells whether anything was
		// removed.
		Assert.False(await _vault.UnlinkAsync(link));
		Assert.Equal(LinkedTokenStatus.NotLinked, _vault.TryGetToken("contentful", scope, scope, Person(person)).Status);
	}

	[Fact]
	public async Task ACmsUserHeldByAnotherPersonRefusesTheLinkUnlessAnAdministratorReplacesIt()
	{
		var scope = NewScope();
		var holder = Guid.NewGuid();
		var other = Guid.NewGuid();
		await _vault.LinkAsync(holder, "umbraco", scope, "t1", "editor-7", null, LinkedAccountOrigin.AccountLink);

		// A CMS user already linked to another person refuses a plain link, and the exception
		// names the holder.
		var refused = await Assert.ThrowsAsync<CmsUserLinkedException>(() =>
			_vault.LinkAsync(other, "umbraco", scope, "t2", "editor-7", null, LinkedAccountOrigin.AccountLink));
		Assert.Equal(new[] { holder }, refused.HeldBy);
		// With its final flag false, the administrator path also refuses: it reports the holder
		// without replacing it.
		Assert.Equal(new[] { holder }, (await _vault.LinkByAdministratorAsync(Guid.NewGuid(), other, "umbraco", scope, "t2", "editor-7", null, false)).HeldBy);

		// With the flag true, the holder's link is replaced and reported, and the CMS user then
		// resolves to the other person.
		var replaced = await _vault.LinkByAdministratorAsync(Guid.NewGuid(), other, "umbraco", scope, "t2", "editor-7", null, true);
		Assert.Equal(new[] { holder }, replaced.Replaced);
		Assert.Equal(other.ToString("D"), (await _vault.PeopleLinkedToAsync("umbraco", scope, "editor-7", default)).Person.SubjectId);
	}

	[Fact]
	public async Task ATokenReplacementNeedsTheVersionLastRead()
	{
		var link = await _vault.LinkAsync(Guid.NewGuid(), "magnolia", NewScope(), "old", "u1", null, LinkedAccountOrigin.MountConnect);
		var credential = await _vault.ReadCredentialAsync(link.Id);

		// Replacement compares against the version last read. The first call succeeds and moves
		// the version on. The second call still carries the old version, so it is refused and the
		// secret stays "new".
		Assert.Equal(TokenReplacement.Replaced, await _vault.ReplaceTokenAsync(link.Id, credential.Version, "new"));
		Assert.Equal(TokenReplacement.ReplacedBySomeoneElse, await _vault.ReplaceTokenAsync(link.Id, credential.Version, "newer"));
		Assert.Equal("new", (await _vault.ReadCredentialAsync(link.Id)).Secret);
	}

	[Fact]
	public async Task AConnectorAttemptIsConsumedOnceAndOnlyByTheBrowserThatStartedIt()
	{
		var attempts = new OAuthAttemptStore("umbraco", _db.ConnectionString, new EphemeralDataProtectionProvider().CreateProtector("attempts"));
		var id = Guid.NewGuid();
		// Only the first byte is set, so the stored correlation differs from the fresh array
		// passed in the first consume.
		var correlation = new byte[32];
		correlation[0] = 7;
		await attempts.CreateConnectorAsync(new ConnectorAttemptStart(id, "login", null, "state-1", correlation, TimeSpan.FromMinutes(5),
			"main", 3, "store-1", "scope-1", "/ixrovik", false), default);

		// The wrong correlation returns null without using up the attempt, since the next call
		// with the right bytes still succeeds.
		Assert.Null(await attempts.ConsumeConnectorAsync(id, "state-1", new byte[32], default));
		var consumed = await attempts.ConsumeConnectorAsync(id, "state-1", correlation, default);
		Assert.Equal(3, consumed!.TargetMountRevision);
		Assert.Equal("/ixrovik", consumed.ReturnUrl);
		// A repeat consume with the right values finds nothing, because the attempt is spent.
		Assert.Null(await attempts.ConsumeConnectorAsync(id, "state-1", correlation, default));
	}

	[Fact]
	public async Task AnAuthorizationCallbackCarriesItsTokenToTheCompletedAttempt()
	{
		var attempts = new OAuthAttemptStore("contentful", _db.ConnectionString, new EphemeralDataProtectionProvider().CreateProtector("attempts"));
		var id = Guid.NewGuid();
		var subject = Guid.NewGuid();
		await attempts.CreateAsync(id, subject, "connect", "secret", TimeSpan.FromMinutes(5), "site", 0, null, null, default);
		Assert.NotNull(await attempts.GetPendingAsync(id, subject, "connect", "site", 0, default));

		// A callback with the wrong secret throws and leaves the attempt usable, as the next call
		// shows.
		await Assert.ThrowsAsync<InvalidOperationException>(() =>
			attempts.ConsumeCallbackAsync(id, subject, "connect", "guess", "token", "site", 0, null, default));
		await attempts.ConsumeCallbackAsync(id, subject, "connect", "secret", "token", "site", 0, null, default);

		Assert.Null(await attempts.GetPendingAsync(id, subject, "connect", "site", 0, default));
		Assert.Equal("token", (await attempts.GetCompletedAsync(id, subject, "connect", "site", 0, default))!.Token);
		// Expiring removes even a completed attempt.
		await attempts.ExpireAsync(id, default);
		Assert.Null(await attempts.GetCompletedAsync(id, subject, "connect", "site", 0, default));
	}
}
