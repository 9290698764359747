/*
 * Runs the issue store against the shared database. It checks that an issue gets a new row version
 * on each save, and that the issue list counts a goal's issues by disposition and unresolved
 * severity. Writes go through TransactionAsync, which hands the callback a connection and
 * transaction and returns the callback's value.
 */
using System.Data.SqlClient;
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

		// SaveAsync leaves the new version on the issue object, so each transaction returns it for
		// comparison.
		var inserted = await store.TransactionAsync(async (db, tx) => { await IssueStore.SaveAsync(db, tx, issue, insert: true); return issue.Version; });
		issue.Title = "Misspelt heading on the home page";
		var updated = await store.TransactionAsync(async (db, tx) => { await IssueStore.SaveAsync(db, tx, issue, insert: false); return issue.Version; });

		Assert.NotEqual(inserted, updated);
		var read = await store.GetAsync(issue.IssueId);
		// Reading back gives the version from the second save together with the updated title.
		Assert.Equal((updated, "Misspelt heading on the home page"), (read.Version, read.Title));
	}

	[Fact]
	public async Task TheIssueListTalliesTheGoalsIssuesAsCounts()
	{
		var store = new IssueStore(_db.ConnectionString);
		var goalId = Guid.NewGuid();
		var now = DateTime.UtcNow;
		await store.TransactionAsync(async (db, tx) =>
		{
			// The goal row is written with raw SQL in the same transaction as its issues.
			using var goal = new SqlCommand("INSERT INTO [Ixrovik.Tasks.Goals] (GoalId, ProjectId, Title, Status, CreatedBy, CreatedByType, UpdatedBy, UpdatedByType) VALUES (@goal, @project, 'Clean copy', 'Open', 'anna', 'user', 'anna', 'user')", db, tx);
			goal.Parameters.AddWithValue("@goal", goalId);
			goal.Parameters.AddWithValue("@project", Guid.NewGuid());
			await goal.ExecuteNonQueryAsync();
			// Two open issues, one high and one low, and one resolved high issue.
			foreach (var (disposition, severity) in new[] { ("Open", "high"), ("Open", "low"), ("Resolved", "high") })
				await IssueStore.SaveAsync(db, tx, new GoalIssue
				{
					IssueId = Guid.NewGuid(), GoalId = goalId, SubjectType = "Item", SubjectKey = "home", CategoryKey = "spelling", Title = "Misspelt heading",
					Disposition = disposition, Severity = severity, FirstSeenAt = now, LastSeenAt = now, UpdatedAt = now, CreatedBy = "anna",
				}, insert: true);
			return 0;
		});

		var list = await store.ListAsync(new[] { goalId }, new IssueQuery { GoalId = goalId });

		// Totals are three issues, two open and one resolved, and one unresolved high, since the
		// resolved high issue is not counted as unresolved.
		Assert.Equal((3, 2, 1, 1), (list.Totals.Total, list.Totals.Open, list.Totals.Resolved, list.Totals.UnresolvedBySeverity["high"]));
	}
}
