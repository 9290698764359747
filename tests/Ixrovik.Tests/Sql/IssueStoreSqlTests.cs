using Ixrovik.Models;
using Ixrovik.Tasks;
using Xunit;

namespace Ixrovik.Tests.Sql;

[Collection("Sql")]
public sealed class IssueStoreSqlTests
{
	private readonly SqlDatabaseFixture _db;

	public IssueStoreSqlTests(SqlDatabaseFixture db) => _db = db;

	[Fact]
	public async Task AnIssueTakesANewRowVersionOnEveryWrite()
	{
		var store = new IssueStore(_db.ConnectionString);
		var now = DateTime.UtcNow;
		var issue = new GoalIssue
		{
			IssueId = Guid.NewGuid(), GoalId = Guid.NewGuid(), SubjectType = "Item", SubjectKey = "home", CategoryKey = "spelling",
			Title = "Misspelt heading", Disposition = "Open", FirstSeenAt = now, LastSeenAt = now, UpdatedAt = now, CreatedBy = "anna",
		};

		var inserted = await store.TransactionAsync(async (db, tx) => { await IssueStore.SaveAsync(db, tx, issue, insert: true); return issue.Version; });
		issue.Title = "Misspelt heading on the home page";
		var updated = await store.TransactionAsync(async (db, tx) => { await IssueStore.SaveAsync(db, tx, issue, insert: false); return issue.Version; });

		Assert.NotEqual(inserted, updated);
		var read = await store.GetAsync(issue.IssueId);
		Assert.Equal((updated, "Misspelt heading on the home page"), (read.Version, read.Title));
	}
}
