/*
 * Keeps one template assistant agent for each project template and user pair. Each public call
 * takes a per-pair SemaphoreSlim from a static dictionary, so lookup and creation for one pair
 * never overlap, even across manager instances. An existing agent is found by a SQL query on user,
 * profile and a name containing the bracketed template id. Get-or-create reuses that agent and
 * rewrites its context, or else creates one; reset stops and deletes the found agent, then creates
 * a fresh one. Each stage writes an event to the persistent agent log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Agents.Todo;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Security;

namespace Ixrovik.Tasks;

public class ProjectTemplateAgentManager
{
    /// <summary>
    /// Exact profile name searched first. The same text also starts the agent name built by
    /// BuildTemplateAgentName.
    /// </summary>
    private const string TemplateAssistantProfileName = "Project Template Assistant";
    /// <summary>
    /// Static and keyed ignoring case, so every manager instance in the process shares these locks.
    /// Entries are never removed, so each distinct template and user key keeps its semaphore for
    /// the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> TemplateAgentLocks = new(StringComparer.OrdinalIgnoreCase);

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
    /// Validation, lookup and any creation all run inside the pair's lock.
    /// </summary>
    public async Task<ProjectTemplateAgentResponse> GetOrCreateTemplateAgentAsync(Guid projectTemplateId, string userId, string userDisplayName = null)
    {
        // The lock is taken before the lookup, so two concurrent calls for the same pair cannot
        // both find nothing and each create an agent.
        SemaphoreSlim templateLock = GetTemplateAgentLock(projectTemplateId, userId);
        await templateLock.WaitAsync();

        try
        {
            return await GetOrCreateTemplateAgentCoreAsync(projectTemplateId, userId, userDisplayName);
        }
        finally
        {
            // Released in finally. WaitAsync has no timeout, so a semaphore left held after an
            // exception would block every later call for this pair.
            templateLock.Release();
        }
    }

    /// <summary>
    /// Only the most recently updated matching agent is deleted. If deletion throws, no replacement
    /// is created. Unlike get-or-create, this path does not check for an empty id or user before
    /// the lookup.
    /// </summary>
    public async Task<ProjectTemplateAgentResponse> ResetTemplateAgentAsync(Guid projectTemplateId, string userId, string userDisplayName = null)
    {
        SemaphoreSlim templateLock = GetTemplateAgentLock(projectTemplateId, userId);
        await templateLock.WaitAsync();

        try
        {
            // A failed lookup returns null rather than throwing. In that case an older agent is
            // left in place and a new one is still created.
            Guid? existingAgentId = await FindTemplateAgentIdAsync(projectTemplateId, userId);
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

    /// <summary>
    /// The template and profile are resolved before any database lookup, so a missing template or
    /// profile throws before an agent is read or written.
    /// </summary>
    private async Task<ProjectTemplateAgentResponse> GetOrCreateTemplateAgentCoreAsync(Guid projectTemplateId, string userId, string userDisplayName = null)
    {
        if (projectTemplateId == Guid.Empty)
        {
            throw new ArgumentException("projectTemplateId is required", nameof(projectTemplateId));
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("userId is required", nameof(userId));
        }

        Ixrovik.Ai.ProjectTemplateDefinition template = GetProjectTemplateDefinition(projectTemplateId);
        Ixrovik.Ai.AgentProfile profile = ResolveTemplateAssistantProfile();

        // The pattern matches only when the lookup returned a value.
        if (await FindTemplateAgentIdAsync(projectTemplateId, userId) is Guid existingAgentId)
        {
            Agent? existingAgent = await _agentRepository.GetAgentAsync(existingAgentId, includeMessages: false, includeAssignedSkillIds: false);
            // If the row disappears between the lookup and this read, execution falls through to
            // creating a new agent.
            if (existingAgent != null)
            {
                AgentContextData refreshedContext = BuildTemplateContext(template);
                if (!PreconfiguredTodoSeedCore.PreserveTodoList(existingAgent.Context?.AdditionalData, refreshedContext.AdditionalData))
                {
                    PreconfiguredTodoSeeder.EnsurePreconfiguredTodosElevated(refreshedContext, profile);
                }

                // The stored context is replaced by the refreshed one.
                await _agentRepository.UpdateAgentContextAsync(existingAgentId, refreshedContext);

                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = existingAgentId,
                    UserId = userId,
                    EventType = "taskboard-orchestration",
                    Stage = "template-assistant-reused",
                    Status = existingAgent.Status.ToString(),
                    Source = nameof(ProjectTemplateAgentManager) + "." + nameof(GetOrCreateTemplateAgentCoreAsync),
                    Summary = $"Reused template assistant for template {projectTemplateId}",
                    Metadata = new
                    {
                        templateId = projectTemplateId,
                        profileId = existingAgent.ProfileId,
                        profileName = existingAgent.ProfileName
                    },
                    Success = true
                });

                // Falls back to the resolved profile when the stored agent has an empty profile id
                // or a blank profile name. For example, a stored ProfileId of Guid.Empty is
                // reported as profile.Id.
                return new ProjectTemplateAgentResponse
                {
                    ProjectTemplateId = projectTemplateId,
                    AgentId = existingAgentId,
                    ProfileId = existingAgent.ProfileId == Guid.Empty
                        ? profile.Id
                        : existingAgent.ProfileId,
                    ProfileName = string.IsNullOrWhiteSpace(existingAgent.ProfileName)
                        ? profile.Name
                        : existingAgent.ProfileName,
                    Created = false
                };
            }
        }

        return await CreateTemplateAgentAsync(projectTemplateId, userId, userDisplayName, template, profile);
    }

    /// <summary>
    /// Example: "Project Template Assistant - Onboarding [&lt;id in D format&gt;]".
    /// FindTemplateAgentIdAsync finds agents by the bracketed id, so changing this format stops
    /// existing agents from being reused.
    /// </summary>
    private static string BuildTemplateAgentName(string templateName, Guid projectTemplateId)
    {
        return $"Project Template Assistant - {templateName} [{projectTemplateId:D}]";
    }

    /// <summary>
    /// Template and profile are optional so the get-or-create path can pass the ones it already
    /// resolved. Reset passes neither, and they are loaded here.
    /// </summary>
    private async Task<ProjectTemplateAgentResponse> CreateTemplateAgentAsync(Guid projectTemplateId, string userId, string userDisplayName = null, Ixrovik.Ai.ProjectTemplateDefinition template = null, Ixrovik.Ai.AgentProfile profile = null)
    {
        template ??= GetProjectTemplateDefinition(projectTemplateId);
        profile ??= ResolveTemplateAssistantProfile();

        Guid agentId = Guid.NewGuid();
        AgentContextData context = BuildTemplateContext(template);
        PreconfiguredTodoSeeder.EnsurePreconfiguredTodosElevated(context, profile);

        var agent = new Agent
        {
            Id = agentId,
            Name = BuildTemplateAgentName(template.Name, projectTemplateId),
            Description = $"Template assistant for project template '{template.Name}'",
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
            Context = context,
            VisibilityModeValue = AgentVisibilityMode.Private
        };

        // The agent row exists before skills are applied. If ApplyPreloadSkillsAsync throws, the
        // agent stays stored without its preload skills and the exception propagates.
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
            Metadata = new
            {
                templateId = projectTemplateId,
                templateName = template.Name,
                profileId = profile.Id,
                profileName = profile.Name
            },
            Success = true
        });

        _traceLog.Info<Ixrovik.Tasks.ProjectTemplateAgentManager>($"Created template assistant agent {agentId} for template {projectTemplateId} and user {userId}");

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
    /// Steps run in order: log the request, try to stop the agent, delete it, log the deletion,
    /// then remove run subscriptions. A failed stop is only logged, a failed delete throws, and
    /// subscriptions are removed only after a successful delete.
    /// </summary>
    private async Task DeleteTemplateAgentAsync(Guid agentId)
    {
        await LogPersistentEventAsync(new AgentPersistentLogEvent
        {
            AgentId = agentId,
            EventType = "taskboard-orchestration",
            Stage = "template-assistant-reset-requested",
            Status = "stopping",
            Source = "ProjectTemplateAgentManager.DeleteTemplateAgentAsync",
            Summary = $"Reset requested for template assistant {agentId}",
            Success = true
        });

        try
        {
            // Stopping is best effort, so an agent that cannot be stopped is still deleted.
            await _agentOrchestrator.StopAgentAsync(new StopAgentRequest
            {
                AgentId = agentId,
                Reason = "Template assistant reset",
                Source = nameof(ProjectTemplateAgentManager) + "." + nameof(DeleteTemplateAgentAsync)
            });
        }
        catch (Exception ex)
        {
            _traceLog.Warn<Ixrovik.Tasks.ProjectTemplateAgentManager>($"Failed to stop template agent {agentId} before reset: {ex.Message}");
        }

        if (!await _agentRepository.DeleteAgentAsync(agentId))
        {
            throw new InvalidOperationException($"Failed to delete template assistant agent {agentId}");
        }

        await LogPersistentEventAsync(new AgentPersistentLogEvent
        {
            AgentId = agentId,
            EventType = "taskboard-orchestration",
            Stage = "template-assistant-deleted",
            Status = "deleted",
            Source = "ProjectTemplateAgentManager.DeleteTemplateAgentAsync",
            Summary = $"Deleted template assistant {agentId}",
            Success = true
        });

        await _agentOrchestrator.TryDeleteAgentRunSubscriptionsAsync(agentId);
    }

    /// <summary>
    /// Returns null when there is no connection string, the profile id is empty, no row matches, or
    /// anything throws. A missing profile also throws inside the try and so becomes null here.
    /// </summary>
    private async Task<Guid?> FindTemplateAgentIdAsync(Guid projectTemplateId, string userId)
    {
        try
        {
            string connectionString = ServicesConfigurator.GetConnectionString();
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }

            Ixrovik.Ai.AgentProfile profile = ResolveTemplateAssistantProfile();
            if (profile.Id == Guid.Empty)
            {
                return null;
            }

            // In a SQL Server LIKE pattern "[" opens a character class, so "[[]" matches a literal
            // "[". The closing "]" outside a class is literal, so the pattern finds "[<id>]"
            // anywhere in the name.
            string nameNeedle = "%[[]" + projectTemplateId.ToString("D") + "]%";
            using SqlConnection connection = new(connectionString);
            await connection.OpenAsync();

            // NOLOCK reads uncommitted rows. When several agents match, TOP 1 with ORDER BY
            // UpdatedDate DESC picks the most recently updated one.
            const string query = @"
SELECT TOP 1 Id
FROM [Ixrovik.Agents] WITH (NOLOCK)
WHERE UserId = @UserId
  AND ProfileId = @ProfileId
  AND Name LIKE @NameNeedle
ORDER BY UpdatedDate DESC";

            using SqlCommand command = new(query, connection);
            command.Parameters.AddWithValue("@UserId", userId);
            command.Parameters.AddWithValue("@ProfileId", profile.Id);
            command.Parameters.AddWithValue("@NameNeedle", nameNeedle);

            object? result = await command.ExecuteScalarAsync();
            // The cast expects the Id column to hold a uniqueidentifier. Any other type throws and
            // is turned into null by the catch.
            return result == null || result == DBNull.Value ? (Guid?)null : (Guid)result;
        }
        catch (Exception ex)
        {
            _traceLog.Warn<Ixrovik.Tasks.ProjectTemplateAgentManager>($"Failed to find template assistant agent for template {projectTemplateId} and user {userId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Disabled templates are included, so they can still get an assistant. An unknown id throws
    /// ArgumentException.
    /// </summary>
    private static Ixrovik.Ai.ProjectTemplateDefinition GetProjectTemplateDefinition(Guid projectTemplateId)
    {
        Ixrovik.Ai.ProjectTemplateDefinition template = ProjectTemplateHelper.GetProjectTemplateById(projectTemplateId, includeDisabled: true);

        return template ?? throw new ArgumentException("Project template not found", nameof(projectTemplateId));
    }

    /// <summary>
    /// Profiles are read inside a system content scope, disposed when the method returns. An exact
    /// name match wins. Otherwise the first profile whose name contains both "template" and
    /// "assistant" in any case is used, e.g. "Assistant for Templates". If neither exists, the
    /// method throws.
    /// </summary>
    private static Ixrovik.Ai.AgentProfile ResolveTemplateAssistantProfile()
    {
        using var systemScope = SystemContentScope.Enter();

        IList<AgentProfile>? profiles = AiHelper.GetAgentProfiles();
        AgentProfile? profile = profiles?
            .FirstOrDefault(p => p.Name.Equals(TemplateAssistantProfileName, StringComparison.OrdinalIgnoreCase))
            ?? profiles?
            .FirstOrDefault(p => p.Name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0 && p.Name.IndexOf("assistant", StringComparison.OrdinalIgnoreCase) >= 0);

        return profile ?? throw new InvalidOperationException("Template assistant profile 'Project Template Assistant' not found");
    }

    /// <summary>
    /// Only the small persisted context is stored on the agent. The snapshot data from
    /// BuildDynamicAdditionalData is not saved here.
    /// </summary>
    private static AgentContextData BuildTemplateContext(Ixrovik.Ai.ProjectTemplateDefinition template)
    {
        return ProjectTemplateAgentContextFactory.BuildPersistedContext(template);
    }

    private static SemaphoreSlim GetTemplateAgentLock(Guid projectTemplateId, string userId)
    {
        // Key is "<template id>:<trimmed user id>", and the dictionary ignores case, so "User1"
        // and " user1 " share one lock. A null user id becomes an empty string. The SQL lookup
        // still uses the untrimmed user id.
        string key = $"{projectTemplateId:D}:{userId?.Trim() ?? string.Empty}";
        // The static lambda captures nothing. Under a race GetOrAdd may build an extra semaphore,
        // but only one is stored and returned to every caller.
        return TemplateAgentLocks.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));
    }
}
