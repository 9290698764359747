/*
 * Runs the remaining SQL-backed stores against the shared fixture database, one store per test.
 * The stores cover schema migration, revisioned settings documents, cluster instances and
 * sessions, aggregate locks, agent allowances, spell-check words, notifications and
 * content-service read grants. Each test creates its own random keys, so the rows it reads back
 * are its own even though the database is shared across the collection.
 */
using Ixrovik.Agents.Allowances;
using Ixrovik.Cluster;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Notifications;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Services;
using Ixrovik.Settings.Sql;
using Ixrovik.SpellCheck;
using Xunit;

namespace Ixrovik.Tests.Sql;

[Collection("Sql")]
public sealed class SqlStoreTests
{
	private readonly SqlDatabaseFixture _db;

	public SqlStoreTests(SqlDatabaseFixture db) => _db = db;

	[Fact]
	public void MigrationsCreateTheSchemaOnAFreshDatabaseAndJournalIt()
	{
		Assert.True(_db.Migration.Success, _db.Migration.ErrorMessage);
		Assert.NotEmpty(_db.Migration.ExecutedMigrations);
		var status = _db.StatusAfter;
		Assert.Null(status.ErrorMessage);
		Assert.False(status.HasPendingMigrations);
		// On a fresh database every applied migration came from this run, so the applied count
		// must equal the executed count.
		Assert.Equal(_db.Migration.ExecutedMigrations.Count, status.AppliedMigrations.Count);
	}

	[Fact]
	public void SettingsDocumentsKeepRevisionsAndRefuseStaleWrites()
	{
		var store = new SqlSettingsDocumentStore(_db.ConnectionString);
		var id = Guid.NewGuid();

		Assert.True(store.TryInsert(SettingsAreas.AiModels, id, "{\"name\":\"a\"}"));
		// A second insert under the same area and id is refused.
		Assert.False(store.TryInsert(SettingsAreas.AiModels, id, "{}"));
		var stored = store.Get(SettingsAreas.AiModels, id)!;
		Assert.Equal(id, stored.Id);
		Assert.Equal("{\"name\":\"a\"}", stored.Json);

		Assert.True(store.TryUpdateWithRevision(SettingsAreas.AiModels, id, "{\"name\":\"b\"}", stored.Revision));
		// An update carrying the old revision is refused after the first update raised the
		// revision by one; deletes follow the same rule below.
		Assert.False(store.TryUpdateWithRevision(SettingsAreas.AiModels, id, "{\"name\":\"c\"}", stored.Revision));
		var updated = Assert.Single(store.GetArea(SettingsAreas.AiModels), d => d.Id == id);
		Assert.Equal(stored.Revision + 1, updated.Revision);
		Assert.False(store.TryDeleteWithRevision(SettingsAreas.AiModels, id, stored.Revision));
		Assert.True(store.TryDeleteWithRevision(SettingsAreas.AiModels, id, updated.Revision));
		Assert.Null(store.Get(SettingsAreas.AiModels, id));
	}

	[Fact]
	public void ClusterRegistryMergeInsertsThenUpdatesTheInstance()
	{
		var store = new ClusterRegistryStore(_db.ConnectionString);
		var id = "node-" + Guid.NewGuid().ToString("N");
		store.UpsertInstanceHeartbeat(new ClusterInstanceRegistration { InstanceId = id, BaseUrl = "http://a", CapabilitiesJson = "{}" });
		// The second heartbeat overwrites base URL and status, and because it sets no
		// capabilities, the stored capabilities become null. Type reads cm although neither
		// registration set it.
		store.UpsertInstanceHeartbeat(new ClusterInstanceRegistration { InstanceId = id, BaseUrl = "http://b", Status = "draining" });

		var route = Assert.Single(store.GetRegisteredInstances(), r => r.InstanceId == id);
		Assert.Equal("http://b", route.BaseUrl);
		Assert.Equal("draining", route.Status);
		Assert.Equal("cm", route.Type);
		Assert.Null(route.CapabilitiesJson);
		// The test expects no live instance for this id within a one-minute window, with its
		// status now draining.
		Assert.Null(store.GetLiveInstance(id, TimeSpan.FromMinutes(1)));
	}

	[Fact]
	public void ClusterSessionsTravelAsTableValuedParameters()
	{
		var store = new ClusterRegistryStore(_db.ConnectionString);
		var a = Guid.NewGuid();
		var b = Guid.NewGuid();
		store.UpsertSessions(new[]
		{
			new ClusterSessionRegistration { SessionId = a, InstanceId = "node-1", UserId = "ann", ConsumesLicenseSeat = true, ConnectedSinceUtc = DateTime.UtcNow },
			new ClusterSessionRegistration { SessionId = b, InstanceId = "node-1", UserId = "bob", ConnectedSinceUtc = DateTime.UtcNow },
		});
		store.MarkSessionRevoked(b, "test", "admin", "tests", null);

		// The unknown third id returns nothing, so two sessions come back, and ordering by user id
		// puts ann first.
		var sessions = store.GetSessions(new[] { a, b, Guid.NewGuid() }).OrderBy(s => s.UserId).ToList();
		Assert.Equal(new[] { "ann", "bob" }, sessions.Select(s => s.UserId));
		Assert.True(sessions[0].ConsumesLicenseSeat);
		Assert.False(sessions[0].IsRevoked);
		Assert.True(sessions[1].IsRevoked);
		// Only ann's session is live, since bob's was revoked.
		Assert.Equal(a, Assert.Single(store.GetLiveSessions(new[] { a, b }, TimeSpan.FromMinutes(1))).SessionId);
	}

	[Fact]
	public void AggregateLockIsHeldUntilReleasedAndRefusesASecondSession()
	{
		var factory = new SqlSettingsUnitOfWorkFactory(_db.ConnectionString);
		var locks = new SqlAggregateLockProvider();
		var resource = AgentSettingsLockKeys.Entity("agents", Guid.NewGuid());
		using var first = factory.Open();
		// Two separate units of work from the same factory, each acting as its own session for the
		// lock.
		using var second = factory.Open();

		using (var handle = locks.Acquire(first, new[] { resource }))
		{
			Assert.True(handle.VerifyOwnership());
			// While the first holds the lock, the second is refused with Result -1.
			var refused = Assert.Throws<AggregateLockUnavailableException>(() => locks.Acquire(second, new[] { resource }));
			Assert.Equal(-1, refused.Result);
		}

		// Disposing the first handle released the lock, so the second session now gets it.
		using var again = locks.Acquire(second, new[] { resource });
		Assert.True(again.VerifyOwnership());
	}

	[Fact]
	public async Task ProceduralAllowanceBatchGrantsOnceAndRevokesByPrefix()
	{
		var store = new OperationAllowanceStore(_db.ConnectionString);
		var agent = Guid.NewGuid();
		var item = Guid.NewGuid();

		await store.RegisterSubtreeAllowanceAsync(agent, "web", item, null, "Edit", "ann");
		await store.RegisterSubtreeAllowanceAsync(agent, "web", item, null, "edit", "ann");
		await store.RegisterItemOwnershipAsync(agent, "web", item, null, null, "system:create");

		var active = await store.GetActiveAllowancesForAgentAsync(agent);
		// The subtree allowance registered as Edit and then edit yields one edit entry, and the
		// ownership registration adds a * entry, giving exactly two active operation types.
		Assert.Equal(new[] { "*", "edit" }, active.Select(a => a.OperationType).OrderBy(o => o, StringComparer.Ordinal));
		Assert.True(await store.HasAllowanceForAgentAsync(agent, "web", item, "edit"));
		// Revoking the system: prefix removes the ownership entry and leaves the one allowance
		// whose source is user.
		await store.RevokeAllowancesBySourcePrefixAsync(agent, "system:");
		Assert.Equal("user", Assert.Single(await store.GetActiveAllowancesForAgentAsync(agent)).Source);
	}

	[Fact]
	public async Task SpellCheckDuplicateWordReachesTheDuplicateKeyHandler()
	{
		var store = new SpellCheckWordsStore(_db.ConnectionString);
		var dictionary = "en-" + Guid.NewGuid().ToString("N")[..8];

		Assert.True((await store.AddAsync(dictionary, "colour", "Colour", "editor")).Added);
		// Adding the same word in another case is refused and reports the stored spelling Colour.
		// The listing holds one word with a UTC creation time.
		var duplicate = await store.AddAsync(dictionary, "colour", "COLOUR", "editor");

		Assert.False(duplicate.Added);
		Assert.Equal("Colour", duplicate.ExistingWord);
		var word = Assert.Single(await store.ListAsync(dictionary));
		Assert.Equal(DateTimeKind.Utc, word.CreatedUtc.Kind);
		Assert.True(await store.RemoveAsync(dictionary, "colour"));
		// Removing an already removed word returns false.
		Assert.False(await store.RemoveAsync(dictionary, "colour"));
	}

	[Fact]
	public async Task NotificationsRoundTripWithPagingAndReadFlags()
	{
		var store = new NotificationStore(_db.ConnectionString);
		var user = "user-" + Guid.NewGuid().ToString("N");
		for (var i = 0; i < 3; i++)
		{
			// Three unread notifications for a random user, each with its own deduplication key.
			await store.CreateAsync(new NotificationRecord { Id = Guid.NewGuid(), UserId = user, Type = "task", Priority = "low", Title = "T" + i, Message = "M", DeduplicationKey = "k" + i });
		}

		Assert.Equal(3, await store.GetUnreadCountAsync(user));
		var found = await store.FindUnreadByDeduplicationKeyAsync(user, "k1");
		Assert.NotNull(found);
		Assert.True(await store.MarkReadAsync(found!.Id, user));
		Assert.Equal(2, await store.GetUnreadCountAsync(user));
		// MarkAllReadAsync counts only the two still unread, while DeleteForUserAsync counts all
		// three.
		Assert.Equal(2, await store.MarkAllReadAsync(user));
		Assert.Equal(3, await store.DeleteForUserAsync(user));
	}

	[Fact]
	public async Task ReadGrantForAnUnknownUserStopsAtTheCustomThrowAndWritesNothing()
	{
		var store = new ContentServiceReadGrantStore(_db.ConnectionString);
		var mount = MountIdentity.Of("contentful", "space-" + Guid.NewGuid().ToString("N")[..8]);

		// A random user id matches no active user, so the database refuses the grant with error
		// 51091 and this message, and the mount's grant list stays empty.
		var refused = await Assert.ThrowsAsync<Microsoft.Data.SqlClient.SqlException>(() => store.GrantAsync(mount, mount.StoreId, Guid.NewGuid(), Guid.NewGuid()));

		Assert.Equal(51091, refused.Number);
		Assert.Equal("The grant target must be an active non-preview user.", refused.Message);
		Assert.Empty(await store.ListAsync(mount));
	}
}
