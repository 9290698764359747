/*
 * Tests the rendering host settings store, built from a configuration holding only the test
 * connection string and from an ephemeral data protection provider. Every save and delete passes
 * an expected revision: null creates, a number updates. A mismatch throws a conflict that carries
 * the current revision, or null when nothing is stored under that name. Also covers the rule that
 * preview tickets need a long preview key, and the raw stored form of a head.
 */
using Ixrovik.Server.RenderingHosts;
using Ixrovik.Tests.Sql;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Ixrovik.Tests.Server;

[Collection("Sql")]
public sealed class RenderingHostSettingsTests
{
	private readonly RenderingHostSettingsStore _store;

	public RenderingHostSettingsTests(SqlDatabaseFixture db)
	{
		Assert.True(db.Migration.Success, db.Migration.ErrorMessage);
		var configuration = new ConfigurationBuilder()
			.AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:ixrovik"] = db.ConnectionString })
			.Build();
		// Ephemeral keys exist only in memory for this process, which is enough for secrets to
		// round-trip within one test.
		_store = new RenderingHostSettingsStore(configuration, new EphemeralDataProtectionProvider());
	}

	private static RenderingHostSettings Head(string name) => new() { Name = name, Url = "https://head.example.org", Mode = "proxy" };

	[Fact]
	public async Task ASavedHeadReadsBackWithItsSecretsAndMovesOnByRevision()
	{
		var name = "h" + Guid.NewGuid().ToString("N")[..8];
		// A null expected revision means create, and the first save is at revision 1.
		var created = await _store.SaveAsync(Head(name), new RenderingHostSecrets("editor", null), null, Guid.NewGuid(), default);
		// Passing the created revision lets the update through and moves the head to revision 2,
		// with a new mode and a new preview key.
		var updated = await _store.SaveAsync(Head(name) with { Mode = "direct" }, new RenderingHostSecrets(null, "key"), created.Revision, Guid.NewGuid(), default);

		var read = await _store.GetAsync(name, default);
		Assert.Equal(2, read!.Revision);
		Assert.Equal("direct", read.Settings.Mode);
		Assert.Equal("key", read.Secrets.PreviewKey);
		// GetAll is synchronous and already includes the saved head.
		Assert.Contains(_store.GetAll(), head => head.Settings.Name == name);

		// A delete also needs the current revision, here 2.
		await _store.DeleteAsync(name, updated.Revision, default);
		Assert.Null(await _store.GetAsync(name, default));
	}

	[Fact]
	public async Task AStaleRevisionOrASecondCreateIsAConflictNamingTheCurrentRevision()
	{
		var name = "h" + Guid.NewGuid().ToString("N")[..8];
		await _store.SaveAsync(Head(name), new RenderingHostSecrets(null, null), null, Guid.NewGuid(), default);

		var again = await Assert.ThrowsAsync<RenderingHostRevisionConflictException>(
			() => _store.SaveAsync(Head(name), new RenderingHostSecrets(null, null), null, Guid.NewGuid(), default));
		Assert.Equal(1, again.CurrentRevision);
		// Deleting with revision 5 while revision 1 is stored is a conflict that names 1.
		var stale = await Assert.ThrowsAsync<RenderingHostRevisionConflictException>(() => _store.DeleteAsync(name, 5, default));
		Assert.Equal(1, stale.CurrentRevision);
		// A name that was never saved gives a conflict whose current revision is null.
		var gone = await Assert.ThrowsAsync<RenderingHostRevisionConflictException>(() => _store.DeleteAsync(name + "x", 1, default));
		Assert.Null(gone.CurrentRevision);
	}

	[Fact]
	public void WithoutAConnectionStringThereIsNoStore()
	{
		// Without ConnectionStrings:ixrovik in the configuration, the constructor throws.
		Assert.Throws<InvalidOperationException>(() =>
			new RenderingHostSettingsStore(new ConfigurationBuilder().Build(), new EphemeralDataProtectionProvider()));
	}

	[Fact]
	public void PerPersonPreviewNeedsALongKeyBeforeStores()
	{
		var settings = Head("docs") with { PreviewTicket = true };
		// With PreviewTicket turned on, a five-character preview key is rejected with a message
		// that names the preview key.
		var ex = Assert.Throws<ArgumentException>(() => RenderingHostSettingsRules.Normalize(settings, new RenderingHostSecrets(null, "short")));
		Assert.Contains("preview key", ex.Message);
	}

	[Fact]
	public void TheStoredFormWritesOnlySetEntries()
	{
		// The head holds two sites and an editor secret containing a semicolon, but no preview
		// key.
		var head = new StoredRenderingHost(Head("docs") with { Sites = ["a", "b"] }, new RenderingHostSecrets("s;1", null), 1, DateTime.UtcNow);
		var entry = RenderingHostSettingsRules.ToRawEntry(head);
		// The entry name is the fixed prefix followed by the head name. The sites are joined with
		// a comma, the secret is written quoted, and the unset preview key is left out.
		Assert.Equal("ixrovik.host.docs", entry.Name);
		Assert.Contains("a,b", entry.Value);
		Assert.Contains("\"s;1\"", entry.Value);
		Assert.DoesNotContain("previewKey", entry.Value);
	}
}
