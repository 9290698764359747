using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Web.Mvc;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.DependencyInjection;
using Ixrovik.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Ai;

public partial class AgentController : BaseController
{
    /// <summary>
    /// Optional arguments let a caller pass settings and catalogs it has already loaded. Settings
    /// and skillCatalog are fetched here only when null, and the other catalogs go to the helpers
    /// unchanged.
    /// </summary>
    private static AiProfileDto? GetProfile(
        AgentProfile profile,
        IxrovikSettings? ixrovikSettings = null,
        IReadOnlyList<AgentProfileConfig>? profileCatalog = null,
        IReadOnlyList<AgentToolConfig>? toolCatalog = null,
        IReadOnlyList<AgentSkillConfig>? skillConfigCatalog = null,
        TemplateBuilderSettings? templateBuilderSettings = null,
        List<AgentSkillDefinition>? skillCatalog = null)
    {
        // Each ID in the "Models" field is resolved through the resolver first, and only
        // unresolved IDs go to the fallback store.
        var modelIds = profile.GetMultiListFieldIds("Models");
        var models = new List<AiModelDto>();
        var modelResolver = ServiceLocator.ServiceProvider.GetRequiredService<IAiModelResolver>();
        var profileStore = AgentProfileItemFallback.StoreOf(profile.DatabaseName);
        // The same resolver and CreateModelDto conversion are handed to the fallback, so models
        // found there become DTOs the same way.
        Func<Guid, AiModelDto?> buildModelDto = modelId => CreateModelDto(modelResolver.GetModelConfig(modelId));
        foreach (var modelId in modelIds)
        {
            var modelCfg = modelResolver.GetModelConfig(modelId);
            if (modelCfg != null)
            {
                var dto = CreateModelDto(modelCfg);
                if (dto != null)
                    models.Add(dto);
                // Skips the fallback once the resolver knows the ID, even when CreateModelDto
                // returned null and nothing was added.
                continue;
            }

            // CollectModels receives the shared models list and may append to it for IDs the
            // resolver does not know.
            AgentProfileItemFallback.CollectModels(profileStore, modelId, buildModelDto, models);
        }

        // The default is chosen in order: the "Default Model" reference as resolved by the
        // resolver, then a model name found in the profile store, then the settings' default chat
        // model. resolvedDefaultModel is set only in the first and third cases.
        Guid? defaultModelId = null;
        AiModelConfig? resolvedDefaultModel = null;
        var defaultModelTarget = profile.GetReferenceFieldId("Default Model");
        if (defaultModelTarget.HasValue)
        {
            var defaultModelCfg = modelResolver.GetModelConfig(defaultModelTarget.Value);
            if (defaultModelCfg != null)
            {
                defaultModelId = defaultModelTarget.Value;
                resolvedDefaultModel = defaultModelCfg;
            }
            else
            {
                // In the store-name case there is no config to build a DTO from, so a bare Id/Name
                // entry is added below instead.
                var profileModelName = AgentProfileItemFallback.ModelNameOf(profileStore, defaultModelTarget.Value);
                if (!string.IsNullOrWhiteSpace(profileModelName))
                {
                    defaultModelId = defaultModelTarget.Value;
                    // Prevents a second entry when the Models field already produced this ID.
                    if (models.All(m => m.Id != defaultModelTarget.Value))
                    {
                        models.Add(new AiModelDto
                        {
                            Id = defaultModelTarget.Value,
                            Name = profileModelName.Trim()
                        });
                    }
                }
            }
        }

        // Settings are consulted only when neither profile path produced a default, and a
        // passed-in ixrovikSettings takes precedence over the service locator.
        if (!defaultModelId.HasValue)
        {
            var resolvedIxrovikSettings = ixrovikSettings ?? ServiceLocator.ServiceProvider.GetRequiredService<IxrovikSettings>();
            var defaultChatModel = resolvedIxrovikSettings.GetDefaultChatModelConfig();
            if (defaultChatModel != null)
            {
                // The Id is dereferenced with !, so the default chat model config is expected to
                // carry an Id.
                defaultModelId = defaultChatModel.Id!.Value;
                resolvedDefaultModel = defaultChatModel;
            }
        }

        // Makes sure the chosen default appears in the models list even if the Models field
        // omitted it. For example, Models resolving to [A] with settings default B (named) yields
        // [A, B], but nothing is added when the name is blank or B is already listed.
        if (resolvedDefaultModel != null &&
            !string.IsNullOrWhiteSpace(resolvedDefaultModel.ModelName?.Trim()) &&
            models.All(m => m.Id != resolvedDefaultModel.Id!.Value))
        {
            var selectedModelDto = CreateModelDto(resolvedDefaultModel);
            if (selectedModelDto != null)
                models.Add(selectedModelDto);
        }

        var allowedSwitchProfiles = profile
            .GetAllowedSwitchProfiles(profileCatalog)
            .Select(p => new AllowedSwitchProfileDto
            {
                Id = p.Id,
                Name = p.Name
            })
            .ToList();

        // All three tool lists drop blank names, then de-duplicate and sort ignoring case, so
        // "Search" and "search" collapse to one entry. They differ only in the call used:
        // GetToolsByName with null, GetToolsByName with "read-only", and GetOnDemandToolsByName.
        var defaultToolNames = profile.GetToolsByName(null, toolCatalog)
            .Keys
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        var readOnlyToolNames = profile.GetToolsByName("read-only", toolCatalog)
            .Keys
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        var onDemandToolNames = profile.GetOnDemandToolsByName(toolCatalog)
            .Keys
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        var contentAllowances = profile.GetContentAllowances();
        var filesystemAllowances = profile.GetFilesystemAllowances();

        // The catalog is loaded only when the caller passed none. It defines which skills can
        // appear and in what order.
        skillCatalog ??= AgentSkillHelper.GetSkills(profile.DatabaseName, false);

        // The configured ID sets are HashSets so each catalog skill costs one lookup per set in
        // the loop below.
        var configuredAllowedSkillIds = AgentSkillHelper
            .GetMergedAllowedSkillIds(profile, includeDisabled: false, skillCatalog: skillConfigCatalog, templateBuilderSettings: templateBuilderSettings)
            .ToHashSet();

        var configuredPreloadSkillIds = AgentSkillHelper
            .GetMergedPreloadSkillIds(profile, includeDisabled: false, skillCatalog: skillConfigCatalog, templateBuilderSettings: templateBuilderSettings)
            .ToHashSet();

        // Without configured available skills the set stays empty, so AvailableSkills ends up
        // null.
        var configuredAvailableSkillIds = profile.HasConfiguredAvailableSkillsForVisibility()
            ? profile.GetAvailableSkillIdsForVisibility(false, skillConfigCatalog).ToHashSet()
            : new HashSet<Guid>();

        var allowedSkills = new List<AllowedSkillDto>();
        var preloadSkills = new List<AllowedSkillDto>();
        var availableSkills = new List<AllowedSkillDto>();

        // Output order follows skillCatalog, and configured IDs missing from the catalog are
        // silently dropped. One skill may land in several lists.
        foreach (var skill in skillCatalog)
        {
            if (configuredAllowedSkillIds.Contains(skill.Id))
            {
                allowedSkills.Add(new AllowedSkillDto
                {
                    Id = skill.Id,
                    Name = skill.Name
                });
            }

            if (configuredPreloadSkillIds.Contains(skill.Id))
            {
                preloadSkills.Add(new AllowedSkillDto
                {
                    Id = skill.Id,
                    Name = skill.Name
                });
            }

            if (configuredAvailableSkillIds.Contains(skill.Id))
            {
                availableSkills.Add(new AllowedSkillDto
                {
                    Id = skill.Id,
                    Name = skill.Name
                });
            }
        }

        var preconfiguredTodos = profile.GetPreconfiguredTodos()
            .Select(t => new AiPreconfiguredTodoDto
            {
                Id = t.Id,
                Title = t.Title,
                Instructions = t.Instructions,
                AgentProfileId = t.AgentProfileId
            })
            .ToList();

        string? category = null;
        // Without a resolved category the order stays int.MaxValue and the category stays null.
        var categoryOrder = int.MaxValue;
        var categoryRef = profile.GetReferenceFieldId("Category");
        // The category lookup uses the profile's language, and its outputs are used only when
        // TryCategoryOf returns true.
        if (categoryRef.HasValue &&
            AgentProfileItemFallback.TryCategoryOf(profileStore, categoryRef.Value, profile.LanguageName, out var resolvedCategory, out var resolvedOrder))
        {
            category = resolvedCategory;
            categoryOrder = resolvedOrder;
        }

        // Each empty collection is sent as null rather than an empty list. AutoModeAvailable comes
        // from the global AutoReviewerAvailability check, not from the profile.
        return new AiProfileDto
        {
            Id = profile.Id,
            Name = profile.Name,
            Prompts = profile.Config.Prompts.Select(x => new AiPredefinedPrompt
            {
                Prompt = x.Prompt,
                Title = x.Key
            }).ToList(),
            Models = models,
            DefaultModelId = defaultModelId,
            GreetingMessage = profile.GreetingMessage,
            GreetingCopy = profile.GreetingCopy,
            DisplayTitle = profile.DisplayTitle,
            AgentName = profile.AgentUserDisplayName,
            Description = profile.Description,
            SvgIcon = profile.SvgIcon,
            AutoModeAvailable = AutoReviewerAvailability.IsEnabled(),
            IncludeEditorContext = profile.IncludeEditorContext,
            IncludeLiveEditorContext = profile.IncludeLiveEditorContext,
            CaptureEditorContextOnCreate = profile.CaptureEditorContextOnCreate,
            HiddenFromOverview = profile.HiddenFromOverview,
            Category = category,
            CategoryOrder = categoryOrder,
            AutoStartOnCreate = profile.AutoStartOnCreate,
            CostLimit = profile.CostLimit,
            IncludeUserBrowseHistory = profile.IncludeUserBrowseHistory,
            ConversationHistoryPairs = profile.ConversationHistoryPairs,
            IncludeUserFavorites = profile.IncludeUserFavorites,
            EnableDocumentUpload = profile.EnableDocumentUpload,
            EnableMemory = profile.EnableMemory,
            Deterministic = profile.Deterministic,
            MaxDocumentSizeMB = profile.MaxDocumentSizeMB,
            AllowedSwitchProfiles = allowedSwitchProfiles.Any() ? allowedSwitchProfiles : null,
            DefaultToolNames = defaultToolNames.Any() ? defaultToolNames : null,
            ReadOnlyToolNames = readOnlyToolNames.Any() ? readOnlyToolNames : null,
            OnDemandToolNames = onDemandToolNames.Any() ? onDemandToolNames : null,
            ContentAllowances = contentAllowances.Any() ? contentAllowances : null,
            FilesystemAllowances = filesystemAllowances.Any() ? filesystemAllowances : null,
            AllowedSkills = allowedSkills.Any() ? allowedSkills : null,
            PreloadSkills = preloadSkills.Any() ? preloadSkills : null,
            AvailableSkills = availableSkills.Any() ? availableSkills : null,
            PreconfiguredTodos = preconfiguredTodos.Any() ? preconfiguredTodos : null
        };
    }

    /// <summary>
    /// Paging happens in memory after owned and shared results are merged and sorted, so skip and
    /// limit apply to the combined list.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult> GetAgents(
        int skip = 0,
        int limit = 50,
        bool includeShared = true,
        bool includeOwned = true,
        string? searchTerm = null,
        bool excludeClosed = false,
        bool includeTaskboardWorkers = false)
    {
        // An unauthorized caller is stopped first. EnsureAiFeatureAccess then returns a ready
        // result when access is denied and null otherwise.
        if (!IsAuthorized())
            return new HttpUnauthorizedResult();

        var accessResult = EnsureAiFeatureAccess();
        if (accessResult != null)
            return accessResult;

        try
        {
            var userName = _editService.GetUser().Name;
            var roleNames = GetCurrentUserRoleNames();
            // One cache instance is passed to every FilterAccessibleAgentsAsync call within this
            // request.
            var projectAccessCache = new Dictionary<Guid, string>();
            var allAgents = new List<Ixrovik.Models.Agent>();

            if (includeOwned)
            {
                // Each repository call is capped at AutoReviewDiagnosticsLimit. totalCount
                // therefore counts at most that many per source after filtering, not every
                // matching agent in the store.
                var ownedAgents = (await _agentRepository.GetAgentSummariesForUserAsync(userName, status: null, limit: AutoReviewDiagnosticsLimit, excludeClosedAndCancelled: excludeClosed, searchTerm: searchTerm)).Cast<Ixrovik.Models.Agent>().ToList();
                ownedAgents = await FilterAccessibleAgentsAsync(ownedAgents, userName, roleNames, projectAccessCache);
                ownedAgents = FilterDefaultAgentListAgents(ownedAgents, includeTaskboardWorkers);
                ApplyOwnershipPresentation(ownedAgents, userName);
                allAgents.AddRange(ownedAgents);
            }

            if (includeShared)
            {
                var sharedAgents = (await _agentRepository.GetAgentSummariesExcludingUserAsync(userName, AutoReviewDiagnosticsLimit, searchTerm: searchTerm, excludeClosedAndCancelled: excludeClosed)).Cast<Ixrovik.Models.Agent>().ToList();
                sharedAgents = await FilterAccessibleAgentsAsync(sharedAgents, userName, roleNames, projectAccessCache);
                sharedAgents = FilterDefaultAgentListAgents(sharedAgents, includeTaskboardWorkers);
                ApplyOwnershipPresentation(sharedAgents, userName);
                allAgents.AddRange(sharedAgents);
            }

            // The count is taken after all filtering and before paging, so it matches the list
            // that is paged.
            var totalCount = allAgents.Count;

            // Newest UpdatedDate comes first. For example, 120 agents with skip=50 and limit=50
            // return items 50–99.
            var pagedAgents = allAgents
                .OrderByDescending(a => a.UpdatedDate)
                .Skip(skip)
                .Take(limit)
                .ToList();

            // In that example hasMore is 120 > 100, which is true. With skip=100 the page holds 20
            // and 120 > 120 is false.
            var hasMore = totalCount > (skip + pagedAgents.Count);

            // Profile presentation and trigger counts are filled only for the returned page.
            PopulateAgentProfilePresentation(pagedAgents);
            await PopulateTriggerSubscriptionCountsAsync(pagedAgents);

            var response = new GetAgentsResponse
            {
                Agents = pagedAgents,
                TotalCount = totalCount,
                HasMore = hasMore
            };

            return JsonResult(response);
        }
        catch (Exception ex)
        {
            // The full exception is logged, while the client receives only the sanitized message.
            _traceLog.Error<AgentController>($"Error getting agents: {ex.Message}", ex);
            return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
        }
    }

    /// <summary>
    /// Closed agents are not excluded at the repository here, because they are still needed for the
    /// per-profile closed counts.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult> GetAgentsGroupedByProfile(string? searchTerm = null, bool includeShared = true, bool includeOwned = true, bool includeTaskboardWorkers = false)
    {
        if (!IsAuthorized())
            return new HttpUnauthorizedResult();

        try
        {
            var userName = _editService.GetUser().Name;
            var roleNames = GetCurrentUserRoleNames();
            var projectAccessCache = new Dictionary<Guid, string>();
            var visibleAgents = new List<Ixrovik.Models.Agent>();

            if (includeOwned)
            {
                var myAgents = (await _agentRepository.GetAgentSummariesForUserAsync(userName, status: null, limit: AutoReviewDiagnosticsLimit, excludeClosedAndCancelled: false, searchTerm: searchTerm)).Cast<Ixrovik.Models.Agent>().ToList();
                visibleAgents.AddRange(await FilterAccessibleAgentsAsync(myAgents, userName, roleNames, projectAccessCache));
            }

            if (includeShared)
            {
                var sharedAgents = (await _agentRepository.GetAgentSummariesExcludingUserAsync(userName, AutoReviewDiagnosticsLimit, searchTerm, false)).Cast<Ixrovik.Models.Agent>().ToList();
                visibleAgents.AddRange(await FilterAccessibleAgentsAsync(sharedAgents, userName, roleNames, projectAccessCache));
            }

            // Grouping by Id keeps the first occurrence. Owned agents were added before shared
            // ones, so an agent in both lists keeps its owned copy.
            var dedupedAgents = FilterDefaultAgentListAgents(visibleAgents
                .GroupBy(a => a.Id)
                .Select(group => group.First())
                .ToList(), includeTaskboardWorkers);

            ApplyOwnershipPresentation(dedupedAgents, userName);
            // Live statuses are applied before the active/closed split below, which reads each
            // agent through IsClosedOrCancelled.
            ApplyLiveExecutionStatuses(dedupedAgents);

            var allActiveAgents = dedupedAgents
                .Where(a => !IsClosedOrCancelled(a))
                .OrderByDescending(a => a.UpdatedDate)
                .ToList();
            PopulateAgentProfilePresentation(allActiveAgents);
            await PopulateTriggerSubscriptionCountsAsync(allActiveAgents);

            // Closed agents are only counted per profile here. A null ProfileName is grouped as
            // "No Profile", groups are ordered by name, and each group's Agents list is left empty
            // with a null icon.
            var closedAgentsByProfile = dedupedAgents
                .Where(IsClosedOrCancelled)
                .GroupBy(a => new { a.ProfileId, ProfileName = a.ProfileName ?? "No Profile" })
                .OrderBy(g => g.Key.ProfileName)
                .Select(group => new ClosedAgentsByProfileGroup
                {
                    ProfileId = group.Key.ProfileId,
                    ProfileName = group.Key.ProfileName,
                    ProfileSvgIcon = null,
                    Agents = new List<Ixrovik.Models.Agent>(),
                    TotalClosedCount = group.Count()
                })
                .ToList();

            // Each group's Agents list was created empty just above, so these calls receive empty
            // lists.
            foreach (var group in closedAgentsByProfile)
                await PopulateTriggerSubscriptionCountsAsync(group.Agents);

            var response = new GetAgentsGroupedByProfileResponse
            {
                ActiveAgents = allActiveAgents,
                ClosedAgentsByProfile = closedAgentsByProfile
            };

            return JsonResult(response);
        }
        catch (Exception ex)
        {
            _traceLog.Error<AgentController>($"Error getting grouped agents: {ex.Message}", ex);
            return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
        }
    }

    /// <summary>
    /// Returns one page of closed or cancelled agents for a single profile, matching a group's
    /// TotalClosedCount from the grouped endpoint.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult> GetClosedAgentsByProfile(string profileId, int skip = 0, int limit = 10, string? searchTerm = null, bool includeTaskboardWorkers = false)
    {
        if (!IsAuthorized())
            return new HttpUnauthorizedResult();

        try
        {
            var userName = _editService.GetUser().Name;
            var roleNames = GetCurrentUserRoleNames();
            var projectAccessCache = new Dictionary<Guid, string>();
            // A profileId that is not a GUID returns 400 before any repository access.
            if (!Guid.TryParse(profileId, out var parsedProfileId))
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid profile ID");

            // The profile may be null. Agents then keep their own ProfileName and get a null icon.
            var profile = TryLoadProfile(parsedProfileId);
            // Summaries are read from the start up to AutoReviewDiagnosticsLimit, and
            // closed/cancelled filtering happens in memory afterwards.
            var closedAgents = (await _agentRepository.GetAgentSummariesByProfileIdAsync(parsedProfileId, 0, AutoReviewDiagnosticsLimit, searchTerm, false)).Cast<Ixrovik.Models.Agent>().ToList();

            // Closed, access and default-list filters all run before counting, so totalCount and
            // hasMore describe the same list that is paged.
            closedAgents = closedAgents.Where(IsClosedOrCancelled).ToList();
            closedAgents = await FilterAccessibleAgentsAsync(closedAgents, userName, roleNames, projectAccessCache);
            closedAgents = FilterDefaultAgentListAgents(closedAgents, includeTaskboardWorkers);

            ApplyOwnershipPresentation(closedAgents, userName);

            var totalCount = closedAgents.Count;

            closedAgents = closedAgents
                .OrderByDescending(a => a.UpdatedDate)
                .Skip(skip)
                .Take(limit)
                .ToList();

            await PopulateTriggerSubscriptionCountsAsync(closedAgents);

            // Only the returned page receives the loaded profile's name and icon.
            foreach (var agent in closedAgents)
            {
                agent.ProfileName = profile?.Name ?? agent.ProfileName;
                agent.ProfileSvgIcon = profile?.SvgIcon;
            }

            // Uses the same rule as GetAgents, for example 25 closed agents with skip=20 and
            // limit=10 give 5 items and hasMore false.
            var hasMore = totalCount > (skip + closedAgents.Count);

            var response = new GetAgentsResponse
            {
                Agents = closedAgents,
                TotalCount = totalCount,
                HasMore = hasMore
            };

            return JsonResult(response);
        }
        catch (Exception ex)
        {
            _traceLog.Error<AgentController>($"Error getting closed agents by profile: {ex.Message}", ex);
            return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
        }
    }
}
