/*
 * Checks that retrying failed embedding requests for a rebuild moves at most the given limit of
 * them back, lowest ids first.
 */
using Ixrovik.AiSearch;
using System.Data.SqlClient;
using Xunit;

namespace Ixrovik.Tests.Sql;

[Collection("Sql")]
public sealed class EmbeddingRepositorySqlTests
{
	private readonly SqlDatabaseFixture _db;

	public EmbeddingRepositorySqlTests(SqlDatabaseFixture db) => _db = db;

	[Fact]
	public async Task FailedRequestsAreRequeuedInIdOrderUpToTheLimit()
	{
		var repository = new EmbeddingRepository(null, () => new SqlConnection(_db.ConnectionString));
		// A random rebuild id keeps this test's staged rows apart from others in the shared
		// database.
		string rebuild = "rebuild-" + Guid.NewGuid().ToString("N")[..8];
		var ids = new List<long>();
		for (int i = 0; i < 3; i++)
		{
			ids.Add(await repository.StageEmbeddingRequestAsync(new StagedEmbeddingRequest
			{
				Store = "master", RebuildId = rebuild, ItemId = Guid.NewGuid(), TextContent = "Spring launch " + i,
			}));
		}
		// With maxRetries 1, the test expects a single failure to leave each request in the failed
		// state.
		foreach (var id in ids) await repository.MarkRequestFailedAsync(id, "provider unavailable", maxRetries: 1);

		// Of three failed requests, a limit of 2 retries the two lowest ids, which are listed as
		// staged again, while the third is still failed.
		Assert.Equal(2, await repository.RetryFailedRequestsAsync(rebuild, limit: 2));
		Assert.Equal(ids.Take(2), (await repository.GetStagedRequestsAsync(rebuild)).Select(r => r.Id).OrderBy(id => id));
		Assert.Equal(ids[2], Assert.Single(await repository.GetStagedRequestsAsync(rebuild, "failed")).Id);
	}
}
