/*
 * Gives each user one assistant agent per project template, finding, reusing, creating or
 * resetting it. Public calls serialize on a per-template, per-user semaphore. They then look up
 * the newest matching agent directly in SQL by user, assistant profile id and the bracketed
 * template id in its name. A found agent has its persisted context refreshed and is reused.
 * Otherwise a new private, supervised agent is created from the assistant profile, gets its
 * preload skills and is logged. Reset stops and deletes the found agent before creating a fresh
 * one.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Models;
using Sitecore.Data;
using Sitecore.SecurityModel;

namespace Ixrovik.Tasks
{
    public class ProjectTemplateAgentManager
    {
        private const string TemplateAssistantProfileName = "Project Template Assistant";

        /// <summary>
        /// Shared by all instances: one SemaphoreSlim(1,1) per template/user key, created on first
        /// use by GetTemplateAgentLock and reused afterwards. It stops two concurrent requests for
        /// the same pair from both missing the lookup and creating two agents.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> TemplateAgentLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        private readonly IAgentRepository _agentRepository;
        private readonly AgentOrchestrator _agentOrchestrator;
        private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;
        private readonly ITraceLog _traceLog;
        private readonly IAgentPersistentLogService _persistentLogService;

        public ProjectTemplateAgentManager(
            IAgentRepository agentRepository,
            AgentOrchestrator agentOrchestrator,
            IAgentSkillAssignmentService agentSkillAssignmentService,
            ITraceLog traceLog,
            IAgentPersistentLogService persistentLogService)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _agentOrchestrator = agentOrchestrator ?? throw new ArgumentNullException(nameof(agentOrchestrator));
            _agentSkillAssignmentService = agentSkillAssignmentService ?? throw new ArgumentNullException(nameof(agentSkillAssignmentService));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _persistentLogService = persistentLogService ?? throw new ArgumentNullException(nameof(persistentLogService));
        }

        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Waits with no timeout or cancellation. Argument checks run inside the lock, and the
        /// finally releases it even when validation or creation throws.
        /// </summary>
        public async Task<ProjectTemplateAgentResponse> GetOrCreateTemplateAgentAsync(Guid projectTemplateId, string userId, string userDisplayName = null)
        {
            var templateLock = GetTemplateAgentLock(projectTemplateId, userId);
            await templateLock.WaitAsync();
            try
            {
                return await GetOrCreateTemplateAgentCoreAsync(projectTemplateId, userId, userDisplayName);
            }
            finally
            {
                templateLock.Release();
            }
        }

        /// <summary>
        /// Lookup, delete and create run under the same lock as GetOrCreateTemplateAgentAsync. If
        /// deletion throws, no new agent is created and the exception propagates. A failed lookup
        /// returns null, so the reset then only creates a new agent.
        /// </summary>
        public async Task<ProjectTemplateAgentResponse> ResetTemplateAgentAsync(Guid projectTemplateId, string userId, string userDisplayName = null)
        {
            var templateLock = GetTemplateAgentLock(projectTemplateId, userId);
            await templateLock.WaitAsync();
            try
            {
                var existingAgentId = await FindTemplateAgentIdAsync(projectTemplateId, userId);
                if (existingAgentId.HasValue)
                {
                    await DeleteTemplateAgentAsync(existingAgentId.Value);
                }

                return await CreateTemplateAgentAsync(projectTemplateId, userId, userDisplayName);
            }
            finally
            {
                templateLock.Release();
            }
        }

        private async Task<ProjectTemplateAgentResponse> GetOrCreateTemplateAgentCoreAsync(Guid projectTemplateId, string userId, string userDisplayName = null)
        {
            // Rejects an empty id or a blank user before any database work. The template and
            // profile are loaded before the lookup, so a missing one throws here, and both are
            // handed on if a new agent must be created.
            if (projectTemplateId == Guid.Empty) throw new ArgumentException("projectTemplateId is required", nameof(projectTemplateId));
            if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("userId is required", nameof(userId));

            var template = GetProjectTemplateDefinition(projectTemplateId);
            var profile = ResolveTemplateAssistantProfile();
            var existingAgentId = await FindTemplateAgentIdAsync(projectTemplateId, userId);
            if (existingAgentId.HasValue)
            {
                // A row found by SQL that the repository does not return falls through to
                // creation.
                var existingAgent = await _agentRepository.GetAgentAsync(existingAgentId.Value, includeRealtimeStatus: false);
                if (existingAgent != null)
                {
                    // The stored context is rewritten on every reuse. It holds only the editor
                    // flag and template id; the rest is added at run time by
                    // ProjectTemplateDynamicContextBuilder.
                    var context = BuildTemplateContext(template);
                    await _agentRepository.UpdateAgentContextAsync(existingAgentId.Value, context);

                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = existingAgentId.Value,
                        UserId = userId,
                        EventType = "taskboard-orchestration",
                        Stage = "template-assistant-reused",
                        Status = existingAgent.Status.ToString(),
                        Source = nameof(ProjectTemplateAgentManager) + "." + nameof(GetOrCreateTemplateAgentCoreAsync),
                        Summary = $"Reused template assistant for template {projectTemplateId}",
                        Metadata = new { ProjectTemplateId = projectTemplateId, ExistingAgentProfileId = existingAgent.ProfileId, ExistingAgentProfileName = existingAgent.ProfileName },
                        Success = true
                    });

                    return new ProjectTemplateAgentResponse
                    {
                        ProjectTemplateId = projectTemplateId,
                        AgentId = existingAgentId.Value,
                        ProfileId = existingAgent.ProfileId != Guid.Empty ? existingAgent.ProfileId : profile.Id,
                        ProfileName = string.IsNullOrWhiteSpace(existingAgent.ProfileName) ? profile.Name : existingAgent.ProfileName,
                        Created = false
                    };
                }
            }

            return await CreateTemplateAgentAsync(projectTemplateId, userId, userDisplayName, template, profile);
        }

        /// <summary>
        /// The bracketed D-format id at the end is what FindTemplateAgentIdAsync matches with LIKE.
        /// Changing this format stops existing agents from being found.
        /// </summary>
        private static string BuildTemplateAgentName(string templateName, Guid projectTemplateId)
            => $"Project Template Assistant - {templateName} [{projectTemplateId:D}]";

        /// <summary>
        /// Template and profile are optional so callers that already loaded them skip a second
        /// lookup. ResetTemplateAgentAsync passes neither, so they are loaded here, and a missing
        /// template or profile throws before anything is written.
        /// </summary>
        private async Task<ProjectTemplateAgentResponse> CreateTemplateAgentAsync(Guid projectTemplateId, string userId, string userDisplayName = null, ProjectTemplateDefinition template = null, AgentProfile profile = null)
        {
            template = template ?? GetProjectTemplateDefinition(projectTemplateId);
            profile = profile ?? ResolveTemplateAssistantProfile();

            // Both the agent id and SessionId are new Guids. A blank display name falls back to
            // the user id. CostLimit comes from the profile, not from the template's
            // DefaultCostLimit.
            var agentId = Guid.NewGuid();
            var agent = new Agent
            {
                Id = agentId,
                Name = BuildTemplateAgentName(template.Name, projectTemplateId),
                Description = "Template assistant for project template '" + template.Name + "'",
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
                Context = BuildTemplateContext(template),
                VisibilityModeValue = AgentVisibilityMode.Private
            };

            // Skills are applied only after CreateAgentAsync completes, against the new agent id.
            // If either call throws, nothing is logged and the caller gets the exception.
            await _agentRepository.CreateAgentAsync(agent);
            await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agentId, profile);
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                UserId = userId,
                EventType = "taskboard-orchestration",
                Stage = "template-assistant-created",
                Status = agent.Status.ToString(),
                Source = nameof(ProjectTemplateAgentManager) + "." + nameof(CreateTemplateAgentAsync),
                Summary = "Created template assistant for '" + template.Name + "'",
                Metadata = new { ProjectTemplateId = projectTemplateId, TemplateName = template.Name, ProfileId = profile.Id, ProfileName = profile.Name },
                Success = true
            });
            _traceLog.Info<ProjectTemplateAgentManager>($"Created template assistant agent {agentId} for template {projectTemplateId} and user {userId}");

            return new ProjectTemplateAgentResponse
            {
                ProjectTemplateId = projectTemplateId,
                AgentId = agentId,
                ProfileId = profile.Id,
                ProfileName = profile.Name,
                Created = true
            };
        }

        /// <summary>
        /// The order is: log the request, stop the agent, delete it, log the deletion, then remove
        /// run subscriptions. A stop failure is only logged, so deletion still happens. A false
        /// result from DeleteAgentAsync throws, which skips the final log and the subscription
        /// cleanup.
        /// </summary>
        private async Task DeleteTemplateAgentAsync(Guid agentId)
        {
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                EventType = "taskboard-orchestration",
                Stage = "template-assistant-reset-requested",
                Status = "stopping",
                Source = nameof(ProjectTemplateAgentManager) + "." + nameof(DeleteTemplateAgentAsync),
                Summary = $"Reset requested for template assistant {agentId}",
                Success = true
            });

            try
            {
                await _agentOrchestrator.StopAgentAsync(new StopAgentRequest
                {
                    AgentId = agentId,
                    Reason = "Template assistant reset",
                    Source = nameof(ProjectTemplateAgentManager) + "." + nameof(DeleteTemplateAgentAsync)
                });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ProjectTemplateAgentManager>($"Failed to stop template agent {agentId} before reset: {ex.Message}");
            }

            var deleted = await _agentRepository.DeleteAgentAsync(agentId);
            if (!deleted)
            {
                throw new InvalidOperationException($"Failed to delete template assistant agent {agentId}");
            }

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                EventType = "taskboard-orchestration",
                Stage = "template-assistant-deleted",
                Status = "deleted",
                Source = nameof(ProjectTemplateAgentManager) + "." + nameof(DeleteTemplateAgentAsync),
                Summary = $"Deleted template assistant {agentId}",
                Success = true
            });
            await _agentOrchestrator.TryDeleteAgentRunSubscriptionsAsync(agentId);
        }

        /// <summary>
        /// Returns null when no connection string is configured, the resolved profile id is empty,
        /// no row matches or any exception occurs (logged as a warning). Callers treat null as no
        /// existing agent. With several matches, the most recently updated one wins. An agent
        /// stored under a different profile id is not matched, so a new one gets created.
        /// </summary>
        private async Task<Guid?> FindTemplateAgentIdAsync(Guid projectTemplateId, string userId)
        {
            try
            {
                var connectionString = ServicesConfigurator.GetConnectionString();
                if (string.IsNullOrWhiteSpace(connectionString)) return null;

                var profile = ResolveTemplateAssistantProfile();
                if (profile.Id == Guid.Empty) return null;
                // In a SQL Server LIKE pattern, [[] is a character class matching a literal '[',
                // so '%[[]<id>]%' finds the bracketed id written by BuildTemplateAgentName
                // anywhere in the name. The closing ']' needs no escape.
                var nameNeedle = "%[[]" + projectTemplateId.ToString("D") + "]%";

                // NOLOCK reads without taking shared locks, so the query can see rows that are not
                // yet committed.
                const string sql = "\nSELECT TOP 1 Id\nFROM [Ixrovik.Agents] WITH (NOLOCK)\nWHERE UserId = @UserId\n  AND ProfileId = @ProfileId\n  AND Name LIKE @NameNeedle\nORDER BY UpdatedDate DESC";

                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@UserId", userId);
                        command.Parameters.AddWithValue("@ProfileId", profile.Id);
                        command.Parameters.AddWithValue("@NameNeedle", nameNeedle);

                        var result = await command.ExecuteScalarAsync();
                        if (result == null || result == DBNull.Value) return null;
                        // The scalar is cast straight to Guid. Any other column type throws
                        // InvalidCastException, which the catch turns into null.
                        return (Guid)result;
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ProjectTemplateAgentManager>($"Failed to find template assistant agent for template {projectTemplateId} and user {userId}: {ex.Message}");
                return null;
            }
        }

        private static ProjectTemplateDefinition GetProjectTemplateDefinition(Guid projectTemplateId)
        {
            // Reads from the Sitecore master database. An unknown id throws ArgumentException,
            // which callers let propagate.
            var database = Database.GetDatabase("master");
            var template = ProjectTemplateHelper.GetProjectTemplateById(database, projectTemplateId, true);
            if (template == null) throw new ArgumentException("Project template not found", nameof(projectTemplateId));
            return template;
        }

        private static AgentProfile ResolveTemplateAssistantProfile()
        {
            // Profiles are read with Sitecore security checks switched off for this block. An
            // exact, case-insensitive name match wins; otherwise the first profile whose name
            // contains both 'template' and 'assistant' is taken. No match throws
            // InvalidOperationException.
            using (new SecurityDisabler())
            {
                var profiles = AiHelper.GetAgentProfiles(null);
                var profile = profiles?.FirstOrDefault(p => p.Name.Equals(TemplateAssistantProfileName, StringComparison.OrdinalIgnoreCase))
                    ?? profiles?.FirstOrDefault(p => p.Name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0 && p.Name.IndexOf("assistant", StringComparison.OrdinalIgnoreCase) >= 0);

                if (profile == null)
                {
                    throw new InvalidOperationException($"Template assistant profile '{TemplateAssistantProfileName}' not found");
                }

                return profile;
            }
        }

        private static AgentContextData BuildTemplateContext(ProjectTemplateDefinition template)
        {
            return ProjectTemplateAgentContextFactory.BuildPersistedContext(template);
        }

        private static SemaphoreSlim GetTemplateAgentLock(Guid projectTemplateId, string userId)
        {
            // The key is the D-format template id plus the trimmed user id, compared ignoring
            // case, so ' Bob' and 'bob' share one lock. A null user id gives an empty user part.
            var key = $"{projectTemplateId:D}:{userId?.Trim() ?? string.Empty}";
            return TemplateAgentLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        }
    }
}
