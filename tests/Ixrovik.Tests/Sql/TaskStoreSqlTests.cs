/*
 * Drives TaskStore against the SQL fixture through a single project. Two tasks get sequential keys
 * from the project prefix, and a BlockedBy dependency keeps the agent task off the runnable list
 * and unclaimable. Once the blocker is Done, the agent task can be claimed exactly once, which
 * sets it to InProgress under the claim id.
 */
using Ixrovik.Models;
using Ixrovik.Tasks;
using Xunit;

namespace Ixrovik.Tests.Sql;

[Collection("Sql")]
public sealed class TaskStoreSqlTests
{
	private readonly SqlDatabaseFixture _db;

	public TaskStoreSqlTests(SqlDatabaseFixture db) => _db = db;

	private static TaskItem NewTask(Guid project, string title, string assigneeType = null, string assigneeId = null) => new()
	{
		TaskId = Guid.NewGuid(), ProjectId = project, TaskType = "Task", Title = title, Status = "Todo",
		AssigneeType = assigneeType, AssigneeId = assigneeId, CreatedBy = "anna",
	};

	[Fact]
	public async Task TasksTakeProjectKeysAndOnlyAnUnblockedAgentTaskCanBeClaimedOnce()
	{
		var store = new TaskStore(_db.ConnectionString);
		var project = await store.CreateProjectAsync(new Project
		{
			ProjectId = Guid.NewGuid(), Title = "Spring launch", Status = "Active", TaskPrefix = "SPR", MaxConcurrentAgents = 2, CreatedBy = "anna",
		});
		var first = await store.CreateTaskAsync(NewTask(project.ProjectId, "Write copy"));
		var second = await store.CreateTaskAsync(NewTask(project.ProjectId, "Translate copy", "Agent", "translator"));
		await store.AddDependencyAsync(new TaskDependency
		{
			DependencyId = Guid.NewGuid(), TaskId = second.TaskId, DependsOnTaskId = first.TaskId, DependencyType = "BlockedBy",
		});

		// Keys are the prefix, a dash and a per-project counter starting at 1. Sorting by key
		// keeps the check independent of the order the store returns rows in.
		Assert.Equal(new[] { "SPR-1", "SPR-2" }, (await store.GetTasksForProjectAsync(project.ProjectId)).OrderBy(t => t.TaskKey).Select(t => t.TaskKey));
		Assert.Equal(first.TaskId, Assert.Single(await store.GetRunnableTasksAsync(project.ProjectId)).TaskId);
		Assert.False(await store.TryClaimTaskForLaunchAsync(second.TaskId, Guid.NewGuid()));

		await store.UpdateTaskAsync(new UpdateTaskRequest { TaskId = first.TaskId, Status = "Done" }, "anna");
		var claim = Guid.NewGuid();
		Assert.True(await store.TryClaimTaskForLaunchAsync(second.TaskId, claim));
		// A second claim with a new id fails, so an existing claim cannot be taken over.
		Assert.False(await store.TryClaimTaskForLaunchAsync(second.TaskId, Guid.NewGuid()));
		var claimed = await store.GetTaskAsync(second.TaskId);
		Assert.Equal(("InProgress", claim), (claimed!.Status, claimed.AssignedAgentId!.Value));
	}
}
