/*
 * Finds, creates or recreates a private assistant agent bound to one JavaScript tool for one user.
 * Both public methods hold a semaphore per tool and user for their whole run, so concurrent calls
 * for the same pair cannot each create an agent. Lookup queries the agents table through SQL,
 * matching the tool id embedded in the agent name and the assistant profile chosen from the
 * configured profiles. A found agent has its persisted context rewritten from the current tool.
 * Otherwise, or after a reset deletes the old agent, a new agent is built, saved, given the
 * profile's preload skills and logged.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Settings;

namespace Ixrovik.Setup
{
    public class JavaScriptToolAgentManager
    {
        /// <summary>
        /// Static, so the locks are shared by every instance in the process; keys compare ignoring
        /// case, and each entry is created on first use by GetToolAgentLock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> ToolAgentLocks = new(StringComparer.OrdinalIgnoreCase);

        private readonly IAgentRepository _agentRepository;
        private readonly AgentOrchestrator _agentOrchestrator;
        private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;
        private readonly IJavaScriptToolItems _toolItems;
        private readonly IAgentToolStore _agentToolStore;

        private readonly ITraceLog _traceLog;
        private readonly IAgentPersistentLogService _persistentLogService;

        /// <summary>
        /// toolItems is optional; when it is null, persisted context comes from
        /// JavaScriptToolAgentContextFactory instead (see BuildPersistedContext).
        /// </summary>
        public JavaScriptToolAgentManager(
            IAgentRepository agentRepository,
            AgentOrchestrator agentOrchestrator,
            IAgentSkillAssignmentService agentSkillAssignmentService,
            IxrovikSettings ixrovikSettings,
            IAgentToolStore agentToolStore,
            ITraceLog traceLog,
            IAgentPersistentLogService persistentLogService,
            IJavaScriptToolItems toolItems = null)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _agentOrchestrator = agentOrchestrator ?? throw new ArgumentNullException(nameof(agentOrchestrator));
            _agentSkillAssignmentService = agentSkillAssignmentService ?? throw new ArgumentNullException(nameof(agentSkillAssignmentService));
            if (ixrovikSettings == null) throw new ArgumentNullException(nameof(ixrovikSettings));
            _toolItems = toolItems;
            _agentToolStore = agentToolStore ?? throw new ArgumentNullException(nameof(agentToolStore));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _persistentLogService = persistentLogService ?? throw new ArgumentNullException(nameof(persistentLogService));
        }

        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            // Returns a completed task when the service or its result is null, so callers can
            // always await it.
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        public async Task<JavaScriptToolAgentResponse> GetOrCreateJavaScriptToolAgentAsync(Guid javaScriptToolId, string userId, string userDisplayName = null)
        {
            // Acquired before any lookup; the release in finally also runs when the core method
            // throws for a missing tool or profile.
            var toolLock = GetToolAgentLock(javaScriptToolId, userId);
            await toolLock.WaitAsync();

            try
            {
                return await GetOrCreateJavaScriptToolAgentCoreAsync(javaScriptToolId, userId, userDisplayName);
            }
            finally
            {
                toolLock.Release();
            }
        }

        public async Task<JavaScriptToolAgentResponse> ResetJavaScriptToolAgentAsync(Guid javaScriptToolId, string userId, string userDisplayName = null)
        {
            var toolLock = GetToolAgentLock(javaScriptToolId, userId);
            await toolLock.WaitAsync();

            try
            {
                // The delete and the create run inside the same lock. If the delete throws, no
                // replacement agent is created and the exception reaches the caller.
                var existingAgentId = await FindJavaScriptToolAgentIdAsync(javaScriptToolId, userId);
                if (existingAgentId.HasValue)
                {
                    await DeleteJavaScriptToolAgentAsync(existingAgentId.Value);
                }

                return await CreateJavaScriptToolAgentAsync(javaScriptToolId, userId, userDisplayName);
            }
            finally
            {
                toolLock.Release();
            }
        }

        private async Task<JavaScriptToolAgentResponse> GetOrCreateJavaScriptToolAgentCoreAsync(Guid javaScriptToolId, string userId, string userDisplayName = null)
        {
            // These checks run inside the lock taken by GetOrCreateJavaScriptToolAgentAsync.
            if (javaScriptToolId == Guid.Empty)
            {
                throw new ArgumentException("javaScriptToolId is required", nameof(javaScriptToolId));
            }

            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new ArgumentException("userId is required", nameof(userId));
            }

            // Tool and profile are loaded first, so a missing one throws before any lookup or
            // write; both are passed to creation so they are not loaded again.
            var tool = GetJavaScriptTool(javaScriptToolId);
            var profile = ResolveAssistantProfile();
            var existingAgentId = await FindJavaScriptToolAgentIdAsync(javaScriptToolId, userId);
            // If the lookup returns an id but that agent no longer loads, control falls through to
            // creating a new agent.
            if (existingAgentId.HasValue)
            {
                var existingAgent = await _agentRepository.GetAgentAsync(existingAgentId.Value, false, false);
                if (existingAgent != null)
                {
                    // The context is rewritten on every reuse, so the stored snapshot follows the
                    // tool's current state.
                    var context = BuildPersistedContext(tool);
                    await _agentRepository.UpdateAgentContextAsync(existingAgentId.Value, context);
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = existingAgentId.Value,
                        UserId = userId,
                        EventType = "settings-orchestration",
                        Stage = "javascript-tool-assistant-reused",
                        Status = existingAgent.Status.ToString(),
                        Source = "JavaScriptToolAgentManager.GetOrCreateJavaScriptToolAgentCoreAsync",
                        Summary = $"Reused JavaScript tool assistant for tool {javaScriptToolId}",
                        Metadata = new { javaScriptToolId, toolName = tool.Key, profileId = existingAgent.ProfileId, profileName = existingAgent.ProfileName },
                        Success = true
                    });

                    // Stored profile values win; an empty ProfileId or a blank ProfileName falls
                    // back to the profile just resolved.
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

            return await CreateJavaScriptToolAgentAsync(javaScriptToolId, userId, userDisplayName, tool, profile);
        }

        private static string BuildJavaScriptToolAgentName(string toolName, Guid javaScriptToolId)
        {
            // FindJavaScriptToolAgentIdAsync matches the bracketed id in D format with LIKE, so
            // changing this format stops existing agents from being found. Example: tool key
            // "fetch" gives "JavaScript Tool Assistant - fetch [id]", where the id is 36
            // characters with hyphens.
            return $"JavaScript Tool Assistant - {toolName} [{javaScriptToolId:D}]";
        }

        private async Task<JavaScriptToolAgentResponse> CreateJavaScriptToolAgentAsync(Guid javaScriptToolId, string userId, string userDisplayName = null, AgentToolConfig tool = null, AgentProfile profile = null)
        {
            // Tool and profile are loaded only when the caller did not pass them, as on the reset
            // path.
            tool ??= GetJavaScriptTool(javaScriptToolId);
            profile ??= ResolveAssistantProfile();

            var agentId = Guid.NewGuid();
            // The new agent is private, supervised and idle, has no model set, and takes its cost
            // limit from the profile.
            var agent = new Agent
            {
                Id = agentId,
                Name = BuildJavaScriptToolAgentName(tool.Key, javaScriptToolId),
                Description = $"Assistant for JavaScript tool '{tool.Key}'",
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
                Context = BuildPersistedContext(tool),
                VisibilityModeValue = AgentVisibilityMode.Private
            };

            // Order is save, then preload skills for the new id, then the log entry; if either
            // later step fails, the exception propagates with the agent already saved.
            await _agentRepository.CreateAgentAsync(agent);
            await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agentId, profile);
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                UserId = userId,
                EventType = "settings-orchestration",
                Stage = "javascript-tool-assistant-created",
                Status = agent.Status.ToString(),
                Source = "JavaScriptToolAgentManager.CreateJavaScriptToolAgentAsync",
                Summary = $"Created JavaScript tool assistant for '{tool.Key}'",
                Metadata = new { javaScriptToolId, toolName = tool.Key, profileId = profile.Id, profileName = profile.Name },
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

        private async Task DeleteJavaScriptToolAgentAsync(Guid agentId)
        {
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                EventType = "settings-orchestration",
                Stage = "javascript-tool-assistant-reset-requested",
                Status = "stopping",
                Source = "JavaScriptToolAgentManager.DeleteJavaScriptToolAgentAsync",
                Summary = $"Reset requested for JavaScript tool assistant {agentId}",
                Success = true
            });
            // A failed stop is only logged, so deletion still goes ahead.
            try
            {
                await _agentOrchestrator.StopAgentAsync(new StopAgentRequest
                {
                    AgentId = agentId,
                    Reason = "JavaScript tool assistant reset",
                    Source = "JavaScriptToolAgentManager.DeleteJavaScriptToolAgentAsync"
                });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<JavaScriptToolAgentManager>($"Failed to stop JavaScript tool assistant {agentId} before reset: {ex.Message}");
            }

            // A false result aborts the reset with InvalidOperationException, and the deleted log
            // entry and subscription cleanup never run.
            if (!await _agentRepository.DeleteAgentAsync(agentId))
            {
                throw new InvalidOperationException($"Failed to delete JavaScript tool assistant agent {agentId}");
            }

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                EventType = "settings-orchestration",
                Stage = "javascript-tool-assistant-deleted",
                Status = "deleted",
                Source = "JavaScriptToolAgentManager.DeleteJavaScriptToolAgentAsync",
                Summary = $"Deleted JavaScript tool assistant {agentId}",
                Success = true
            });
            await _agentOrchestrator.TryDeleteAgentRunSubscriptionsAsync(agentId);
        }

        private async Task<Guid?> FindJavaScriptToolAgentIdAsync(Guid javaScriptToolId, string userId)
        {
            try
            {
                // A missing connection string, an empty profile id, no matching row and any
                // exception all yield null. Callers treat null as no agent and create a new one.
                var connectionString = ServicesConfigurator.GetConnectionString();
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    return null;
                }

                var profile = ResolveAssistantProfile();
                if (profile.Id == Guid.Empty)
                {
                    return null;
                }

                // The profile filter limits matches to agents of the assistant profile; with
                // several matches, the most recently updated agent wins.
                var query = "\nSELECT TOP 1 Id\nFROM [Ixrovik.Agents] WITH (NOLOCK)\nWHERE UserId = @UserId\n  AND ProfileId = @ProfileId\n  AND Name LIKE @NameNeedle\nORDER BY UpdatedDate DESC";

                // In SQL Server LIKE, "[[]" matches a literal "[", so the pattern finds names
                // containing "[" followed by the id and "]" anywhere.
                var nameNeedle = $"%[[]{javaScriptToolId:D}]%";
                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@UserId", userId);
                        command.Parameters.AddWithValue("@ProfileId", profile.Id);
                        command.Parameters.AddWithValue("@NameNeedle", nameNeedle);

                        var result = await command.ExecuteScalarAsync();
                        if (result == null || result == DBNull.Value)
                        {
                            return null;
                        }

                        // The cast expects the Id column to come back as a Guid; any other type
                        // throws, lands in the catch and yields null.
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

        private AgentToolConfig GetJavaScriptTool(Guid javaScriptToolId)
        {
            var item = _agentToolStore.Get(new SettingsId(javaScriptToolId));
            // A settings item with another template id is treated the same as a missing one.
            if (item == null || item.TemplateId != JavaScriptToolSettingsHelper.JavaScriptToolTemplateId)
            {
                throw new ArgumentException("JavaScript tool not found", nameof(javaScriptToolId));
            }

            return item;
        }

        private AgentContextData BuildPersistedContext(AgentToolConfig tool)
        {
            // The optional tool items service takes precedence; the factory is used when the
            // service is absent or returns null.
            return _toolItems?.BuildPersistedContext(tool.Id.Value) ?? JavaScriptToolAgentContextFactory.BuildPersistedContext(tool);
        }

        private static AgentProfile ResolveAssistantProfile()
        {
            // Profiles are read under a system content scope, which is disposed when the method
            // returns or throws.
            using (Security.SystemContentScope.Enter())
            {
                var profiles = AiHelper.GetAgentProfiles();
                // An exact name match, ignoring case, is tried first. Failing that, the first
                // profile whose name contains both "javascript" and "assistant" in any case is
                // used, such as "My JavaScript Code Assistant".
                var profile = profiles?.FirstOrDefault(p => p.Name.Equals(JavaScriptToolSettingsHelper.JavaScriptToolAssistantProfileName, StringComparison.OrdinalIgnoreCase))
                    ?? profiles?.FirstOrDefault(p => p.Name.IndexOf("javascript", StringComparison.OrdinalIgnoreCase) >= 0 && p.Name.IndexOf("assistant", StringComparison.OrdinalIgnoreCase) >= 0);

                if (profile == null)
                {
                    throw new InvalidOperationException($"JavaScript tool assistant profile '{JavaScriptToolSettingsHelper.JavaScriptToolAssistantProfileName}' not found");
                }

                return profile;
            }
        }

        private static SemaphoreSlim GetToolAgentLock(Guid javaScriptToolId, string userId)
        {
            // The user id is trimmed, so " alice" and "alice" share one lock, and the dictionary
            // ignores case; a null user id gives an empty user part.
            var key = $"{javaScriptToolId:D}:{userId?.Trim() ?? string.Empty}";
            return ToolAgentLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        }

    }
}
