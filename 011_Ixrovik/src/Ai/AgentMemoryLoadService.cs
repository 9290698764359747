/*
 * Works out which on-demand agent memories are reachable and promotes requested ones into an
 * agent's loaded set. GetReachableOnDemand gathers guidance entries from the access context's
 * scope subtree and personal entries for the profile and memory user. LoadMemoriesAsync
 * deduplicates the requested ids and caps them at three. It checks each id against that reachable
 * set, records it through the repository and sorts it into newly loaded, already loaded or
 * rejected. It then moves the promoted ids to the front of the agent's in-memory list and ends by
 * writing a persistent log event whenever something was loaded or rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Agents.Memory;
using Ixrovik.Models;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Outcome of a single LoadMemories request; per-id reasons let the agent split
    /// "already loaded" vs "unknown id" vs truncation in its summary message.
    /// </summary>
    public class MemoryLoadOutcome
    {
        /// <summary>
        /// NewlyLoaded holds accepted entries that were not in the agent's loaded ids at the start
        /// of the call. AlreadyLoaded holds accepted entries that were. Rejected holds ids that
        /// were unreachable or refused by the repository. Truncated holds ids past the first three
        /// distinct non-empty ones, which are never attempted.
        /// </summary>
        public List<AgentMemoryEntry> NewlyLoaded { get; } = new List<AgentMemoryEntry>();
        public List<AgentMemoryEntry> AlreadyLoaded { get; } = new List<AgentMemoryEntry>();
        public List<Guid> Rejected { get; } = new List<Guid>();
        public List<Guid> Truncated { get; } = new List<Guid>();
        /// <summary>
        /// True even when every accepted id was already loaded; rejections alone never make it
        /// true.
        /// </summary>
        public bool LoadedAnything => NewlyLoaded.Count > 0 || AlreadyLoaded.Count > 0;

        /// <summary>
        /// scopeId → resolved subtree path for every scope contributing to the reachable set.
        /// </summary>
        public Dictionary<Guid, string> ScopePaths { get; set; } = new Dictionary<Guid, string>();
    }

    /// <summary>
    /// On-demand memories the agent could load right now, split by scope so the model
    /// sees which are guidance (ancestor page scopes) and which are personal.
    /// </summary>
    public class ReachableOnDemandMemories
    {
        public List<AgentMemoryEntry> Guidance { get; } = new List<AgentMemoryEntry>();
        public List<AgentMemoryEntry> Personal { get; } = new List<AgentMemoryEntry>();
        /// <summary>
        /// Yields guidance before personal entries; LoadMemoriesAsync keeps the first entry per id,
        /// so a memory found in both lists resolves to its guidance entry.
        /// </summary>
        public IEnumerable<AgentMemoryEntry> All => Guidance.Concat(Personal);

        /// <summary>
        /// scopeId → resolved subtree path for every scope in the reachable lookup.
        /// </summary>
        public Dictionary<Guid, string> ScopePaths { get; set; } = new Dictionary<Guid, string>();
    }

    /// <summary>
    /// One load surface for agent memory regardless of which component triggered it.
    /// Caps the number of ids per call and emits an AgentPersistentLogEvent so the
    /// audit trail is complete by default.
    /// </summary>
    public class AgentMemoryLoadService : IAgentMemoryLoadService
    {
        private readonly IAgentMemoryService _memoryService;
        private readonly IAgentRepository _agentRepository;
        private readonly IAgentPersistentLogService _agentPersistentLogService;
        private readonly ITraceLog _traceLog;

        public AgentMemoryLoadService(
            IAgentMemoryService memoryService,
            IAgentRepository agentRepository,
            IAgentPersistentLogService agentPersistentLogService,
            ITraceLog traceLog)
        {
            _memoryService = memoryService ?? throw new ArgumentNullException(nameof(memoryService));
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            // Unlike the first two dependencies these may be null; every use checks for null
            // first.
            _agentPersistentLogService = agentPersistentLogService;
            _traceLog = traceLog;
        }

        /// <summary>
        /// Both sources are optional. Guidance is read only when the access context can resolve,
        /// and personal entries only when memory is enabled, the profile id is non-empty and the
        /// user is non-blank. An exception is logged as a warning and the partly filled result is
        /// still returned, so guidance added before a failed personal lookup is kept.
        /// </summary>
        public ReachableOnDemandMemories GetReachableOnDemand(
            AgentProfile profile,
            MemoryAccessContext accessContext,
            string memoryUser)
        {
            var result = new ReachableOnDemandMemories();

            try
            {
                if (accessContext != null && accessContext.CanResolve)
                {
                    var subtree = _memoryService.GetSubtreeEntries(accessContext);
                    result.Guidance.AddRange(subtree.Entries.Where(AgentMemoryRules.IsOnDemand));
                    // Copied into a new dictionary so the result does not share the subtree's own
                    // instance.
                    result.ScopePaths = new Dictionary<Guid, string>(subtree.ScopePaths);
                }

                if (profile != null && profile.EnableMemory && profile.Id != Guid.Empty && !string.IsNullOrWhiteSpace(memoryUser))
                {
                    var personalBundle = _memoryService.GetEntries(memoryUser, profile.Id);
                    result.Personal.AddRange(personalBundle.Where(AgentMemoryRules.IsOnDemand));
                }
            }
            catch (Exception ex)
            {
                _traceLog?.Warn<AgentMemoryLoadService>("Failed to resolve on-demand memories: " + ex.Message);
            }

            return result;
        }

        public async Task<MemoryLoadOutcome> LoadMemoriesAsync(
            Agent agent,
            AgentProfile profile,
            MemoryAccessContext accessContext,
            string memoryUser,
            IReadOnlyCollection<Guid> requestedIds,
            string loadedBy,
            string reason)
        {
            var outcome = new MemoryLoadOutcome();

            // Returns an empty outcome, which is never logged because nothing was loaded or
            // rejected.
            if (agent == null || agent.Id == Guid.Empty)
            {
                return outcome;
            }

            // Example: requested [A, A, empty, B, C, D] becomes [A, B, C, D]; A, B and C are
            // attempted and D is reported as truncated.
            var deduped = (requestedIds ?? new List<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();

            if (deduped.Count > 3)
            {
                outcome.Truncated.AddRange(deduped.Skip(3));
                deduped = deduped.Take(3).ToList();
            }

            var reachable = GetReachableOnDemand(profile, accessContext, memoryUser);
            outcome.ScopePaths = reachable.ScopePaths;

            // De-duplicate by memory id keeping the most-specific scope (reachable walks
            // the chain most-specific first).
            var reachableById = reachable.All
                .Where(e => e != null && e.Id != Guid.Empty)
                .GroupBy(e => e.Id)
                .ToDictionary(g => g.Key, g => g.First());

            // Loaded ids are hydrated lazily from the repository; if that fails the list is
            // treated as empty, so every accepted id is then reported as newly loaded.
            if (agent.LoadedMemoryIds == null)
            {
                try
                {
                    agent.LoadedMemoryIds = await _agentRepository.GetLoadedMemoryIdsAsync(agent.Id);
                }
                catch (Exception ex)
                {
                    _traceLog?.Warn<AgentMemoryLoadService>($"Failed to hydrate loaded memories for agent {agent.Id}: {ex.Message}");
                    agent.LoadedMemoryIds = new List<Guid>();
                }
            }

            // Snapshot taken before the loop, so classification reflects the loaded set as it was
            // when the call started.
            var alreadyLoadedIds = new HashSet<Guid>(agent.LoadedMemoryIds);
            var promoted = new List<Guid>();

            foreach (var id in deduped)
            {
                if (!reachableById.TryGetValue(id, out var entry))
                {
                    outcome.Rejected.Add(id);
                    continue;
                }

                // Called for already-loaded ids too; a false result rejects the id even though it
                // was reachable.
                if (!await _agentRepository.AddLoadedMemoryAsync(agent.Id, id, loadedBy, reason))
                {
                    outcome.Rejected.Add(id);
                    continue;
                }

                promoted.Add(id);

                if (alreadyLoadedIds.Contains(id))
                {
                    outcome.AlreadyLoaded.Add(entry);
                }
                else
                {
                    outcome.NewlyLoaded.Add(entry);
                }
            }

            // Reflect promotions in the in-memory agent so the same run sees them on the next
            // system-prompt build without an ID round-trip.
            if (promoted.Count > 0)
            {
                // Promoted ids go first and are removed from their older positions. Example:
                // loaded [X, A, Y] with promoted [A, B] gives [A, B, X, Y].
                var merged = new List<Guid>(promoted);
                merged.AddRange(agent.LoadedMemoryIds.Where(id => !promoted.Contains(id)));
                agent.LoadedMemoryIds = merged;
            }

            // Runs after the in-memory update; a logging failure only produces a trace warning and
            // the outcome is still returned.
            await LogPersistentEventAsync(agent, outcome, loadedBy, reason);

            return outcome;
        }

        private async Task LogPersistentEventAsync(Agent agent, MemoryLoadOutcome outcome, string loadedBy, string reason)
        {
            if (this._agentPersistentLogService == null)
            {
                return;
            }

            // Nothing is logged when the request loaded and rejected nothing, for example when
            // every id was empty.
            if (!outcome.LoadedAnything && outcome.Rejected.Count == 0)
            {
                return;
            }

            try
            {
                // Holds descriptions of accepted entries only; rejected and truncated ids appear
                // only in the payload.
                var idsAttempted = outcome.NewlyLoaded.Concat(outcome.AlreadyLoaded).Select(DescribeEntry).ToList();

                // Stage, Status and Success all follow LoadedAnything, so a call that both loads
                // and rejects ids is logged as loaded, with the rejected ids kept in the payload.
                await this._agentPersistentLogService.LogAsync(new AgentPersistentLogEvent
                {
                    AgentId = agent.Id,
                    ProjectId = agent.ProjectId,
                    TaskId = agent.TaskId,
                    EventType = "memory-load",
                    Stage = outcome.LoadedAnything ? "loaded" : "rejected",
                    Status = outcome.LoadedAnything ? "completed" : "failed",
                    Source = "AgentMemoryLoadService.LoadMemoriesAsync",
                    Summary = outcome.LoadedAnything
                        ? "Loaded memories " + string.Join(", ", idsAttempted)
                        : "Rejected memory load request",
                    Payload = new
                    {
                        newlyLoaded = outcome.NewlyLoaded.Select(e => e.Id).ToList(),
                        alreadyLoaded = outcome.AlreadyLoaded.Select(e => e.Id).ToList(),
                        rejected = outcome.Rejected,
                        truncated = outcome.Truncated,
                        summary = idsAttempted,
                        reason,
                        loadedBy
                    },
                    Success = outcome.LoadedAnything
                });
            }
            catch (Exception ex)
            {
                this._traceLog?.Warn<AgentMemoryLoadService>($"Failed to write memory-load persistent log event for agent {agent.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// A blank or missing title becomes "(untitled)". Otherwise the title is trimmed, so "
        /// Style " with its id gives 'Style' followed by the id in hyphenated form in brackets.
        /// </summary>
        private static string DescribeEntry(AgentMemoryEntry entry)
        {
            var title = string.IsNullOrWhiteSpace(entry?.Title) ? "(untitled)" : entry.Title.Trim();
            return $"'{title}' [{entry.Id:D}]";
        }
    }
}
