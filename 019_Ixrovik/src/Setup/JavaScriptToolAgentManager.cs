/*
 * Gives each user one assistant agent per JavaScript tool item, creating, reusing or resetting it.
 * Public calls take a per-tool, per-user semaphore and then work through lookup, create and delete
 * helpers. An existing agent is found by a SQL query on user, assistant profile and a
 * "[tool-guid]" marker that creation writes into the agent name, so the name format and the query
 * pattern must stay in step. Reuse refreshes the agent's persisted context from the tool item.
 * Creation and deletion write persistent log events and go through the repository and
 * orchestrator.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Setup
{
    public class JavaScriptToolAgentManager
    {
        private readonly Ixrovik.Agents.IAgentRepository _agentRepository;
        private readonly Ixrovik.Agents.AgentOrchestrator _agentOrchestrator;
        private readonly Ixrovik.Ai.IAgentSkillAssignmentService _agentSkillAssignmentService;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly ITraceLog _traceLog;
        private readonly Ixrovik.Agents.IAgentPersistentLogService _persistentLogService;

        public JavaScriptToolAgentManager(
            Ixrovik.Agents.IAgentRepository agentRepository,
            Ixrovik.Agents.AgentOrchestrator agentOrchestrator,
            Ixrovik.Ai.IAgentSkillAssignmentService agentSkillAssignmentService,
            IxrovikSettings ixrovikSettings,
            ITraceLog traceLog,
            Ixrovik.Agents.IAgentPersistentLogService persistentLogService)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _agentOrchestrator = agentOrchestrator ?? throw new ArgumentNullException(nameof(agentOrchestrator));
            _agentSkillAssignmentService = agentSkillAssignmentService ?? throw new ArgumentNullException(nameof(agentSkillAssignmentService));
            _ixrovikSettings = ixrovikSettings ?? throw new ArgumentNullException(nameof(ixrovikSettings));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _persistentLogService = persistentLogService ?? throw new ArgumentNullException(nameof(persistentLogService));
        }

        /// <summary>
        /// Wraps the persistent log call so a null task result becomes a completed task and can
        /// still be awaited.
        /// </summary>
        private Task LogPersistentEventAsync(Ixrovik.Agents.AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        public async Task<JavaScriptToolAgentResponse> GetOrCreateJavaScriptToolAgentAsync(
            Guid javaScriptToolId,
            string userId,
            string userDisplayName = null)
        {
            // Lock first, so two concurrent calls for the same tool and user cannot both miss the
            // lookup and each create an agent.
            var toolLock = GetToolAgentLock(javaScriptToolId, userId);
            // Released in the finally below even when the core call throws, so a failed call does
            // not block later callers for this key.
            await toolLock.WaitAsync();
            try
            {
                return await GetOrCreateJavaScriptToolAgentCoreAsync(
                    javaScriptToolId,
                    userId,
                    userDisplayName);
            }
            finally
            {
                toolLock.Release();
            }
        }

        public async Task<JavaScriptToolAgentResponse> ResetJavaScriptToolAgentAsync(
            Guid javaScriptToolId,
            string userId,
            string userDisplayName = null)
        {
            // Uses the same lock as get-or-create, so a reset and a get for one key never
            // interleave their delete, lookup and create steps.
            var toolLock = GetToolAgentLock(javaScriptToolId, userId);
            await toolLock.WaitAsync();
            try
            {
                // Only the most recently updated matching agent is found and deleted. If the
                // lookup fails or returns nothing, no delete happens and a new agent is still
                // created.
                var existingAgentId = await FindJavaScriptToolAgentIdAsync(javaScriptToolId, userId);
                if (existingAgentId.HasValue)
                {
                    await DeleteJavaScriptToolAgentAsync(existingAgentId.Value);
                }

                // No tool item or profile is passed, so creation resolves them itself and throws
                // ArgumentException if the tool item is not found.
                return await CreateJavaScriptToolAgentAsync(javaScriptToolId, userId, userDisplayName);
            }
            finally
            {
                toolLock.Release();
            }
        }

        private async Task<JavaScriptToolAgentResponse> GetOrCreateJavaScriptToolAgentCoreAsync(
            Guid javaScriptToolId,
            string userId,
            string userDisplayName = null)
        {
            // Input is checked before any settings or database access. An empty GUID or a blank
            // user ID throws ArgumentException.
            if (javaScriptToolId == Guid.Empty) throw new ArgumentException("javaScriptToolId is required", nameof(javaScriptToolId));
            if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("userId is required", nameof(userId));

            // Both calls throw when the tool item or the assistant profile cannot be resolved, so
            // a missing tool fails here rather than after an agent is reused or created.
            var toolItem = GetJavaScriptToolItem(javaScriptToolId);
            var profile = ResolveAssistantProfile();

            var existingAgentId = await FindJavaScriptToolAgentIdAsync(javaScriptToolId, userId);
            if (existingAgentId.HasValue)
            {
                // The SQL lookup can return an ID whose agent the repository no longer returns. A
                // null agent here falls through to creating a new one.
                var existingAgent = await _agentRepository.GetAgentAsync(existingAgentId.Value, false, false);
                if (existingAgent != null)
                {
                    // Rebuilds the stored context from the current tool item, so a reused agent
                    // sees tool changes made since it was created.
                    var context = JavaScriptToolAgentContextFactory.BuildPersistedContext(toolItem);
                    await _agentRepository.UpdateAgentContextAsync(existingAgentId.Value, context);
                    await LogPersistentEventAsync(new Ixrovik.Agents.AgentPersistentLogEvent
                    {
                        AgentId = existingAgentId.Value,
                        UserId = userId,
                        EventType = "settings-orchestration",
                        Stage = "javascript-tool-assistant-reused",
                        Status = existingAgent.Status.ToString(),
                        Source = nameof(JavaScriptToolAgentManager) + "." + nameof(GetOrCreateJavaScriptToolAgentCoreAsync),
                        Summary = $"Reused JavaScript tool assistant for tool {javaScriptToolId}",
                        Metadata = new { JavaScriptToolId = javaScriptToolId, JavaScriptToolName = toolItem.Name, ProfileId = existingAgent.ProfileId, ProfileName = existingAgent.ProfileName },
                        Success = true
                    });
                    // Older agents may lack profile data. An empty ProfileId or blank ProfileName
                    // is filled from the resolved assistant profile, while stored values are kept.
                    return new JavaScriptToolAgentResponse
                    {
                        JavaScriptToolId = javaScriptToolId,
                        AgentId = existingAgentId.Value,
                        ProfileId = existingAgent.ProfileId != Guid.Empty ? existingAgent.ProfileId : profile.Id,
                        ProfileName = string.IsNullOrWhiteSpace(existingAgent.ProfileName) ? profile.Name : existingAgent.ProfileName,
                        Created = false
                    };
                }
            }

            // Passes the already resolved item and profile so creation does not look them up a
            // second time.
            return await CreateJavaScriptToolAgentAsync(javaScriptToolId, userId, userDisplayName, toolItem, profile);
        }

        private static string BuildJavaScriptToolAgentName(string toolName, Guid javaScriptToolId)
        {
            // The "[guid]" suffix in D format is what FindJavaScriptToolAgentIdAsync searches for.
            // Changing this format breaks reuse and reset, and every call would then create a new
            // agent.
            return $"JavaScript Tool Assistant - {toolName} [{javaScriptToolId:D}]";
        }

        /// <summary>
        /// The tool item and profile are optional and are resolved only when null. Reset passes
        /// neither, the get path passes both.
        /// </summary>
        private async Task<JavaScriptToolAgentResponse> CreateJavaScriptToolAgentAsync(
            Guid javaScriptToolId,
            string userId,
            string userDisplayName = null,
            Sitecore.Data.Items.Item toolItem = null,
            AgentProfile profile = null)
        {
            // Resolved here only when the caller did not pass them. GetJavaScriptToolItem throws
            // if the tool is not found, and profile resolution throws if no assistant profile
            // exists.
            toolItem = toolItem ?? GetJavaScriptToolItem(javaScriptToolId);
            profile = profile ?? ResolveAssistantProfile();

            var agentId = Guid.NewGuid();
            var agent = new Agent
            {
                Id = agentId,
                Name = BuildJavaScriptToolAgentName(toolItem.Name, javaScriptToolId),
                Description = $"Assistant for JavaScript tool '{toolItem.Name}'",
                SessionId = Guid.NewGuid(),
                UserId = userId,
                UserDisplayName = string.IsNullOrWhiteSpace(userDisplayName) ? userId : userDisplayName,
                ProfileId = profile.Id,
                ProfileName = profile.Name,
                OriginalProfileId = profile.Id,
                Model = null,
                Mode = "supervised",
                Status = AgentChatStatus.Idle,
                CreatedDate = DateTime.UtcNow,
                UpdatedDate = DateTime.UtcNow,
                CostLimit = profile.CostLimit,
                Context = JavaScriptToolAgentContextFactory.BuildPersistedContext(toolItem),
                VisibilityModeValue = AgentVisibilityMode.Private
            };

            // The agent row must exist before preload skills are applied to its ID, so these two
            // steps stay in this order.
            await _agentRepository.CreateAgentAsync(agent);
            await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agentId, profile);
            await LogPersistentEventAsync(new Ixrovik.Agents.AgentPersistentLogEvent
            {
                AgentId = agentId,
                UserId = userId,
                EventType = "settings-orchestration",
                Stage = "javascript-tool-assistant-created",
                Status = agent.Status.ToString(),
                Source = nameof(JavaScriptToolAgentManager) + "." + nameof(CreateJavaScriptToolAgentAsync),
                Summary = $"Created JavaScript tool assistant for '{toolItem.Name}'",
                Metadata = new { JavaScriptToolId = javaScriptToolId, JavaScriptToolName = toolItem.Name, ProfileId = profile.Id, ProfileName = profile.Name },
                Success = true
            });

            _traceLog.Info<JavaScriptToolAgentManager>($"Created JavaScript tool assistant agent {agentId} for tool {javaScriptToolId} and user {userId}");

            return new JavaScriptToolAgentResponse
            {
                JavaScriptToolId = javaScriptToolId,
                AgentId = agentId,
                ProfileId = profile.Id,
                ProfileName = profile.Name,
                Created = true
            };
        }

        /// <summary>
        /// Logs the reset request, tries to stop the agent, deletes it, logs the deletion and then
        /// clears run subscriptions, in that order.
        /// </summary>
        private async Task DeleteJavaScriptToolAgentAsync(Guid agentId)
        {
            await LogPersistentEventAsync(new Ixrovik.Agents.AgentPersistentLogEvent
            {
                AgentId = agentId,
                EventType = "settings-orchestration",
                Stage = "javascript-tool-assistant-reset-requested",
                Status = "stopping",
                Source = nameof(JavaScriptToolAgentManager) + "." + nameof(DeleteJavaScriptToolAgentAsync),
                Summary = $"Reset requested for JavaScript tool assistant {agentId}",
                Success = true
            });

            // A failed stop is only logged as a warning. Deletion still goes ahead, so an agent
            // that cannot be stopped can still be reset.
            try
            {
                await _agentOrchestrator.StopAgentAsync(new StopAgentRequest
                {
                    AgentId = agentId,
                    Reason = "JavaScript tool assistant reset",
                    Source = nameof(JavaScriptToolAgentManager) + "." + nameof(DeleteJavaScriptToolAgentAsync)
                });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<JavaScriptToolAgentManager>($"Failed to stop JavaScript tool assistant {agentId} before reset: {ex.Message}");
            }

            var deleted = await _agentRepository.DeleteAgentAsync(agentId);
            // A false result from the repository aborts the reset with an exception, so no new
            // agent is created and the "deleted" event is not logged.
            if (!deleted)
            {
                throw new InvalidOperationException($"Failed to delete JavaScript tool assistant agent {agentId}");
            }

            await LogPersistentEventAsync(new Ixrovik.Agents.AgentPersistentLogEvent
            {
                AgentId = agentId,
                EventType = "settings-orchestration",
                Stage = "javascript-tool-assistant-deleted",
                Status = "deleted",
                Source = nameof(JavaScriptToolAgentManager) + "." + nameof(DeleteJavaScriptToolAgentAsync),
                Summary = $"Deleted JavaScript tool assistant {agentId}",
                Success = true
            });
            await _agentOrchestrator.TryDeleteAgentRunSubscriptionsAsync(agentId);
        }

        /// <summary>
        /// Returns null rather than throwing when there is no connection string, when the profile
        /// ID is empty, when no row matches, or when any error occurs, including a missing profile.
        /// Callers then create a new agent.
        /// </summary>
        private async Task<Guid?> FindJavaScriptToolAgentIdAsync(Guid javaScriptToolId, string userId)
        {
            try
            {
                var connectionString = ServicesConfigurator.GetConnectionString();
                if (string.IsNullOrWhiteSpace(connectionString)) return null;

                var profile = ResolveAssistantProfile();
                if (profile.Id == Guid.Empty) return null;
                // In LIKE, "[[]" matches a literal "[", so the pattern "%[[]<guid>]%" matches any
                // name that contains "[<guid>]", as built by BuildJavaScriptToolAgentName.
                var nameNeedle = "%[[]" + javaScriptToolId.ToString("D") + "]%";

                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new System.Data.SqlClient.SqlCommand(@"
SELECT TOP 1 Id
FROM [Ixrovik.Agents] WITH (NOLOCK)
WHERE UserId = @UserId
  AND ProfileId = @ProfileId
  AND Name LIKE @NameNeedle
ORDER BY UpdatedDate DESC", connection))
                    {
                        command.Parameters.AddWithValue("@UserId", userId);
                        command.Parameters.AddWithValue("@ProfileId", profile.Id);
                        command.Parameters.AddWithValue("@NameNeedle", nameNeedle);

                        var result = await command.ExecuteScalarAsync();
                        // ExecuteScalarAsync gives null when no row matches and DBNull when the
                        // column is null. Both mean no agent.
                        if (result == null || result == DBNull.Value) return null;
                        // Assumes the Id column comes back as a Guid. A different type throws
                        // here, and the catch below turns that into null.
                        return (Guid)result;
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<JavaScriptToolAgentManager>($"Failed to find JavaScript tool assistant agent for tool {javaScriptToolId} and user {userId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Wraps the helper lookup, which returns null for an empty ID, a missing item, the wrong
        /// template, or an item outside the Scripts folder. All of those become ArgumentException
        /// here.
        /// </summary>
        private Sitecore.Data.Items.Item GetJavaScriptToolItem(Guid javaScriptToolId)
        {
            var item = JavaScriptToolSettingsHelper.GetJavaScriptToolItem(_ixrovikSettings, javaScriptToolId);
            if (item == null)
            {
                throw new ArgumentException("JavaScript tool not found", nameof(javaScriptToolId));
            }

            return item;
        }

        private static AgentProfile ResolveAssistantProfile()
        {
            // Profile items are read with security checks turned off for this block only, so the
            // lookup does not depend on the current user's item rights.
            using (new Sitecore.SecurityModel.SecurityDisabler())
            {
                var profiles = AiHelper.GetAgentProfiles(null);
                // Prefers an exact match on the configured profile name, ignoring case. Otherwise
                // it takes the first profile whose name contains both "javascript" and
                // "assistant", for example "Custom JavaScript Assistant".
                var profile = profiles?.FirstOrDefault(p => p.Name.Equals(
                    JavaScriptToolSettingsHelper.JavaScriptToolAssistantProfileName,
                    StringComparison.OrdinalIgnoreCase))
                    ?? profiles?.FirstOrDefault(p => p.Name.IndexOf("javascript", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        p.Name.IndexOf("assistant", StringComparison.OrdinalIgnoreCase) >= 0);

                if (profile == null)
                {
                    throw new InvalidOperationException("JavaScript tool assistant profile 'JavaScript Tool Assistant' not found");
                }

                return profile;
            }
        }

        private static System.Threading.SemaphoreSlim GetToolAgentLock(Guid javaScriptToolId, string userId)
        {
            // The key is the tool GUID plus the trimmed user ID, and the dictionary ignores case,
            // so " Admin" and "admin" share one lock for the same tool.
            var lockKey = $"{javaScriptToolId:D}:{userId?.Trim() ?? string.Empty}";
            return ToolAgentLocks.GetOrAdd(lockKey, _ => new System.Threading.SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Static, so the locks are shared by every manager instance in the process. Each semaphore
        /// admits one holder at a time.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.SemaphoreSlim> ToolAgentLocks =
            new System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
    }
}
