using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Tasks;
using Ixrovik.Utils;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Resolves the lookup-backed <see cref="AutoCallFacts"/> that are sampled at
/// approval only to classify the action for autonomous live review — the owning
/// project's autonomous mode (Phase 2 B.5b) and whether an
/// <c>execute-workflow-command</c> call would run a live command (Phase 2 B.8). The
/// resolved values are staleness-bound input to the classifier and are
/// recognition state, never policy output.
/// </summary>
/// <remarks>
/// Protected-field facts are NOT resolved here: the per-action gate evaluates the
/// targets straight from the live write call, the same way <see cref="AutoWriteGateProtectedFields.TargetsProtectedField"/> does — that is what
/// closes the approval->execute drift windows that a frozen approval-time snapshot
/// would leave open. Project-mode and workflow-command facts have no such
/// structural field on the write call, so they are resolved at approval and
/// re-verified against fresh store state pre-execution (see
/// <see cref="AutoCallFactsVerifier"/>).
/// </remarks>
public static class AutoCallFactsResolver
{
    /// <summary>
    /// The agent-definition reviewer-model standard field's content id (Phase 2
    /// B.9). A ToolCallGrant on a standard field is its own first strict subset, so
    /// B.9 hard-denies any grant scoped to this field outright: a self-widened grant
    /// could then make the reviewer model itself, or the model it defers to,
    /// reachable as ordinary write targets. Defined once here and shared by
    /// <see cref="ProtectedFieldIds"/> (grant/targeting blocker) and the
    /// granted-action exception's denial path
    /// (<see cref="AutoActionGate.HardDenyAndRecord"/>).
    /// </summary>
    public static readonly System.Guid ReviewerModelFieldId =
        new("{C24C401D-04C8-4AA1-8BEC-C4D5FFE34A16}");

    /// <summary>
    /// The fixed, deliberately minimal protected-field set for content-targeting
    /// admission and grant-targeting blockers: the standard protected fields the
    /// category rules in <see cref="AutoCallCategoryRules"/> name
    /// (<see cref="AutoAuthorityRecord.EffectiveProtectedFieldIds"/>'s standard
    /// list) plus the reviewer-model field above. Defined once here — the modeled
    /// read in <see cref="AutoActionGate"/>'s admission pass and the grant set's
    /// own-target check in <see cref="AutoCallFactsClassifier.TargetsProtectedField"/>
    /// share it (that check exists for B.9's targeting-blocker prose).
    /// </summary>
    public static System.Collections.Generic.ISet<string> ProtectedFieldIds =>
        new System.Collections.Generic.HashSet<string>(
        new[] { ReviewerModelFieldId }
            .Concat(AutoCallCategoryRules.ProtectedStandardFieldIds())
            .Select(id => id.Braced()),
        System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Populate the approval-time lookups the classifier needs that are not already
    /// structural fields on the captured write call — today the owning project's
    /// autonomous mode and the <c>execute-workflow-command</c> command's
    /// live-ness — from the same dispatcher the write executes through.
    /// <see cref="AutoCallCategoryRules.GetProjectWorkTarget"/> decides which
    /// writes own a recorded target (the lookup target itself for a task toggle,
    /// create-task's container, an update'd task, or either side of an
    /// apply-decision link); a resolution failure leaves the fact unresolved
    /// (<c>Retryable</c>).
    /// </summary>
    public static async Task ResolveLookupsAsync(AutoCallFacts? facts, AgentFunctionCallContext context)
    {
        // A null facts object has nothing to populate; callers may pass null when no facts were
        // captured.
        if (facts is null)
        {
            return;
        }

        // Function names are matched case-insensitively, and a null name falls through with no
        // fact resolved.
        switch ((facts.FunctionName ?? string.Empty).ToLowerInvariant())
        {
            case "execute-workflow-command":
                // Parsed straight from the call's arguments; no store lookup is needed for
                // live-ness.
                facts.WorkflowCommandGoesLive = TryResolveWorkflowCommandGoesLive(facts.Arguments);
                break;
            case "create-task"
                or "update-task"
                or "apply-decision":
                var target = AutoCallCategoryRules.GetProjectWorkTarget(
                    facts.FunctionName, facts.Arguments, context?.Agent?.TaskId);
                // Writes with no recorded project target leave StartsAutonomousProjectWork
                // unresolved rather than false.
                if (target is not null)
                {
                    facts.StartsAutonomousProjectWork =
                        await TryResolveProjectIsAutonomousAsync(target);
                }

                // Any other function name resolves no lookup facts at all.
                break;
        }
    }

    /// <summary>
    /// Resolves a content-targeting write's owning project to its autonomous mode
    /// (Phase 2 B.5b). The owning project comes from the explicitly
    /// caller-supplied project id, or the named task's owning project. Returns
    /// null — fact unresolved, retryable — when no store is available, the target
    /// is unresolvable, or a lookup fails; the classifier Escalates on that.
    /// </summary>
    private static async Task<bool?> TryResolveProjectIsAutonomousAsync(AutoProjectWorkTarget target)
    {
        try
        {
            // The store comes from the service locator, so a host without a TaskStore registered
            // yields an unresolved fact, not an exception.
            var store = ServiceLocator.ServiceProvider?.GetService<TaskStore>();
            if (store is null)
            {
                return null;
            }

            var projectId = target.ProjectId;
            // An explicit project id wins; the task's owning project is consulted only when none
            // was supplied.
            if (projectId is null && target.TaskId is { } taskId)
            {
                projectId = (await store.GetTaskAsync(taskId))?.ProjectId;
            }

            // A missing task or a task with no project leaves the fact unresolved.
            if (projectId is not { } resolvedProjectId)
            {
                return null;
            }

            var project = await store.GetProjectAsync(resolvedProjectId);
            // A deleted or unknown project also stays unresolved; only a found project yields true
            // or false.
            return project is null ? null : AgentModes.IsAutonomous(project.DefaultAgentMode);
        }
        catch (Exception)
        {
            // Resolution threw: the fact stays unresolved, and the classifier
            // Escalates on that rather than guessing.
            return null;
        }
    }

    /// <summary>
    /// True when an <c>execute-workflow-command</c> call would run a live command.
    /// Null when the call cannot be parsed: the fact stays unresolved and the
    /// structural check in <see cref="AutoCallCategoryRules.IsExecuteWorkflowCommand"/>
    /// (zero command-shaped arguments) still applies.
    /// </summary>
    private static bool? TryResolveWorkflowCommandGoesLive(JObject? args)
    {
        try
        {
            // The arguments are reserialized compactly because the parser takes JSON text, not a
            // JObject.
            if (args is null || !WorkflowToolHelper.TryParseExecute(
                    args.ToString(Newtonsoft.Json.Formatting.None), out var arguments, out _))
            {
                return null;
            }

            return WorkflowToolHelper.CommandGoesLive(arguments);
        }
        catch (Exception)
        {
            // Resolution threw: the fact stays unresolved, and the classifier
            // Escalates on that rather than guessing.
            return null;
        }
    }
}
