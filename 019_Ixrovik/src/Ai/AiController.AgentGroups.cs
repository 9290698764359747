/*
 * Serves authorized HTTP GET endpoints that return JSON about the Sitecore agent-skill catalog and
 * about stored agent conversations, along with private helpers that turn an agent profile into a
 * client DTO. Skills reads the master database's skills and maps each one with sorted profile
 * names and tool names. GetProfile collects models from the profile's folders, resolves a default
 * model, and matches the skill catalog against the profile's allowed, preload and visible skill
 * IDs. The agent-list endpoints load up to 1000 rows per repository query, filter them by access
 * using one project cache per request, and then sort, page or group in memory. Trigger
 * subscription counts are filled only for the agents that are returned, and errors are logged and
 * answered with 500 and a sanitized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.DependencyInjection;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Returns the whole skill catalog with its root IDs and selectable template IDs;
        /// includeDisabled is passed to GetSkills, so disabled skills are listed only when the
        /// caller asks for them.
        /// </summary>
        [HttpGet]
        public ActionResult Skills(bool includeDisabled = false)
        {
            // Unlike GetAgents, this endpoint checks only IsAuthorized and does not call
            // EnsureAiFeatureAccess.
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                var database = Database.GetDatabase("master");
                // Profiles are loaded once and reused for every skill's lookup, and a null result
                // is replaced with an empty list so the lookup never receives null.
                var availableProfiles = AiHelper.GetAgentProfiles(database) ?? new List<AgentProfile>();
                // For each skill, profile entries are sorted by name ignoring case. Tool names
                // lose blank entries, are deduplicated ignoring case (Distinct keeps the first
                // spelling) and are then sorted; for example ["Search", " ", "search", "Edit"]
                // becomes ["Edit", "Search"].
                var skills = AgentSkillHelper.GetSkills(database, includeDisabled)
                    .Select(x => new AgentSkillDto
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Disabled = x.Disabled,
                        Description = x.Description,
                        Instructions = x.Instructions,
                        AllowedAgentProfiles = AgentSkillHelper.GetAllowedProfileNameLookup(x.AllowedAgentProfileIds, availableProfiles)
                            .Select(p => new AgentSkillProfileDto
                            {
                                Id = p.Key,
                                Name = p.Value
                            })
                            .OrderBy(p => p.Name, StringComparer.InvariantCultureIgnoreCase)
                            .ToArray(),
                        AdditionalAllowedTools = (x.AdditionalAllowedTools ?? new List<string>())
                            .Where(toolName => !string.IsNullOrWhiteSpace(toolName))
                            .Distinct(StringComparer.InvariantCultureIgnoreCase)
                            .OrderBy(toolName => toolName, StringComparer.InvariantCultureIgnoreCase)
                            .ToArray()
                    })
                    .ToArray();

                var catalog = new AgentSkillCatalogDto
                {
                    Skills = skills,
                    RootIds = AgentSkillHelper.GetSkillRootIds(database).ToArray(),
                    SelectableTemplateIds = AgentSkillHelper.GetSelectableSkillTemplateIds(database).ToArray()
                };

                return JsonResult(catalog);
            }
            catch (Exception ex)
            {
                // The full exception goes to the trace log, while the client gets only the
                // sanitized message with status 500.
                _traceLog.Error<AgentController>($"Error loading skills: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Walks the subtree depth-first, parent before children, and appends to the caller's list
        /// every item whose "Model Name" is non-blank, using the trimmed name. Folders without a
        /// name add nothing but are still descended; for example folder &gt; A("gpt "), B("") &gt;
        /// C("x") yields [A:"gpt", C:"x"]. Overlapping folders can add the same item twice.
        /// </summary>
        private static void CollectModelItems(Item item, List<AiModelDto> models)
        {
            if (item == null)
            {
                return;
            }

            var modelName = item["Model Name"];
            if (!string.IsNullOrWhiteSpace(modelName))
            {
                models.Add(new AiModelDto
                {
                    Id = item.ID.Guid,
                    Name = modelName.Trim()
                });
            }

            if (item.HasChildren)
            {
                foreach (Item child in item.Children)
                {
                    CollectModelItems(child, models);
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first item, parent before children and in child
        /// order, whose trimmed "Model Name" equals modelName ignoring case. modelName itself is
        /// not trimmed, so " gpt" does not match "gpt". Returns null for a null item, a blank name
        /// or no match.
        /// </summary>
        private static AiModel? FindModelByName(Item item, string? modelName)
        {
            if (item == null || string.IsNullOrWhiteSpace(modelName))
            {
                return null;
            }

            var itemModelName = item["Model Name"];
            if (!string.IsNullOrWhiteSpace(itemModelName)
                && itemModelName.Trim().Equals(modelName, StringComparison.InvariantCultureIgnoreCase))
            {
                return AiModel.FromItem(item);
            }

            if (item.HasChildren)
            {
                foreach (Item child in item.Children)
                {
                    var match = FindModelByName(child, modelName);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the client view of one profile; callers can pass settings and a preloaded skill
        /// catalog so that building several profiles does not reload them each time.
        /// </summary>
        private static AiProfileDto GetProfile(AgentProfile profile, IxrovikSettings? ixrovikSettings = null, List<AgentSkillDefinition>? skillCatalog = null)
        {
            var profileItem = profile.ProfileItem;

            // Resolve configured model item IDs (from the profile Models multilist field) with children
            var models = new List<AiModelDto>();
            // Each ID in the "Models" multilist is resolved in the profile's language, and IDs
            // whose item is missing are skipped without error.
            var modelsFolderIds = Utils.FieldUtils.GetMultiListTargetIds(profileItem, "Models");
            foreach (var itemId in modelsFolderIds)
            {
                var modelFolderItem = profile.Database.GetItem(itemId, profile.Language);
                if (modelFolderItem != null)
                {
                    CollectModelItems(modelFolderItem, models);
                }
            }

            // Resolve default model ID. Prefer profile override, then fall back to central Ixrovik settings.
            Guid? defaultModelId = null;
            Item? resolvedDefaultModelItem = null;
            // The profile's own "Default Model" reference wins only if its item still exists; a
            // dangling reference leaves defaultModelId null so the central settings are consulted
            // instead.
            var defaultModelItemId = Utils.FieldUtils.GetReferenceTargetId(profileItem, "Default Model");
            if (defaultModelItemId != ID.Null)
            {
                var defaultModelItem = profile.Database.GetItem(defaultModelItemId, profile.Language);
                if (defaultModelItem != null)
                {
                    defaultModelId = defaultModelItemId.Guid;
                    resolvedDefaultModelItem = defaultModelItem;
                }
            }

            if (defaultModelId == null)
            {
                // Settings come from the service locator only when the caller passed none and a
                // fallback is actually needed.
                var centralIxrovikSettings = ixrovikSettings ?? ServiceLocator.ServiceProvider.GetRequiredService<IxrovikSettings>();
                var fallbackDefaultModelItem = centralIxrovikSettings.GetDefaultChatModelItem(profileItem);
                if (fallbackDefaultModelItem != null)
                {
                    defaultModelId = fallbackDefaultModelItem.ID.Guid;
                    resolvedDefaultModelItem = fallbackDefaultModelItem;
                }
            }

            // The default model is appended when it has a non-blank name and its ID is not already
            // in the list, so the client can always select it. For example, Models [A,B] with
            // default C gives [A,B,C], and default B adds nothing. A default with a blank name
            // still sets DefaultModelId but is not listed.
            if (resolvedDefaultModelItem != null)
            {
                var defaultModelName = resolvedDefaultModelItem["Model Name"]?.Trim();
                if (!string.IsNullOrWhiteSpace(defaultModelName)
                    && models.All(m => m.Id != resolvedDefaultModelItem.ID.Guid))
                {
                    models.Add(new AiModelDto
                    {
                        Id = resolvedDefaultModelItem.ID.Guid,
                        Name = defaultModelName
                    });
                }
            }

            var allowedSwitchProfiles = profile.GetAllowedSwitchProfiles()
                .Select(p => new AllowedSwitchProfileDto { Id = p.Id, Name = p.Name })
                .ToList();

            // All tool names are cleaned the same way as in Skills: blanks dropped,
            // case-insensitive dedupe, then sorted ignoring case.
            var allToolNames = profile.GetToolsByName()
                .Keys
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            // Same cleanup, applied only to the tools returned for the "read-only" filter.
            var readOnlyToolNames = profile.GetToolsByName("read-only")
                .Keys
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            // When no catalog is supplied, disabled skills are excluded. Because the lists below
            // are built by walking the catalog, a configured ID that is disabled or missing never
            // appears in the output.
            skillCatalog ??= AgentSkillHelper.GetSkills(profile.Database, includeDisabled: false);
            var allowedSkillIds = AgentSkillHelper.GetMergedAllowedSkillIds(profile)
                .ToHashSet();
            var preloadSkillIds = AgentSkillHelper.GetMergedPreloadSkillIds(profile)
                .ToHashSet();
            // The visibility set is filled only when the profile configures it; otherwise it stays
            // empty and AvailableSkills ends up null.
            var availableSkillIds = profile.HasConfiguredAvailableSkillsForVisibility()
                ? profile.GetAvailableSkillIdsForVisibility().ToHashSet()
                : new HashSet<Guid>();

            var allowedSkills = new List<AllowedSkillDto>();
            var preloadSkills = new List<AllowedSkillDto>();
            var availableSkills = new List<AllowedSkillDto>();

            // Single pass over the catalog, so a skill can appear in all three lists, and each
            // list follows catalog order rather than the profile's configured order.
            foreach (var skill in skillCatalog)
            {
                if (allowedSkillIds.Contains(skill.Id))
                {
                    allowedSkills.Add(new AllowedSkillDto
                    {
                        Id = skill.Id,
                        Name = skill.Name
                    });
                }

                if (preloadSkillIds.Contains(skill.Id))
                {
                    preloadSkills.Add(new AllowedSkillDto
                    {
                        Id = skill.Id,
                        Name = skill.Name
                    });
                }

                if (availableSkillIds.Contains(skill.Id))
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

            // Prompts come from the child named "AI Prompts", with the item name as the title and
            // the "Prompt" field as the text. HiddenFromOverview is true only when the field is
            // exactly "1", and every empty collection is sent as null rather than as an empty
            // list.
            var profileDto = new AiProfileDto
            {
                Id = profile.Id,
                Name = profile.Name,
                Prompts = profile.ProfileItem.Children["AI Prompts"]?.Children.Select(x => new AiPredefinedPrompt
                {
                    Prompt = x["Prompt"],
                    Title = x.Name
                }).ToList() ?? new List<AiPredefinedPrompt>(),
                Models = models,
                DefaultModelId = defaultModelId,
                GreetingMessage = profileItem?["Greeting Message"],
                DisplayTitle = profileItem?["Display Title"],
                AgentName = profileItem?["Agent User Display Name"],
                Description = profileItem?["Description"],
                SvgIcon = profileItem?["SVG Icon"],
                EditorContextMode = profile.EditorContextMode,
                HiddenFromOverview = profileItem?["Hidden from Overview"] == "1",
                CostLimit = profile.CostLimit,
                IncludeUserBrowseHistory = profile.IncludeUserBrowseHistory,
                ConversationHistoryPairs = profile.ConversationHistoryPairs,
                IncludeUserFavorites = profile.IncludeUserFavorites,
                EnableDocumentUpload = profile.EnableDocumentUpload,
                Deterministic = profile.Deterministic,
                MaxDocumentSizeMB = profile.MaxDocumentSizeMB,
                AllowedSwitchProfiles = allowedSwitchProfiles.Any() ? allowedSwitchProfiles : null,
                AllowedToolNames = allToolNames.Any() ? allToolNames : null,
                ReadOnlyToolNames = readOnlyToolNames.Any() ? readOnlyToolNames : null,
                AllowedSkills = allowedSkills.Any() ? allowedSkills : null,
                PreloadSkills = preloadSkills.Any() ? preloadSkills : null,
                AvailableSkills = availableSkills.Any() ? availableSkills : null,
                PreconfiguredTodos = preconfiguredTodos.Any() ? preconfiguredTodos : null
            };

            return profileDto;
        }

        /// <summary>
        /// The owned and shared queries are each capped at 1000 rows before access filtering, so
        /// TotalCount reflects at most 2000 agents, and paging happens in memory after the two
        /// sources are combined.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetAgents(int skip = 0, int limit = 50, bool includeShared = true, bool includeOwned = true, string? searchTerm = null, bool excludeClosed = false)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            // A non-null result from the feature-access check is returned to the client as the
            // response.
            var accessDenied = this.EnsureAiFeatureAccess();
            if (accessDenied != null) return accessDenied;

            try
            {
                var currentUser = _editService.GetUser();
                var userName = currentUser.Name;
                var roleNames = GetCurrentUserRoleNames();
                // The same cache is passed to both filter calls, so anything it records while
                // filtering owned agents is reused for shared agents.
                var projectAccessCache = new Dictionary<Guid, string>();

                // Get agents from both owned and shared sources
                var allAgents = new List<Ixrovik.Models.Agent>();

                if (includeOwned)
                {
                    // The owned query passes excludeClosed and searchTerm through and is limited
                    // to 1000 rows.
                    var ownedAgents = await _agentRepository.GetAgentsForUserAsync(userName, null, 1000, false, excludeClosed, searchTerm);
                    ownedAgents = await FilterAccessibleAgentsAsync(ownedAgents, userName, roleNames, projectAccessCache);
                    ApplyOwnershipPresentation(ownedAgents, userName);
                    allAgents.AddRange(ownedAgents);
                }

                if (includeShared)
                {
                    // This query returns agents of users other than the current one, with the same
                    // 1000-row limit, search term and closed filter.
                    var sharedAgents = await _agentRepository.GetAgentsExcludingUserAsync(userName, 1000, searchTerm, false, excludeClosed);
                    sharedAgents = await FilterAccessibleAgentsAsync(sharedAgents, userName, roleNames, projectAccessCache);
                    ApplyOwnershipPresentation(sharedAgents, userName);
                    allAgents.AddRange(sharedAgents);
                }

                // Apply pagination after combining
                var totalCount = allAgents.Count;
                // Sorted newest update first, then skipped and taken. Unlike the grouped endpoint,
                // no dedupe by Id is done here.
                var pagedAgents = allAgents
                    .OrderByDescending(a => a.UpdatedDate)
                    .Skip(skip)
                    .Take(limit)
                    .ToList();

                // Example: with 120 agents, skip 100 and limit 50 the page has 20 and 120 > 120 is
                // false; with skip 0 the page has 50 and 120 > 50 is true.
                var hasMore = totalCount > skip + pagedAgents.Count;

                // Counts are filled only for the returned page, not for all combined agents.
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
                _traceLog.Error<AgentController>($"Error getting agents: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Returns every visible agent without paging, split into an active list and closed groups
        /// per profile. Closed agents are always fetched here, and EnsureAiFeatureAccess is not
        /// called.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetAgentsGroupedByProfile(string? searchTerm = null, bool includeShared = true, bool includeOwned = true)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                var currentUser = _editService.GetUser();
                var userName = currentUser.Name;
                var roleNames = GetCurrentUserRoleNames();
                var projectAccessCache = new Dictionary<Guid, string>();

                // Get all agents from both owned and shared sources
                var visibleAgents = new List<Ixrovik.Models.Agent>();

                if (includeOwned)
                {
                    var ownedAgents = await _agentRepository.GetAgentsForUserAsync(userName, null, 1000, false, false, searchTerm);
                    visibleAgents.AddRange(await FilterAccessibleAgentsAsync(ownedAgents, userName, roleNames, projectAccessCache));
                }

                if (includeShared)
                {
                    var sharedAgents = await _agentRepository.GetAgentsExcludingUserAsync(userName, 1000, searchTerm, false, false);
                    visibleAgents.AddRange(await FilterAccessibleAgentsAsync(sharedAgents, userName, roleNames, projectAccessCache));
                }

                // An agent returned by both queries is kept once, using the first occurrence;
                // owned entries come before shared ones because they are added first.
                var dedupedAgents = visibleAgents
                    .GroupBy(a => a.Id)
                    .Select(g => g.First())
                    .ToList();

                // Ownership and live statuses are applied after the dedupe, so each agent object
                // is processed once, and before the split below, so a live status affects which
                // list the agent lands in.
                ApplyOwnershipPresentation(dedupedAgents, userName);
                var liveStatusSummary = ApplyLiveExecutionStatuses(dedupedAgents);

                // Separate active and closed agents
                var allActiveAgents = dedupedAgents
                    .Where(a => a.Status != AgentChatStatus.Closed && a.Status != AgentChatStatus.Cancelled)
                    .OrderByDescending(a => a.UpdatedDate)
                    .ToList();

                // Active agents are those whose status is neither Closed nor Cancelled, sorted
                // newest first; their counts are filled here, and each closed group's counts are
                // filled in the loop below.
                await PopulateTriggerSubscriptionCountsAsync(allActiveAgents);

                // Groups use the pair of profile ID and stored profile name, so one profile ID
                // stored with two different names forms two groups. A null name is shown and
                // sorted as "Unknown Profile".
                var closedAgentsByProfile = dedupedAgents
                    .Where(IsClosedOrCancelled)
                    .GroupBy(a => new { a.AgentProfileId, a.ProfileName })
                    .OrderBy(g => g.Key.ProfileName ?? "Unknown Profile")
                    .Select(g => new ClosedAgentsByProfileGroup
                    {
                        ProfileName = g.Key.ProfileName ?? "Unknown Profile",
                        ProfileId = g.Key.AgentProfileId,
                        Count = g.Count(),
                        Agents = g.OrderByDescending(a => a.UpdatedDate).ToList()
                    })
                    .ToList();

                foreach (var group in closedAgentsByProfile)
                {
                    await PopulateTriggerSubscriptionCountsAsync(group.Agents);
                }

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
        /// Pages the closed or cancelled agents of one profile; a profileId that is not a GUID gets
        /// 400 before any repository call.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetClosedAgentsByProfile(string profileId, int skip = 0, int limit = 10, string? searchTerm = null)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                var currentUser = _editService.GetUser();
                var userName = currentUser.Name;
                var roleNames = GetCurrentUserRoleNames();
                var projectAccessCache = new Dictionary<Guid, string>();
                if (!Guid.TryParse(profileId, out Guid parsedProfileId))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid profile ID");
                }

                // A null profile is allowed; the rename loop below then keeps each agent's stored
                // ProfileName.
                var profile = TryLoadProfile(parsedProfileId);

                // At most 1000 of the profile's agents are fetched, then narrowed to closed or
                // cancelled and then to accessible ones, so totalCount counts only those
                // survivors.
                var closedAgents = await _agentRepository.GetAgentsByProfileIdAsync(parsedProfileId, 0, 1000, searchTerm, false, false);
                closedAgents = closedAgents
                    .Where(IsClosedOrCancelled)
                    .ToList();
                closedAgents = await FilterAccessibleAgentsAsync(closedAgents, userName, roleNames, projectAccessCache);
                ApplyOwnershipPresentation(closedAgents, userName);

                // Apply pagination
                var totalCount = closedAgents.Count;
                // Paging is applied after the total is taken, newest update first.
                closedAgents = closedAgents
                    .OrderByDescending(a => a.UpdatedDate)
                    .Skip(skip)
                    .Take(limit)
                    .ToList();

                await PopulateTriggerSubscriptionCountsAsync(closedAgents);

                foreach (var agent in closedAgents)
                {
                    // Returned agents show the profile's current name when it loads, instead of
                    // the name stored with the agent.
                    agent.ProfileName = profile?.Name ?? agent.ProfileName;
                }

                // Same hasMore rule as GetAgents: more exist while the total exceeds skip plus the
                // page size.
                var hasMore = totalCount > skip + closedAgents.Count;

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

        /// <summary>
        /// Admin-only list of agents in the six statuses below, across all users, with no access
        /// filtering, ownership presentation or trigger counts.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetAllAgents(int limit = 1000)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                // This endpoint is admin-only - check user is admin
                if (!Context.User.IsAdministrator)
                {
                    // A non-admin is logged by user name and receives the same 401 as an
                    // unauthenticated caller.
                    var currentUser = _editService.GetUser();
                    var userName = currentUser.Name;
                    _traceLog.Warn<AgentController>($"Non-admin user {userName} attempted to access GetAllAgents endpoint");
                    return new HttpUnauthorizedResult();
                }
                
                // Get all non-closed agents across all sessions and users (admin only)
                var agents = new List<Ixrovik.Models.Agent>();
                // Each status is queried separately with the same limit, so up to six times limit
                // rows are loaded before the final trim; with limit 1000, up to 6000 rows come
                // back and 1000 are kept.
                var statusesToInclude = new[] { 
                    AgentChatStatus.New, 
                    AgentChatStatus.Running, 
                    AgentChatStatus.WaitingForApproval,
                    AgentChatStatus.Completed,
                    AgentChatStatus.Error,
                    AgentChatStatus.WaitingForInput
                };
                
                foreach (var status in statusesToInclude)
                {
                    var statusAgents = await _agentRepository.GetAgentsWithStatusAsync(status, limit, includeClosed: false);
                    agents.AddRange(statusAgents);
                }
                
                // Order by most recent update and apply limit
                agents = agents
                    .OrderByDescending(a => a.UpdatedDate)
                    .Take(limit)
                    .ToList();

                // The logged count is the size after the trim, not the number of rows fetched.
                _traceLog.Info<AgentController>($"Admin {Context.User.Name} retrieved {agents.Count} non-closed agents");
                
                // The response is a bare agent list, without TotalCount or HasMore.
                return JsonResult(agents);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error getting all agents: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }
    }
}
