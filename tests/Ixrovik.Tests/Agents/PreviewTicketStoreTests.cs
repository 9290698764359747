/*
 * Runs the SQL preview ticket store against a real database. A one-time code is spent once and
 * turned into a ticket whose sliding expiry stays within the code's cap. Revoking a person ends
 * their tickets and blocks tickets from codes not yet spent. A newer ticket for the same person
 * cuts the older one down to its grace window.
 */
using Ixrovik.PersonPreview;
using Ixrovik.Tests.Sql;
using Xunit;

namespace Ixrovik.Tests.Agents;

/// <summary>
/// The "Sql" collection shares one SqlDatabaseFixture, and xUnit runs tests in one collection one
/// after another.
/// </summary>
[Collection("Sql")]
public sealed class PreviewTicketStoreTests
{
	private readonly SqlDatabaseFixture _db;

	public PreviewTicketStoreTests(SqlDatabaseFixture db) => _db = db;

	/// <summary>
	/// Every grant covers the stores "master" and "web"; only the subject, the session and a fresh
	/// Guid vary.
	/// </summary>
	private static PreviewGrant Grant(Guid subject, Guid? session = null) =>
		new(subject, "anna", Guid.NewGuid(), "head", new byte[] { 1, 2, 3 }, new[] { "master", "web" }, session);

	/// <summary>
	/// A hash of a random value, so each code and ticket is unique within the shared database.
	/// </summary>
	private static byte[] Hash() => PreviewSecrets.Hash(Guid.NewGuid().ToString("N"));

	[Fact]
	public async Task ACodeIsSpentOnceAndBecomesATicketThatSlidesWithinItsCap()
	{
		var store = new SqlPreviewTicketStore(_db.ConnectionString);
		var subject = Guid.NewGuid();
		var codeId = Guid.NewGuid();
		var codeHash = Hash();

		// The 60 is the code's own lifetime and the 120 the cap later carried to its ticket; the
		// range 59–60 allows for a second passing.
		var code = await store.InsertCodeAsync(codeId, codeHash, Grant(subject), 60, 120, CancellationToken.None);
		Assert.Equal(codeId, code.Id);
		Assert.InRange(code.ExpiresInSeconds, 59, 60);

		var spend = await store.SpendCodeAsync(codeHash, CancellationToken.None);
		Assert.Equal(PreviewSpendState.Spent, spend.State);
		Assert.Equal(new[] { "master", "web" }, spend.Code!.Stores);
		// A second spend of the same code reports AlreadySpent, and a hash never inserted reports
		// Unknown.
		Assert.Equal(PreviewSpendState.AlreadySpent, (await store.SpendCodeAsync(codeHash, CancellationToken.None)).State);
		Assert.Equal(PreviewSpendState.Unknown, (await store.SpendCodeAsync(Hash(), CancellationToken.None)).State);

		var ticketHash = Hash();
		var ticketId = Guid.NewGuid();
		// The 900 is the sliding window and the 60 the grace used if this ticket is later
		// replaced.
		var ticket = await store.InsertTicketAsync(ticketId, ticketHash, spend.Code, 900, 60, CancellationToken.None);
		Assert.Equal(ticketId, ticket.Id);
		// The code's 120 s cap bounds the 900 s sliding window.
		Assert.InRange(ticket.ExpiresInSeconds, 118, 120);

		var found = await store.FindTicketAsync(ticketHash, CancellationToken.None);
		Assert.Equal(subject, found.Ticket!.SubjectId);
		// Sliding by another 900 s still cannot pass the 120 s cap.
		Assert.InRange((int)(await store.SlideTicketAsync(ticketId, 900, CancellationToken.None))!, 118, 120);

		var outcome = await store.FindOutcomeAsync(codeId, CancellationToken.None);
		// Once the code has become a ticket its outcome reads "redeemed" and points at that
		// ticket.
		Assert.Equal("redeemed", outcome!.Code.Outcome);
		Assert.Equal(ticketId, outcome.Ticket!.TicketId);
	}

	[Fact]
	public async Task RevokingThePersonEndsTheirTicketsAndRefusesNewOnes()
	{
		var store = new SqlPreviewTicketStore(_db.ConnectionString);
		var subject = Guid.NewGuid();
		var codeHash = Hash();
		var pendingHash = Hash();
		// Two codes for the same person: one becomes a ticket and the other stays unspent until
		// after revocation.
		await store.InsertCodeAsync(Guid.NewGuid(), codeHash, Grant(subject), 60, 600, CancellationToken.None);
		await store.InsertCodeAsync(Guid.NewGuid(), pendingHash, Grant(subject), 60, 600, CancellationToken.None);
		var spend = await store.SpendCodeAsync(codeHash, CancellationToken.None);
		var ticketId = Guid.NewGuid();
		var ticketHash = Hash();
		await store.InsertTicketAsync(ticketId, ticketHash, spend.Code!, 900, 60, CancellationToken.None);
		// A 403 refusal is recorded on the ticket, to be read back through the code's outcome
		// below.
		await store.RecordRefusalAsync(ticketId, 403, "preview-ticket-audience", "not covered", "web", CancellationToken.None);

		// The call is expected to report 1 for this person, who holds one ticket and one unspent
		// code.
		Assert.Equal(1, await store.RevokeSubjectAsync(subject, PreviewRevocationReasons.Logout, CancellationToken.None));

		Assert.NotNull((await store.FindTicketAsync(ticketHash, CancellationToken.None)).Ticket!.RevokedUtc);
		// A revoked ticket no longer slides: null instead of a number of seconds.
		Assert.Null(await store.SlideTicketAsync(ticketId, 900, CancellationToken.None));
		var pending = await store.SpendCodeAsync(pendingHash, CancellationToken.None);
		Assert.NotNull(pending.Code!.RevokedUtc);
		// A code revoked before it was spent still spends, but carries RevokedUtc, and a ticket
		// made from it comes back with the empty Guid as its id, meaning none was created.
		Assert.Equal(Guid.Empty, (await store.InsertTicketAsync(Guid.NewGuid(), Hash(), pending.Code, 900, 60, CancellationToken.None)).Id);
		var refusal = (await store.FindOutcomeAsync(spend.Code!.CodeId, CancellationToken.None))!.Refusal!;
		// The refusal recorded against the ticket is found from the code id, with its code and
		// store intact.
		Assert.Equal(("preview-ticket-audience", "web"), (refusal.Code, refusal.Store));
	}

	[Fact]
	public async Task ANewTicketForTheSameHostReplacesTheOldOneAfterAGraceWindow()
	{
		var store = new SqlPreviewTicketStore(_db.ConnectionString);
		var subject = Guid.NewGuid();
		var first = Hash();
		var second = Hash();
		await store.InsertCodeAsync(Guid.NewGuid(), first, Grant(subject), 60, 3600, CancellationToken.None);
		await store.InsertCodeAsync(Guid.NewGuid(), second, Grant(subject), 60, 3600, CancellationToken.None);
		var oldTicket = Guid.NewGuid();
		// The old ticket is made first, then a second ticket for the same person, which replaces
		// it.
		await store.InsertTicketAsync(oldTicket, Hash(), (await store.SpendCodeAsync(first, CancellationToken.None)).Code!, 900, 60, CancellationToken.None);
		await store.InsertTicketAsync(Guid.NewGuid(), Hash(), (await store.SpendCodeAsync(second, CancellationToken.None)).Code!, 900, 60, CancellationToken.None);

		// The replaced ticket keeps only its grace window and no longer slides.
		Assert.InRange((int)(await store.SlideTicketAsync(oldTicket, 900, CancellationToken.None))!, 1, 60);
	}
}
