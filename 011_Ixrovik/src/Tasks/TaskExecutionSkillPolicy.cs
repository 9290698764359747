/*
 * Builds the skill list a task requires: the extra skills without empty or duplicate IDs, plus the
 * execution skill in some cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Tasks;

/// <summary>Separates execution from decision-point response and required skill resolution.</summary>
public static class TaskExecutionSkillPolicy
{
    public static readonly Guid ExecutionSkillId =
        new Guid("017113b4-9d45-454d-86a9-64e1a03cd38a");

    public static System.Collections.Generic.List<System.Guid> ResolveRequiredSkills(
        System.Collections.Generic.IEnumerable<System.Guid> extraSkillIds,
        string taskType,
        bool managedTodoList)
    {
        var extra = (extraSkillIds ?? System.Linq.Enumerable.Empty<System.Guid>()).Where(id => id != System.Guid.Empty).Distinct().ToList();
        bool decisionPoint = string.Equals(taskType, "DecisionPoint", StringComparison.OrdinalIgnoreCase);
        // The execution skill is appended last, only for tasks that are neither DecisionPoint nor
        // on a managed to-do list; a supplied one is kept regardless.
        if (!managedTodoList && !decisionPoint && !extra.Contains(ExecutionSkillId)) extra.Add(ExecutionSkillId);
        return extra;
    }
}
