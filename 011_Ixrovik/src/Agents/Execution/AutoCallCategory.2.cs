using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Markup;

namespace Ixrovik.Agents.Execution;

/// <summary>The plain facts about one call that decide its category.</summary>
public sealed class AutoCallFacts
{
    public string FunctionName { get; set; }
    public JObject Arguments { get; set; }
    public ApprovalInfo Evaluation { get; set; }
    public bool IsOutboundMcp { get; set; }
    public bool IsConfiguredJavaScriptTool { get; set; }
    public Guid? AgentProfileId { get; set; }
    public ISet<string> ProtectedFieldIds { get; set; }
    public bool? StartsAutonomousProjectWork { get; set; }
    public bool? WorkflowCommandGoesLive { get; set; }
}

/// <summary>The project or task a project-agent call can start or release work on.</summary>
public sealed class AutoProjectWorkTarget
{
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
}

/// <summary>
/// The deterministic categories that keep a call from automatic approval or send it to the
/// reviewer.
/// </summary>
public static class AutoCallCategoryRules
{
    public const string FilesystemPermissions = "filesystem-permissions";

    public const string AccessAndDelegation = "access";
    public const string Publishing = "publishing";
    public const string External = "external";
    public const string ProtectedFields = "protected-fields";
    public const string SharedMemories = "shared-memories";
    public const string AgentStart = "agent-start";
    public const string AutonomousAgentWork = "autonomous-agent-work";
    public const string ExecutableContent = "executable-content";

    /// <summary>The standard protected field ids, read from <see cref="ProtectedSystemFields"/>.</summary>
    public static IEnumerable<Guid> ProtectedStandardFieldIds() => ProtectedSystemFields.FieldIds;

    /// <summary>
    /// A field name that is protected in addition to the standard protected fields.
    /// </summary>
    public const string ReviewerModelFieldName = "Reviewer Model";

    public static bool IsProtectedFieldName(string name)
    {
        // Case-insensitive, so a differently cased name still matches.
        if (string.Equals(name, ReviewerModelFieldName, StringComparison.OrdinalIgnoreCase)) return true;
        return ProtectedSystemFields.IsProtectedName(name);
    }

    /// <summary>
    /// Resolves the category for a call from plain facts. Returning
    /// <see cref="AutoCallCategory.None"/> here means only that no category applies.
    /// </summary>
    public static AutoCallCategory Resolve(AutoCallFacts facts)
    {
        // No facts give no category; the call keeps whatever route its other checks give it.
        if (facts == null) return AutoCallCategory.None;

        // Checked first, so no static policy or tool-specific rule can downgrade an outbound MCP
        // call.
        if (facts.IsOutboundMcp)
        {
            // An outbound call's effects live inside another process Ixrovik cannot see into.
            return AutoCallCategory.HumanOnly(External,
                "Calls an external MCP server, whose effects Ixrovik cannot see.");
        }

        var args = facts.Arguments;
        // True only when the static evaluation requires approval; a null evaluation counts as not
        // required.
        var staticReviewNeeded = facts.Evaluation?.Status == ApprovalStatus.Required;

        // A category the static tool policy table holds for this tool wins.
        var staticFact = AgentToolPolicies.Of(facts.FunctionName)?.AutoCallCategory;
        // A category from the policy table is returned before the executable-content scan, so that
        // scan never overrides it.
        if (staticFact != null) return staticFact;

        // A value-writing tool whose arguments hold executable markup needs a person.
        if (ValueWritingTools.Contains(facts.FunctionName ?? string.Empty))
        {
            // Scans every string value nested anywhere in the arguments, not only known field
            // values.
            var executable = ExecutableValueIn(args);
            if (executable != null)
            {
                return AutoCallCategory.HumanOnly(
                    ExecutableContent,
                    $"Writes a value that holds executable content ({executable}); only a person can approve it.");
            }
        }

        switch ((facts.FunctionName ?? string.Empty).ToLowerInvariant())
        {
            case "create-agent-profile":
                return AutoCallCategory.HumanOnly(
                    AccessAndDelegation,
                    "Creates an agent profile, which grants instructions, tools and models.");

            case "switch-profile":
                return AutoCallCategory.HumanOnly(
                    AccessAndDelegation,
                    "Switches the agent to another profile, which changes its instructions and tools.");

            case "load-skills":
                // Only a skill the profile does not allow changes what the agent can do.
                return staticReviewNeeded
                    ? AutoCallCategory.HumanOnly(
                        AccessAndDelegation,
                        "Loads a skill the profile does not allow, which adds instructions and tools.")
                    : AutoCallCategory.None;

            case "spawn-agent":
                // Starting an agent under the current profile goes to the reviewer; any other
                // profile needs a person.
                return Guid.TryParse(Text(args, "profileId"), out var spawnedProfile)
                    && spawnedProfile == facts.AgentProfileId
                    ? AutoCallCategory.ReviewRequired(AgentStart,
                        "Starts another agent; the reviewer checks the task it receives.")
                    : AutoCallCategory.HumanOnly(AccessAndDelegation,
                        "Starts an agent with a different profile, which changes its instructions and tools.");

            case "assign-task":
                // Any non-blank assignee starts the task; the id is not checked to parse.
                return !string.IsNullOrWhiteSpace(Text(args, "assigneeAgentProfileId"))
                    ? AutoCallCategory.ReviewRequired(AgentStart,
                        "Assigns the task to an agent, which starts it; the reviewer checks the task.")
                    : AutoCallCategory.None;

            case "apply-decision":
            case "create-task":
            case "update-task":
                // A call that starts work goes to review unless the caller knows it does not; an
                // unknown (null) value counts as starting work.
                return GetProjectWorkTarget(facts.FunctionName, args, null) is not null
                       && facts.StartsAutonomousProjectWork != false
                    ? AutoCallCategory.ReviewRequired(AutonomousAgentWork,
                        "Starts or releases agent work in a project whose agents run without approvals.")
                    : AutoCallCategory.None;

            // The guard falls to default when the command is known not to go live, which gives no
            // category.
            case "execute-workflow-command"
                when facts.WorkflowCommandGoesLive != false:
                // Anything but a command known not to go live needs a person.
                return AutoCallCategory.HumanOnly(Publishing,
                    "The workflow command can publish or finish the item's workflow.");

            case "send-email":
                return AutoCallCategory.HumanOnly(External, "Sends an email.");

            case "create-review":
                return AutoCallCategory.HumanOnly(External,
                    "Creates a review and invites people.");

            case "update-review":
                return UpdateReviewNeedsPerson(args)
                    ? AutoCallCategory.HumanOnly(External,
                        "Invites reviewers or removes the review password.")
                    : AutoCallCategory.None;

            case "execute-javascript":
                // A configured tool keeps the ordinary route. Ad-hoc model JavaScript is opaque.
                return !facts.IsConfiguredJavaScriptTool
                    ? AutoCallCategory.HumanOnly(External,
                        "Runs ad-hoc code, whose effects Ixrovik cannot see before it runs.")
                    : AutoCallCategory.None;

            case "memory-write":
                // Only a write the static evaluation requires approval for needs a person.
                return staticReviewNeeded
                    ? AutoCallCategory.HumanOnly(SharedMemories,
                        "Writes a memory other agents and people will see.")
                    : AutoCallCategory.None;

            case "edit-fields":
                // Field references may be names or ids; either form counts.
                return WritesProtectedField(
                    EditFieldsFieldReferences(args),
                    facts.ProtectedFieldIds)
                    ? AutoCallCategory.HumanOnly(ProtectedFields,
                        "Changes access, workflow, publishing or reviewer settings.")
                    : AutoCallCategory.None;

            case "create-item":
                return WritesProtectedField(
                    CreateItemFieldReferences(args),
                    facts.ProtectedFieldIds)
                    ? AutoCallCategory.HumanOnly(ProtectedFields,
                        "Sets access, workflow, publishing or reviewer settings on the new item.")
                    : AutoCallCategory.None;

            default:
                return AutoCallCategory.None;
        }
    }

    /// <summary>The project and task a project-agent call can start or release work on.</summary>
    public static AutoProjectWorkTarget GetProjectWorkTarget(
        string functionName,
        JObject args,
        Guid? agentTaskId) =>
        functionName?.ToLowerInvariant() switch
        {
            "update-task" when string.Equals(
                    Text(args, "status")?.Trim(), "Done", StringComparison.OrdinalIgnoreCase)
                => new AutoProjectWorkTarget { TaskId = ParseGuid(Text(args, "taskId")) },
            "create-task" when !string.IsNullOrWhiteSpace(Text(args, "templateId"))
                => new AutoProjectWorkTarget { ProjectId = ParseGuid(Text(args, "projectId")) },
            "apply-decision"
                => new AutoProjectWorkTarget { TaskId = agentTaskId },
            _ => null,
        };

    public static IEnumerable<string> EditFieldsFieldReferences(JObject args) =>
        (args?["fields"] as JArray)?
            .OfType<JObject>()
            .Select(field => Text(field, "field"))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            ?? Enumerable.Empty<string>();

    public static IEnumerable<string> CreateItemFieldReferences(JObject args) =>
        (args?["initialFields"] as JObject)?.Properties().Select(property => property.Name)
        ?? Enumerable.Empty<string>();

    public static bool WritesProtectedField(IEnumerable<string> fieldReferences, ISet<string> protectedFieldIds)
    {
        foreach (var name in fieldReferences ?? Enumerable.Empty<string>())
        {
            var reference = name?.Trim();
            if (string.IsNullOrEmpty(reference)) continue;
            if (IsProtectedFieldName(reference)) return true;
            // Protected ids are stored as strings and compared as parsed Guids, so formatting or
            // case differences still match.
            if (Guid.TryParse(reference, out var guid)
                && protectedFieldIds != null
                && protectedFieldIds.Any(protectedId => Guid.TryParse(protectedId, out var parsed)
                                                        && parsed == guid))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A person decides when the update invites a reviewer with an address or clears the review
    /// password.
    /// </summary>
    public static bool UpdateReviewNeedsPerson(JObject args)
    {
        // Without arguments, a person decides rather than guess.
        if (args == null) return true;

        if (args["reviewersToAdd"] is JArray reviewers
            && reviewers.OfType<JObject>().Any(reviewer =>
                !string.IsNullOrWhiteSpace(Text(reviewer, "email"))))
        {
            return true;
        }

        // Only an explicit string that is empty or blank counts as removing the password; an
        // absent or null secret does not.
        return args["secret"] is JValue secret
               && secret.Type == JTokenType.String
               && string.IsNullOrWhiteSpace((string)secret);
    }

    /// <summary>
    /// The executable markup found in the first string value of the token that holds any, or null.
    /// </summary>
    private static string ExecutableValueIn(JToken token)
    {
        switch (token)
        {
            case JObject obj:
                foreach (var property in obj.Properties())
                {
                    // Depth-first, property order; the first executable string found is reported.
                    if (ExecutableValueIn(property.Value) is { } inside) return inside;
                }

                break;

            case JArray array:
                foreach (var element in array)
                {
                    if (ExecutableValueIn(element) is { } inside) return inside;
                }

                break;

            case JValue value when value.Type == JTokenType.String:
                return ExecutableMarkup.Find((string)value);
        }

        return null;
    }

    private static string Text(JObject obj, string name)
    {
        // Property names match ignoring case, so "ProfileId" and "profileid" read the same value.
        var value = obj?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        return value == null
            ? null
            : value.Type == JTokenType.String ? (string)value : value.ToString();
    }

    private static Guid? ParseGuid(string value) =>
        Guid.TryParse(value, out var guid) ? guid : null;
}

/// <summary>The tools whose arguments are scanned for executable content.</summary>
file static class ValueWritingTools
{
    public static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "edit-fields", "create-item", "add-component", "suggest-field-edit",
    };

    public static bool Contains(string name) => Names.Contains(name);
}
