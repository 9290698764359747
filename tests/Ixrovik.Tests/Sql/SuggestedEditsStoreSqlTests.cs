/*
 * Runs SuggestedEditsStore against the shared SQL database. It registers a throwaway unversioned
 * content store and puts a catalog holding it into the static ContractBrowseTree.Stores, then
 * creates, reads, conditionally updates and deletes one suggestion. The previous catalog goes back
 * in a finally block.
 */
using Ixrovik.Content;
using Ixrovik.Operations;
using Ixrovik.Providers;
using Ixrovik.Server;
using Ixrovik.SuggestedEdits;
using Xunit;

namespace Ixrovik.Tests.Sql;

/// <summary>
/// Classes in the Sql collection are not run in parallel by xUnit, and each receives the same
/// SqlDatabaseFixture.
/// </summary>
[Collection("Sql")]
public sealed class SuggestedEditsStoreSqlTests
{
	private readonly SqlDatabaseFixture _db;

	public SuggestedEditsStoreSqlTests(SqlDatabaseFixture db) => _db = db;

	[Fact]
	public async Task ASuggestionRoundTripsAndChangesOnlyForItsAuthorAtTheVersionLastSeen()
	{
		// Suggestions are written only at an exact version of a registered store; this one is unversioned.
		var storeId = "sugg-" + Guid.NewGuid().ToString("N")[..8];
		var registry = new InMemoryContentStoreRegistry();
		registry.Register(new ContentStoreRegistration(new ContentStore(storeId, storeId, "test", true), Array.Empty<object>()));
		// ContractBrowseTree.Stores is static and process-wide, so it is captured here and
		// restored in finally. Without that, the swapped catalog would stay visible to every later
		// test.
		var previous = ContractBrowseTree.Stores;
		ContractBrowseTree.Stores = new CatalogContentStores(registry);
		try
		{
			var store = new SuggestedEditsStore(_db.ConnectionString);
			var page = Guid.NewGuid();
			var seen = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
			var edit = new SuggestedEdit
			{
				Id = Guid.NewGuid(), MainItemStore = storeId, TargetStore = storeId, MainItemId = page, MainItemLanguage = "en",
				ItemId = page, ItemLanguage = "en", FieldId = Guid.NewGuid(), OldValue = "Helo", NewValue = "Hello",
				Author = "anna", Created = seen, Status = "Pending", UpdatedBy = "anna", Updated = seen, Type = "field",
			};
			Assert.True(await store.TryCreateSuggestedEditAsync(edit));
			// A second create with the same Id returns false instead of throwing, so creation
			// inserts only when the id is absent.
			Assert.False(await store.TryCreateSuggestedEditAsync(edit));

			var stored = await store.GetSuggestedEditByIdAsync(edit.Id);
			Assert.Equal("Hello", stored.NewValue);
			// The edit never set ItemVersion, so it reads back as null for this unversioned store.
			Assert.Null(stored.ItemVersion);
			Assert.Equal(edit.Id, Assert.Single(await store.GetSuggestedEditsByMainItemAsync(storeId, page, "*", null)).Id);

			stored.Status = "Accepted";
			stored.Updated = seen.AddMinutes(1);
			// Updates are conditional. A different user fails, and so does the author with a
			// last-seen time one second off. The author spelled in capitals with the exact time
			// and a lower-case "pending" succeeds, so both the user and the expected status
			// compare without regard to case.
			Assert.False(await store.TryUpdateSuggestedEditAsync(stored, seen, "Pending", "ben", false));
			Assert.False(await store.TryUpdateSuggestedEditAsync(stored, seen.AddSeconds(1), "pending", "anna", false));
			Assert.True(await store.TryUpdateSuggestedEditAsync(stored, seen, "pending", "ANNA", false));
			Assert.Equal("Accepted", (await store.GetSuggestedEditByIdAsync(edit.Id)).Status);

			await store.DeleteSuggestedEditAsync(stored);
			Assert.Null(await store.GetSuggestedEditByIdAsync(edit.Id));
		}
		finally
		{
			ContractBrowseTree.Stores = previous;
		}
	}
}
