using Ixrovik.Agents;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Settings;

namespace Ixrovik.Ai;

/// <summary>
/// Result of one load_tools call, fed back to the model so it can see what actually happened.
/// </summary>
public class ToolLoadOutcome
{
    /// <summary>Tools that were newly added to the agent's loaded set on this call.</summary>
    public List<string> NewlyLoaded { get; } = new();

    /// <summary>Requested tools that were already loaded - a benign no-op.</summary>
    public List<string> AlreadyLoaded { get; } = new();

    /// <summary>Requested tools that are already directly callable this agent loop.</summary>
    public List<string> AlreadyAvailable { get; } = new();

    /// <summary>Requested tools that do not exist in this agent's On-Demand menu.</summary>
    public List<string> Rejected { get; } = new();
}

/// <summary>
/// Performs the actual loading of On-Demand tools onto an agent. Shared by the model-facing
/// load_tools function and explicit bootstrap requests (HAPA work items preloading their pattern).
/// All constraint checking happens here, NEVER in the prompt or the model: only tools in the
/// profile's On-Demand menu can be loaded, and the menu itself is the constraint.
/// </summary>
public class AgentToolLoadService : IAgentToolLoadService
{
    private readonly IAgentRepository _agentRepository;
    private readonly IAgentPersistentLogService _agentPersistentLogService;
    private readonly Ixrovik.ITraceLog _traceLog;

    public AgentToolLoadService(IAgentRepository agentRepository,
        IAgentPersistentLogService agentPersistentLogService,
        Ixrovik.ITraceLog traceLog)
    {
        _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
        // Unlike the repository, these two may be null; every use is guarded.
        _agentPersistentLogService = agentPersistentLogService;
        _traceLog = traceLog;
    }

    /// <summary>
    /// Loads the requested tools into the agent's loaded set for the duration of the current agent
    /// process. Unknown names are rejected (and reported with the menu in the tool result);
    /// requesting an already-loaded tool is a harmless no-op, never an error.
    /// </summary>
    public async Task<ToolLoadOutcome> LoadToolsAsync(Agent agent, AgentProfile profile,
        IReadOnlyCollection<string> requestedNames,
        string loadedBy, string reason, IEnumerable<string> alreadyCallableToolNames = null)
    {
        if (agent == null) throw new ArgumentNullException(nameof(agent));
        if (profile == null) throw new ArgumentNullException(nameof(profile));

        var outcome = new ToolLoadOutcome();

        // Blank entries are dropped and names trimmed before case-insensitive de-duplication, so "
        // Foo" and "foo" count as one request. A null collection is treated as empty.
        var requested = (requestedNames ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        // An empty request returns an empty outcome without touching the repository or writing any
        // log event.
        if (!requested.Any()) return outcome;

        var callableNames = new HashSet<string>(alreadyCallableToolNames ?? Enumerable.Empty<string>(),
            StringComparer.InvariantCultureIgnoreCase);

        var menu = AgentToolSetHelper.GetEligibleTools(profile, agent);
        var menuBySanitizedName = BuildSanitizedNameLookup(menu.Keys);

        // Menu names whose sanitized form is shared by more than one configured item. Whichever
        // entry dictionary lookup happens to keep first-in-export-order would load silently, and
        // the other entry could never be loaded at all - so loading them is refused, loudly.
        var collidingRawNames = new HashSet<string>(
            menuBySanitizedName.Values.Where(rawNames => rawNames.Count > 1).SelectMany(rawNames => rawNames),
            StringComparer.InvariantCultureIgnoreCase);

        // The cached list on the agent is preferred; the repository is read only when it has not
        // been populated.
        var loaded = agent.LoadedToolNames ?? await _agentRepository.GetLoadedToolNamesAsync(agent.Id);
        var loadedSet = new HashSet<string>(loaded, StringComparer.InvariantCultureIgnoreCase);

        foreach (var requestedName in requested)
        {
            var rawName = ResolveMenuName(requestedName, menu, menuBySanitizedName);

            if (rawName == null)
            {
                outcome.Rejected.Add(requestedName);
                continue;
            }

            // A name can resolve by exact key yet share its sanitized form with another entry; it
            // is refused anyway, so a collision never depends on which spelling the model used.
            if (collidingRawNames.Contains(rawName))
            {
                _traceLog?.Warn<AgentToolLoadService>(
                    $"Tool '{rawName}' in the On-Demand Tools menu of profile '{profile.Name}' collides with another entry " +
                    "after name sanitization and cannot be loaded. Rename the tool items to be unique.");
                outcome.Rejected.Add(requestedName);
                continue;
            }

            // Both spellings are checked because callable names may be raw or sanitized. Checked
            // before the loaded set, so a tool the loop can already call is reported as available
            // rather than loaded again.
            if (callableNames.Contains(requestedName) ||
                callableNames.Contains(ModelToolNameHelper.Sanitize(rawName)))
            {
                outcome.AlreadyAvailable.Add(rawName);
                continue;
            }

            if (loadedSet.Contains(rawName))
            {
                outcome.AlreadyLoaded.Add(rawName);
                continue;
            }

            // The repository may refuse the add; that is reported as Rejected so the model never
            // believes a tool loaded when it did not.
            var added = await _agentRepository.AddLoadedToolAsync(agent.Id, rawName, loadedBy, reason);

            if (!added)
            {
                outcome.Rejected.Add(requestedName);
                continue;
            }

            // Keeping the local set current means a later request resolving to the same raw name
            // (e.g. "my-tool" then "my_tool") lands in AlreadyLoaded instead of a second add.
            loadedSet.Add(rawName);
            outcome.NewlyLoaded.Add(rawName);
        }

        if (outcome.NewlyLoaded.Any())
        {
            // Merges into the agent's cached list so later calls in the same process see the new
            // tools without re-reading the repository.
            agent.LoadedToolNames = (agent.LoadedToolNames ?? new List<string>())
                .Concat(outcome.NewlyLoaded)
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            _traceLog?.Info<AgentToolLoadService>($"Agent {agent.Id} loaded tools {FormatToolList(outcome.NewlyLoaded)}. Reason: {reason ?? "(none)"}");
        }

        // Runs even when nothing was newly loaded; the method itself decides whether the outcome
        // is worth recording.
        await LogPersistentEventAsync(agent, outcome, loadedBy, reason);

        return outcome;
    }

    /// <summary>
    /// Sanitized (model-facing) name to the raw menu names that map to it. Raw names may contain
    /// characters (spaces, dashes) that the model rightly avoids, so requests are normalised.
    /// </summary>
    private static Dictionary<string, List<string>> BuildSanitizedNameLookup(IEnumerable<string> rawNames)
    {
        var lookup = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase);

        foreach (var rawName in rawNames)
        {
            var sanitizedName = ModelToolNameHelper.Sanitize(rawName);

            // Names that sanitize to nothing cannot be requested by sanitized form, so they are
            // left out of the lookup. They stay reachable by exact raw name.
            if (string.IsNullOrWhiteSpace(sanitizedName)) continue;

            if (!lookup.TryGetValue(sanitizedName, out var rawNamesForName))
                lookup[sanitizedName] = rawNamesForName = new List<string>();

            rawNamesForName.Add(rawName);
        }

        return lookup;
    }

    /// <summary>
    /// Resolves a requested name to the raw menu name it identifies, or null if it does not
    /// identify exactly one tool. Ambiguous sanitized matches are refused rather than picking the
    /// first entry.
    /// </summary>
    private static string ResolveMenuName(string requestedName,
        Dictionary<string, (string GroupName, AgentToolConfig Tool)> menu,
        Dictionary<string, List<string>> menuBySanitizedName)
    {
        if (menu.TryGetValue(requestedName, out var exactMatch))
            return exactMatch.Tool?.Key ?? requestedName;

        // Count == 1 is required: when two raw names sanitize alike, resolving to either would
        // hide the other, so the request falls through to null and is rejected.
        if (menuBySanitizedName.TryGetValue(requestedName, out var rawNames) && rawNames.Count == 1)
            return rawNames[0];

        return null;
    }

    private static string FormatToolList(IEnumerable<string> toolNames)
    {
        var formatted = (toolNames ?? Enumerable.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => $"'{name}'")
            .ToList();

        return formatted.Any() ? string.Join(", ", formatted) : "(none)";
    }

    private async Task LogPersistentEventAsync(Agent agent, ToolLoadOutcome outcome,
        string loadedBy, string reason)
    {
        if (_agentPersistentLogService == null) return;
        // Calls that only hit already-loaded or already-available tools change nothing and are not
        // recorded.
        if (!outcome.NewlyLoaded.Any() && !outcome.Rejected.Any()) return;

        try
        {
            await _agentPersistentLogService.LogAsync(new AgentPersistentLogEvent
            {
                AgentId = agent.Id,
                ProjectId = agent.ProjectId,
                TaskId = agent.TaskId,
                EventType = "tool-load",
                Stage = outcome.NewlyLoaded.Any() ? "loaded" : "rejected",
                Status = outcome.NewlyLoaded.Any() ? "completed" : "failed",
                Source = "AgentToolLoadService.LoadToolsAsync",
                Summary = outcome.NewlyLoaded.Any()
                    ? $"Loaded tools {FormatToolList(outcome.NewlyLoaded)}"
                    : $"Rejected tool load request {FormatToolList(outcome.Rejected)}",
                Payload = new
                {
                    requestedTools = outcome.NewlyLoaded,
                    alreadyLoadedTools = outcome.AlreadyLoaded,
                    alreadyAvailableTools = outcome.AlreadyAvailable,
                    rejectedTools = outcome.Rejected,
                    reason,
                    loadedBy
                },
                Success = outcome.NewlyLoaded.Any() || !outcome.Rejected.Any()
            });
        }
        catch (Exception ex)
        {
            // A log failure is only traced, so a successful load is never reported back as an
            // error.
            _traceLog?.Warn<AgentToolLoadService>($"Failed to write tool-load persistent log event for agent {agent.Id}: {ex.Message}");
        }
    }
}
