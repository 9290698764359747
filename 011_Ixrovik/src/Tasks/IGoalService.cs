/*
 * Declares goal and subgoal operations: goal template catalogs for one project or for a set of
 * scoped projects, goals with coverage for several projects, and create, update and delete calls
 * that each carry a GoalActorContext.
 */
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Tasks;

public interface IGoalService
{
    Task<List<GoalTemplateDefinition>> GetGoalCatalogForProjectAsync(Guid projectId);
    (List<GoalTemplateDefinition> Catalog, Dictionary<string, string> Specs) GetGoalCatalogAndSpecsForProjects(Guid selectedProjectId, IEnumerable<Project> scopedProjects);

    Task<List<Goal>> GetGoalsWithCoverageAsync(IEnumerable<Guid> projectIds);

    Task<Goal> CreateGoalAsync(CreateGoalRequest request, GoalActorContext actor);
    Task<Goal> UpdateGoalAsync(UpdateGoalRequest request, GoalActorContext actor);
    Task DeleteGoalAsync(Guid goalId, GoalActorContext actor);

    Task<Subgoal> CreateSubgoalAsync(CreateSubgoalRequest request, GoalActorContext actor);
    Task<Subgoal> UpdateSubgoalAsync(UpdateSubgoalRequest request, GoalActorContext actor);
    Task DeleteSubgoalAsync(Guid subgoalId, GoalActorContext actor);
}
