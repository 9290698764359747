/*
 * Exercises the SQL webhook store and the outside-edit store against the shared migrated test
 * database. Subscriptions are inserted and updated under a revision check. Deliveries are accepted
 * into an inbox, kept once per delivery key, read back in order from a head position, and
 * resolved, and a reader cursor is saved. The third test follows a burst from attach through
 * settle into the outbox. Each test makes its own random store id, so rows that other tests leave
 * in the shared database do not disturb its assertions.
 */
using Ixrovik.Extensions.Changes;
using Ixrovik.Server.Content.Webhooks;
using Ixrovik.Tests.Sql;
using Xunit;

namespace Ixrovik.Tests.Server;

[Collection("Sql")]
public sealed class ContentWebhookStoreTests
{
	private readonly SqlContentWebhookStore _webhooks;
	private readonly SqlOutsideEditStore _outside;

	public ContentWebhookStoreTests(SqlDatabaseFixture db)
	{
		// Stops the test with the migration's own error message when the schema did not apply,
		// instead of a later failure on a missing table.
		Assert.True(db.Migration.Success, db.Migration.ErrorMessage);
		_webhooks = new SqlContentWebhookStore(db.ConnectionString);
		_outside = new SqlOutsideEditStore(db.ConnectionString);
	}

	/// <summary>
	/// One fixed UTC instant serves as every timestamp, so the due-time checks in the burst test
	/// are measured from a known point.
	/// </summary>
	private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// Builds an active subscription for the given store at revision 1, holding the hash of a
	/// one-character secret; each call makes a new subscription id.
	/// </summary>
	private static ContentWebhookSubscription Subscription(string storeId) => new(
		Guid.NewGuid(), storeId, "test", ContentWebhookState.Active, ContentWebhookSecrets.Hash("s"), null, null,
		"https://example.org/ixrovik/webhooks/x", null, false, "admin", Now, null, null, null, Now, null, 1);

	/// <summary>
	/// Builds a saved-kind inbox entry whose revision is the given sequence ordinal, so entries for
	/// the same resource can be told apart by ordinal.
	/// </summary>
	private static ContentWebhookInboxEntry Entry(string storeId, string key, string nativeId, long ordinal) => new(
		key, storeId, "entry", nativeId, null, InboundChangeKind.Saved, RevisionIdentity.Sequence(ordinal), "ann", null);

	[Fact]
	public async Task AStoreKeepsOneLiveSubscriptionWhoseWritesFollowItsRevision()
	{
		// Eight hex characters of a new Guid give a store id that no other run shares.
		var store = "s" + Guid.NewGuid().ToString("N")[..8];
		var live = Subscription(store);
		Assert.True(await _webhooks.InsertAsync(live));
		// A second active subscription for the same store is refused, so a store has at most one
		// live subscription.
		Assert.False(await _webhooks.InsertAsync(Subscription(store)));

		// Writing from revision 1 succeeds and moves the stored row to revision 2.
		var written = await _webhooks.UpdateAsync(live with { RemoteDefinitionId = "remote-1" });
		Assert.Equal(2, written.Revision);
		// The `live` record still carries revision 1, so this write is stale: it returns null and
		// the stored value stays "remote-1".
		Assert.Null(await _webhooks.UpdateAsync(live with { RemoteDefinitionId = "stale" }));
		Assert.Equal("remote-1", (await _webhooks.GetAsync(live.SubscriptionId))!.RemoteDefinitionId);

		// Disabling the live subscription frees the store, so the insert below succeeds again.
		await _webhooks.UpdateAsync(written with { State = ContentWebhookState.Disabled });
		Assert.True(await _webhooks.InsertAsync(Subscription(store)));
	}

	[Fact]
	public async Task DeliveriesAreKeptOnceInOrderUntilTheSubscriptionIsGone()
	{
		var store = "s" + Guid.NewGuid().ToString("N")[..8];
		var live = Subscription(store);
		await _webhooks.InsertAsync(live);
		// The inbox position before this test's deliveries, used as the start for the read below.
		var head = await _webhooks.HeadAsync();

		Assert.Equal(ContentWebhookAcceptance.Accepted,
			await _webhooks.AcceptAsync(live.SubscriptionId, [Entry(store, "d1", "e1", 3)], true, Now));
		// Sending delivery key d1 again reports Duplicate and writes no second row.
		Assert.Equal(ContentWebhookAcceptance.Duplicate,
			await _webhooks.AcceptAsync(live.SubscriptionId, [Entry(store, "d1", "e1", 3)], true, Now));
		// Only one row is kept because d1 is already stored; d2 is new.
		Assert.Equal(1, await _webhooks.KeepFollowedAsync(live.SubscriptionId, [Entry(store, "d1", "e1", 3), Entry(store, "d2", "e1", 4)], Now));

		// Other tests write to the same inbox, so rows are filtered to this subscription before
		// the order is checked.
		var mine = (await _webhooks.ReadInboxAsync(head, 100)).Rows.Where(row => row.SubscriptionId == live.SubscriptionId).ToList();
		Assert.Equal(new[] { "d1", "d2" }, mine.Select(row => row.Entry.DeliveryKey));
		Assert.Equal(RevisionIdentity.Sequence(4), mine[1].Entry.Revision);
		// While its deliveries sit in the inbox, the store is listed as draining.
		Assert.Contains(store, await _webhooks.DrainingStoresAsync());

		// Resolution happens once per delivery: the second call for the same key returns false,
		// and the outside-edit store then sees d1 as resolved.
		Assert.True(await _webhooks.ResolveAsync(live.SubscriptionId, "d1", "local", Now));
		Assert.False(await _webhooks.ResolveAsync(live.SubscriptionId, "d1", "local", Now));
		Assert.True(await _outside.IsResolvedAsync(live.SubscriptionId, "d1"));

		// The cursor is keyed by a reader name and gives back exactly the saved position of the
		// last row.
		await _webhooks.SaveCursorAsync("reader-" + store, mine[1].Position, Now);
		Assert.Equal(mine[1].Position, await _webhooks.ReadCursorAsync("reader-" + store));

		// Once the subscription is disabled, further deliveries to it are answered with Gone.
		await _webhooks.UpdateAsync(live with { State = ContentWebhookState.Disabled });
		Assert.Equal(ContentWebhookAcceptance.Gone,
			await _webhooks.AcceptAsync(live.SubscriptionId, [Entry(store, "d3", "e1", 5)], true, Now));
	}

	[Fact]
	public async Task ABurstOpensOncePerResourceSettlesIntoTheOutboxAndEndsOnce()
	{
		var store = "s" + Guid.NewGuid().ToString("N")[..8];
		var live = Subscription(store);
		await _webhooks.InsertAsync(live);
		await _webhooks.AcceptAsync(live.SubscriptionId, [Entry(store, "d1", "e1", 7)], true, Now);

		var revision = RevisionIdentity.Sequence(7);
		// The burst opens for resource e1 at revision 7, with its due time 30 seconds after the
		// fixed instant.
		var burst = new OutsideBurst(Guid.NewGuid(), live.SubscriptionId, store, "entry", "e1", null, revision, revision, null,
			["ann"], 0, Now, Now.AddSeconds(30), Now, OutsideBurstState.Open, null, false, null);
		Assert.True(await _outside.AttachAsync(burst, true, live.SubscriptionId, "d1", Now));
		// A second burst for the same delivery d1 is not attached, so the first burst remains the
		// open one.
		Assert.False(await _outside.AttachAsync(burst with { BurstId = Guid.NewGuid() }, true, live.SubscriptionId, "d1", Now));
		Assert.Equal(burst.BurstId, (await _outside.OpenBurstAsync(store, "entry", "e1")).BurstId);

		// Asking over the full ordinal range 1 to long.MaxValue finds the single delivery, and its
		// outcome points at the burst.
		var delivered = await _outside.DeliveredAsync(store, "entry", "e1", 1, long.MaxValue);
		Assert.Equal(OutsideOutcomes.Burst(burst.BurstId), Assert.Single(delivered).Outcome);
		// The burst is not due at the fixed instant because its due time is 30 seconds later; one
		// minute later it is.
		Assert.DoesNotContain(await _outside.DueBurstsAsync(Now, 10), due => due.BurstId == burst.BurstId);
		Assert.Contains(await _outside.DueBurstsAsync(Now.AddMinutes(1), 10), due => due.BurstId == burst.BurstId);

		var read = new ObservedValues(store, "entry", "e1", revision, [new ObservedFieldValue("en", "title", "New")]);
		// Settling stores the observed values and closes the burst. After that, ending it returns
		// false and no open burst is found.
		Assert.True(await _outside.SettleAsync(burst.BurstId, revision, true, "{}", read, Now));
		Assert.False(await _outside.EndBurstAsync(burst.BurstId, OutsideBurstState.Closed, "late", Now));
		Assert.Null(await _outside.OpenBurstAsync(store, "entry", "e1"));
		// The newest observation before ordinal 8 is the one settled at revision 7, so its title
		// value can be read back.
		Assert.Equal("New", (await _outside.NewestObservationBeforeAsync(store, "entry", "e1", 8)).Values[("en", "title")]);

		var outbox = Assert.Single(await _outside.DueOutboxAsync(Now, 100), row => row.BurstId == burst.BurstId);
		// The retry moves the outbox row five minutes ahead, so it is no longer due at the fixed
		// instant.
		await _outside.MarkOutboxRetryAsync(outbox.BurstId, "{}", Now.AddMinutes(5));
		Assert.DoesNotContain(await _outside.DueOutboxAsync(Now, 100), row => row.BurstId == burst.BurstId);
		// Seen one hour later, the retried row counts as one edit not yet recorded.
		Assert.Equal(1, (await _outside.WaitingAsync(store, Now.AddHours(1))).EditsNotRecorded);
	}
}
