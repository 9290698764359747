/*
 * Fills in issue, issue-action and QA-check settings that a saved project template leaves null,
 * copying them from the stored template's goal with the same id. It also rejects a save that
 * changes the key of a QA check whose id already exists on that stored goal. The saved template is
 * changed in place.
 */
using Ixrovik.Ai;

namespace Ixrovik.Tasks;

internal static class GoalIssueConfigurationMerge
{
    internal static void KeepOmitted(ProjectTemplateDefinition saved, ProjectTemplateDefinition existing)
    {
        ArgumentNullException.ThrowIfNull(saved);
        if (existing is null) return;
        // Null goals and empty ids are skipped; if two stored goals share an id, the first one
        // wins.
        var goals = existing.GoalTemplates
            .Where(goal => goal is not null && goal.Id != Guid.Empty)
            .GroupBy(goal => goal.Id)
            .ToDictionary(group => group.Key, group => group.First());

        foreach (var requested in saved.GoalTemplates)
        {
            if (!goals.TryGetValue(requested.Id, out var stored)) continue;
            // Keys are compared only when the request supplies checks, and before any omitted list
            // is filled from the stored one.
            if (requested.QaChecks is not null) RequireImmutableKeys(requested.QaChecks, stored.QaChecks);
            requested.Issues ??= stored.Issues;
            requested.IssueActions ??= stored.IssueActions;
            requested.QaChecks ??= stored.QaChecks;
        }
    }

    private static void RequireImmutableKeys(
        IEnumerable<Models.QaCheckDefinition> requested,
        IReadOnlyCollection<Models.QaCheckDefinition> stored)
    {
        if (stored is null) return;
        foreach (var check in requested.Where(check => check is not null && check.Id != Guid.Empty))
        {
            var old = stored.FirstOrDefault(candidate => candidate is not null && candidate.Id == check.Id);
            if (old is not null && !string.Equals(old.Key, check.Key, StringComparison.Ordinal))
                throw new ArgumentException("Check keys are immutable: " + old.Key);
        }
    }
}
