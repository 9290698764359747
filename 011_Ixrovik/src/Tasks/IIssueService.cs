/*
 * Declares issue listing, batch creation, batch update and per-issue history, each taking a
 * GoalActorContext; ListAsync's export flag defaults to false.
 */
using Ixrovik.Models;

namespace Ixrovik.Tasks;

public interface IIssueService
{
    Task<IssueListResponse> ListAsync(IssueQuery query, GoalActorContext actor, bool export = false);
    Task<List<GoalIssue>> CreateAsync(CreateIssuesRequest request, GoalActorContext actor);
    Task<List<GoalIssue>> UpdateAsync(UpdateIssuesRequest request, GoalActorContext actor);
    Task<List<IssueHistoryEntry>> HistoryAsync(Guid issueId, GoalActorContext actor);
}
