/*
 * Serves the read-only GET endpoints of the agent controller, each returning JSON. They return an
 * agent with its messages and context window size, its pending prompts with source agent names,
 * its trigger subscriptions, its operation allowances, the tool names it may use, its last debug
 * payload, quota figures and a media URL. The agent endpoints share one sequence: check
 * IsAuthorized, load the agent (404 if missing), check the current user's access to it, then build
 * the response. Where an endpoint wraps its work in try/catch, failures become 500 responses whose
 * text passes through SanitizeErrorMessage. GetAvailableTools delegates to the private
 * GetAvailableToolNamesAsync, which merges profile tools, skill tools and document or attachment
 * tools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Tasks;
using Ixrovik.Triggers;
using Ixrovik.Utils;
using Sitecore.Configuration;
using Sitecore.DependencyInjection;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Links;
using Sitecore.Links.UrlBuilders;
using Sitecore.Resources.Media;
using Sitecore.Security.Accounts;
using Sitecore.Sites;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Returns one agent with its messages but without tool results. Unlike the other agent
        /// endpoints here, it also requires AI feature access, and it checks an access level rather
        /// than calling CanAccessAgent.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetAgent(Guid agentId)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            // EnsureAiFeatureAccess yields a ready result to return when access is refused and
            // null when the request may continue.
            var denied = EnsureAiFeatureAccess();
            if (denied != null) return denied;

            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: true, includeToolResults: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult();
                }

                var userName = _editService.GetUser().Name;
                // Levels below Read are rejected with 401 and logged with both the caller and the
                // owning user id.
                var accessLevel = await GetAgentAccessLevelAsync(agent, userName);
                if (accessLevel < AgentAccessLevel.Read)
                {
                    _traceLog.Error<AgentController>($"User {userName} is trying to access agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                // The computed level is stored on the agent so the serialized JSON carries it. The
                // agent is then passed as a one-element array to ApplyOwnershipPresentation before
                // it is returned.
                agent.EffectiveAccessLevelValue = accessLevel;
                ApplyOwnershipPresentation(new[] { agent }, userName);

                // Load profile for message sanitization and context window lookup
                AgentProfile profile = TryLoadProfile(agent.ProfileId);

                // If quick actions are disabled, sanitize stored assistant messages on read
                // to remove any LLM-echoed quick action blocks
                if (profile?.EnableQuickActions == false && agent.Messages != null)
                {
                    // Only the loaded objects are changed; nothing in this method writes the
                    // sanitized content back to the repository. Null messages are skipped through
                    // the null-conditional Role check.
                    foreach (var msg in agent.Messages)
                    {
                        if (string.Equals(msg?.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                        {
                            msg.Content = AgentMessageSanitizer.SanitizeAssistantContent(msg.Content, profile);
                        }
                    }
                }

                // Look up context window for the agent's selected model from Sitecore
                if (profile != null && !string.IsNullOrWhiteSpace(agent.Model))
                {
                    try
                    {
                        // Walks the profile's Models multilist. Each target item is loaded in the
                        // profile's database and language, and FindModelByName searches it for a
                        // model named like agent.Model. The first match that defines
                        // MaxContextWindowTokens wins. A match without a window does not stop the
                        // loop, so a later item can still supply one.
                        var modelIds = FieldUtils.GetMultiListTargetIds(profile.ProfileItem, "Models");
                        bool found = false;
                        foreach (var modelId in modelIds)
                        {
                            var selectedItem = profile.Database.GetItem(modelId, profile.Language);
                            if (selectedItem == null) continue;
                            var aiModel = FindModelByName(selectedItem, agent.Model);
                            if (aiModel == null) continue;
                            if (aiModel.MaxContextWindowTokens.HasValue)
                            {
                                agent.ContextWindowTokens = aiModel.MaxContextWindowTokens.Value;
                                found = true;
                                break;
                            }
                        }
                        // Fallback to the profile's default model item. It applies only when that
                        // model's name equals agent.Model case-insensitively and it defines a
                        // window; otherwise ContextWindowTokens stays as loaded.
                        if (!found)
                        {
                            // Check the default model item
                            var defaultModelItem = profile.GetModelItem();
                            if (defaultModelItem != null)
                            {
                                var aiModel = AiModel.FromItem(defaultModelItem);
                                if (aiModel != null && aiModel.Name.Equals(agent.Model, StringComparison.InvariantCultureIgnoreCase) && aiModel.MaxContextWindowTokens.HasValue)
                                {
                                    agent.ContextWindowTokens = aiModel.MaxContextWindowTokens.Value;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A lookup failure is only logged as a warning, so the agent is still
                        // returned, just without a context window from this lookup.
                        _traceLog.Warn<AgentController>($"Failed to look up context window for agent {agentId}: {ex.Message}");
                    }
                }

                return JsonResult(agent);
            }
            catch (Exception ex)
            {
                // Any failure in loading, access checks or sanitization ends here with a 500 and a
                // sanitized message.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Lists the agent's pending prompts. Access is a yes/no CanAccessAgent check, and AI
        /// feature access is not checked.
        /// </summary>
        [HttpGet]
        [ActionName("getPendingPrompts")]
        public async Task<ActionResult> GetPendingPrompts(Guid agentId)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeToolResults: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult();
                }

                var userName = _editService.GetUser().Name;
                if (!await CanAccessAgent(agent, userName))
                {
                    _traceLog.Error<AgentController>($"User {userName} is trying to access agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                var prompts = await _agentRepository.GetPendingPromptsAsync(agentId, 100, true);

                // Enrich prompts with source agent names
                var enrichedPrompts = new List<object>();
                // Each prompt that has a SourceAgentId costs one more repository call, so 100
                // prompts can mean 100 extra lookups. A source agent that no longer loads leaves
                // SourceAgentName null instead of failing the request.
                foreach (var prompt in prompts)
                {
                    string sourceAgentName = null;
                    if (prompt.SourceAgentId.HasValue)
                    {
                        var sourceAgent = await _agentRepository.GetAgentAsync(prompt.SourceAgentId.Value, false, false);
                        sourceAgentName = sourceAgent?.Name;
                    }

                    // Status is cast to int, so the JSON carries the numeric enum value rather
                    // than its name.
                    enrichedPrompts.Add(new EnrichedPromptDto
                    {
                        Id = prompt.Id,
                        TargetAgentId = prompt.TargetAgentId,
                        SourceAgentId = prompt.SourceAgentId,
                        SourceAgentName = sourceAgentName,
                        UserId = prompt.UserId,
                        Prompt = prompt.Prompt,
                        Data = prompt.Data,
                        Priority = prompt.Priority,
                        Status = (int)prompt.Status,
                        CreatedDate = prompt.CreatedDate,
                        ProcessedDate = prompt.ProcessedDate,
                        ScheduledFor = prompt.ScheduledFor
                    });
                }

                return JsonResult(enrichedPrompts);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Returns the agent's trigger subscriptions after the same load-and-access check as the
        /// other agent endpoints.
        /// </summary>
        [HttpGet]
        [ActionName("getTriggerSubscriptions")]
        public async Task<ActionResult> GetTriggerSubscriptions(Guid agentId)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeToolResults: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult();
                }

                var userName = _editService.GetUser().Name;
                if (!await CanAccessAgent(agent, userName))
                {
                    _traceLog.Error<AgentController>($"User {userName} is trying to access trigger subscriptions for agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                var subscriptions = await _agentRepository.GetTriggerSubscriptionsAsync(agentId);
                // A null result from the repository is turned into an empty list, so clients
                // always receive a JSON array.
                return JsonResult(subscriptions ?? new List<AgentTriggerSubscription>());
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Returns the agent's active allowances in two groups: Sitecore item operations and
        /// filesystem paths. Each group is sorted for display.
        /// </summary>
        [HttpGet]
        [ActionName("getOperationAllowances")]
        public async Task<ActionResult> GetOperationAllowances(Guid agentId)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeToolResults: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult();
                }

                var userName = _editService.GetUser().Name;
                if (!await CanAccessAgent(agent, userName))
                {
                    _traceLog.Error<AgentController>($"User {userName} is trying to access operation allowances for agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                // An agent that belongs to a project sees every active allowance in that project;
                // an agent without a project sees only its own. The filesystem store follows the
                // same rule.
                var sitecoreAllowances = agent.ProjectId.HasValue
                    ? await _operationAllowanceStore.GetActiveAllowancesInProjectAsync(agent.ProjectId.Value)
                    : await _operationAllowanceStore.GetActiveAllowancesForAgentAsync(agent.Id);
                var filesystemAllowances = agent.ProjectId.HasValue
                    ? await _filesystemAllowanceStore.GetActiveAllowancesInProjectAsync(agent.ProjectId.Value)
                    : await _filesystemAllowanceStore.GetActiveAllowancesForAgentAsync(agent.Id);
                // Item paths are resolved against the master database, whatever database the
                // allowance was granted in.
                var database = Factory.GetDatabase("master");

                // Sitecore entries sort by item path, falling back to the GUID text. They then
                // sort by operation type, with null treated as "*", and finally newest grant
                // first. For example, on the same path a null-operation entry ("*") sorts before
                // "delete", because '*' comes before letters in ordinal order.
                var response = new AgentOperationAllowancesResponse
                {
                    Sitecore = sitecoreAllowances
                        .Select(allowance => new AgentSitecoreAllowanceDto
                        {
                            ItemId = allowance.ItemId.ToString("D"),
                            ItemPath = ResolveAllowanceItemPath(database, allowance.ItemId),
                            OperationType = allowance.OperationType,
                            ScopeType = allowance.ScopeType,
                            Source = allowance.Source,
                            GrantedBy = allowance.GrantedBy,
                            GrantedAt = allowance.GrantedAt
                        })
                        .OrderBy(allowance => allowance.ItemPath ?? allowance.ItemId, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(allowance => allowance.OperationType ?? "*", StringComparer.OrdinalIgnoreCase)
                        .ThenByDescending(allowance => allowance.GrantedAt)
                        .ToList(),
                    Filesystem = filesystemAllowances
                        .Select(allowance => new AgentFilesystemAllowanceDto
                        {
                            NormalizedPath = allowance.NormalizedPath,
                            OperationType = allowance.OperationType,
                            Source = allowance.Source,
                            GrantedBy = allowance.GrantedBy,
                            GrantedAt = allowance.GrantedAt
                        })
                        .OrderBy(allowance => allowance.NormalizedPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(allowance => allowance.OperationType ?? "*", StringComparer.OrdinalIgnoreCase)
                        .ThenByDescending(allowance => allowance.GrantedAt)
                        .ToList()
                };

                return JsonResult(response);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error getting operation allowances for agent {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Gives a display path for an allowance. If the database is null, the item is missing or
        /// the path is blank, it falls back to the GUID in "D" format (hyphenated, no braces). That
        /// keeps the sort key in the same form as ItemId.
        /// </summary>
        private static string ResolveAllowanceItemPath(Database database, Guid itemId)
        {
            var item = database?.GetItem(new ID(itemId));
            var path = item?.Paths?.FullPath;
            return string.IsNullOrWhiteSpace(path) ? itemId.ToString("D") : path;
        }

        /// <summary>
        /// Reduces an id string to a comparable form: null or whitespace gives null. Otherwise it
        /// trims, strips one enclosing pair of braces when something lies between them, and
        /// lowercases. For example, " {AB-CD} " becomes "ab-cd", while "{}" is only lowercased and
        /// stays "{}".
        /// </summary>
        private static string NormalizeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var trimmed = value.Trim();
            if (trimmed.StartsWith("{") && trimmed.EndsWith("}") && trimmed.Length > 2)
                trimmed = trimmed.Substring(1, trimmed.Length - 2);

            return trimmed.ToLowerInvariant();
        }

        /// <summary>
        /// Builds the sorted list of tool names the agent can call. The case-insensitive set
        /// collapses duplicates coming from the profile, skills and document features. A null agent
        /// or profile gives an empty list.
        /// </summary>
        private async Task<List<string>> GetAvailableToolNamesAsync(Agent agent, AgentProfile profile)
        {
            var toolNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            if (agent == null || profile == null) return toolNames.ToList();

            // Profile tools are chosen by the agent's mode after NormalizeAgentModeValue. Blank
            // tool names are ignored.
            var mode = NormalizeAgentModeValue(agent.Mode, true);
            var tools = profile.GetToolsByName(mode);
            foreach (var toolName in tools.Keys)
            {
                if (!string.IsNullOrWhiteSpace(toolName))
                {
                    toolNames.Add(toolName);
                }
            }

            // Skill ids that do not resolve to a skill are dropped. A skill's null
            // AdditionalAllowedTools counts as empty. The remaining names are de-duplicated
            // case-insensitively before they are looked up.
            var selectedSkillIds = AgentSkillHelper.GetEffectiveSkillIds(agent);
            if (selectedSkillIds.Any())
            {
                var skillsById = AgentSkillHelper.GetSkillsByIds(profile, selectedSkillIds, includeContent: false)
                    .ToDictionary(x => x.Id, x => x);

                var additionalToolNames = selectedSkillIds
                    .Where(id => skillsById.ContainsKey(id))
                    .SelectMany(id => skillsById[id].AdditionalAllowedTools ?? new List<string>())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.InvariantCultureIgnoreCase)
                    .ToList();

                if (additionalToolNames.Any())
                {
                    // The keys returned by AgentSkillHelper.GetToolsByName are added, not the raw
                    // names from the skills, so the lookup decides which skill-granted names
                    // appear.
                    var skillTools = AgentSkillHelper.GetToolsByName(profile.Database, profile.Language, additionalToolNames);
                    foreach (var toolName in skillTools.Keys)
                    {
                        if (!string.IsNullOrWhiteSpace(toolName))
                        {
                            toolNames.Add(toolName);
                        }
                    }
                }
            }

            // The task service is taken from the service locator and may be null. It is passed on
            // as is to the attachment check.
            var taskService = ServiceLocator.ServiceProvider?.GetService<ITaskService>();
            var hasTaskAttachments = await TaskFunctionUserContextHelper.HasAccessibleTaskAttachmentsAsync(agent, taskService, _traceLog);
            var shouldExposeGrepTool = hasTaskAttachments;

            // hasDocuments starts as true, so if the repository check throws, the document tools
            // stay available and only a warning is logged.
            if (profile.EnableDocumentUpload)
            {
                var hasDocuments = true;
                try
                {
                    hasDocuments = await _documentRepository.HasDocumentsForAgentAsync(agent.Id);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<AgentController>($"Failed to check uploaded documents for agent {agent.Id}; leaving document tools enabled. {ex.Message}");
                }

                if (hasDocuments)
                {
                    toolNames.Add("read-agent-document");
                }

                // The grep tool is exposed when task attachments or uploaded documents exist. The
                // read tools depend on their own source. For example, with upload disabled and
                // attachments present, the result gains grep-agent-document and
                // read-task-attachment but not read-agent-document.
                shouldExposeGrepTool |= hasDocuments;
            }

            if (shouldExposeGrepTool)
            {
                toolNames.Add("grep-agent-document");
            }

            if (hasTaskAttachments)
            {
                toolNames.Add("read-task-attachment");
            }

            // The final list is ordered alphabetically, ignoring case, so the response order is
            // stable from call to call.
            return toolNames.OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the available tool names for an agent. This is the only endpoint here that loads
        /// the agent with tool results included.
        /// </summary>
        [HttpGet]
        [ActionName("getAvailableTools")]
        public async Task<ActionResult> GetAvailableTools(Guid agentId)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeToolResults: true);
                if (agent == null)
                {
                    return new HttpNotFoundResult();
                }

                var userName = _editService.GetUser().Name;
                if (!await CanAccessAgent(agent, userName))
                {
                    _traceLog.Error<AgentController>($"User {userName} is trying to access available tools for agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                var profile = TryLoadProfile(agent.ProfileId);
                // An agent whose profile cannot be loaded gets an empty list rather than an error.
                if (profile == null) return JsonResult(new List<string>());

                var availableTools = await GetAvailableToolNamesAsync(agent, profile);
                return JsonResult(availableTools);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error getting available tools for agent {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Returns the last request payload and raw response kept in PayloadDebugStore for this
        /// agent. Either field may be null in the result.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetLastPayload(Guid agentId)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeToolResults: false);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                var userName = _editService.GetUser().Name;
                if (!await CanAccessAgent(agent, userName))
                {
                    _traceLog.Error<AgentController>($"User {userName} is trying to access agent payload that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                var payload = PayloadDebugStore.GetLastPayload(agentId);
                var rawResponse = PayloadDebugStore.GetLastResponse(agentId);

                // The endpoint returns 404 only when neither a payload nor a response is stored.
                // One of the two alone is still returned.
                if (payload == null && rawResponse == null)
                {
                    return new HttpNotFoundResult("No payload or response found for this agent");
                }

                return JsonResult(new GetLastPayloadResponse
                {
                    Payload = payload,
                    RawResponse = rawResponse
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error getting last payload for agent {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Reports quota usage and limits for a scope. "me" is the default and is also used when
        /// scope is null. Scope matching ignores case and surrounding whitespace. There is no
        /// try/catch here, so service exceptions are not turned into a sanitized 500 by this
        /// method.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> RequestQuota(string scope = "me", string userName = null)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            var denied = EnsureAiFeatureAccess();
            if (denied != null) return denied;

            var currentUserName = _editService.GetUser().Name;
            var normalizedScope = (scope ?? "me").Trim().ToLowerInvariant();
            bool isAdministrator = Sitecore.Context.User?.IsAdministrator ?? false;
            bool aggregateAllUsers = false;
            string targetUserName = currentUserName;

            switch (normalizedScope)
            {
                // "all" is for administrators only. It passes a null user name to GetUsageAsync
                // and pairs the result with a default-constructed QuotaLimits instead of per-user
                // limits.
                case "all":
                    if (!isAdministrator) return new HttpUnauthorizedResult();
                    aggregateAllUsers = true;
                    targetUserName = null;
                    break;
                // "user" is also for administrators only, and it needs a non-blank userName, which
                // is trimmed before use.
                case "user":
                    if (!isAdministrator) return new HttpUnauthorizedResult();
                    if (string.IsNullOrWhiteSpace(userName)) return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "userName is required when scope=user");
                    targetUserName = userName.Trim();
                    break;
                case "me":
                    normalizedScope = "me";
                    targetUserName = currentUserName;
                    break;
                default:
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid scope. Supported values: me, all, user");
            }

            var usage = await _quotaService.GetUsageAsync(targetUserName);
            var limits = aggregateAllUsers
                ? new QuotaLimits()
                : _quotaService.GetLimits(targetUserName);

            var payload = new QuotaUsageAndLimits
            {
                Usage = usage,
                Limits = limits,
                Scope = normalizedScope,
                UserName = targetUserName
            };

            // The usage is pushed through SendUsage only when the caller is viewing their own
            // figures. That covers scope "me" and also scope "user" when the named user matches
            // the caller, ignoring case.
            if (!aggregateAllUsers && !string.IsNullOrWhiteSpace(targetUserName) && targetUserName.Equals(currentUserName, StringComparison.InvariantCultureIgnoreCase))
            {
                _quotaService.SendUsage(currentUserName, usage);
            }

            return JsonResult(payload);
        }

        /// <summary>
        /// Lists the users an administrator can pick for quota views. Non-administrators get 401.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> QuotaUsers()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            if (!(Sitecore.Context.User?.IsAdministrator ?? false))
            {
                return new HttpUnauthorizedResult();
            }

            var usersWithUsage = await _quotaService.GetUsersWithUsageAsync();
            var currentUserName = _editService.GetUser().Name;
            // The current user is appended when missing, so the caller always appears even without
            // recorded usage.
            if (!usersWithUsage.Contains(currentUserName, StringComparer.InvariantCultureIgnoreCase))
            {
                usersWithUsage.Add(currentUserName);
            }

            // Blank names are removed, the rest are trimmed, de-duplicated case-insensitively and
            // sorted. For example, "Bob " and "bob" become one entry, "Bob", because Distinct
            // keeps the first one seen.
            var options = usersWithUsage
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase)
                .Select(user =>
                {
                    // The display name is the account profile's FullName when it is set, otherwise
                    // the user name itself.
                    var account = Sitecore.Security.Accounts.User.FromName(user, false);
                    var fullName = account?.Profile?.FullName;
                    return new QuotaUserOption
                    {
                        UserName = user,
                        DisplayName = string.IsNullOrWhiteSpace(fullName) ? user : fullName
                    };
                })
                .ToList();

            return JsonResult(options);
        }

        /// <summary>
        /// Resolves a media item id to an absolute, size-limited media URL with alt text and
        /// caption. The authorization check sits inside the try block, so its failures are also
        /// caught.
        /// </summary>
        [HttpGet]
        public ActionResult GetMediaUrl(string itemId)
        {
            try
            {
                if (!IsAuthorized()) return new HttpUnauthorizedResult();

                if (string.IsNullOrWhiteSpace(itemId))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "itemId is required");
                }

                // Clean the GUID string (remove curly braces if present)
                var cleanGuid = itemId.Trim('{', '}');

                // Parse the GUID
                if (!Guid.TryParse(cleanGuid, out var guid))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid GUID format");
                }

                // Get the master database
                var database = Sitecore.Configuration.Factory.GetDatabase("master");
                // The item is always read from the master database.
                var item = database.GetItem(new ID(guid));

                if (item == null)
                {
                    return new HttpNotFoundResult("Media item not found");
                }

                // Wrap as media item
                var mediaItem = new Sitecore.Data.Items.MediaItem(item);
                if (mediaItem?.InnerItem == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Item is not a media item");
                }

                // Get the media URL with proper context
                string imageUrl;
                // URL generation runs under the shell site context, and the switcher restores the
                // previous site when disposed. The options request the server URL and cap the
                // rendered size at 600 by 600.
                var siteContext = Sitecore.Sites.SiteContextFactory.GetSiteContext("shell");
                using (new Sitecore.Sites.SiteContextSwitcher(siteContext))
                {
                    // Build an absolute media URL limited to 600x600
                    var urlOptions = new Sitecore.Links.UrlBuilders.MediaUrlBuilderOptions
                    {
                        Site = siteContext.SiteInfo,
                        AlwaysIncludeServerUrl = true,
                        MaxWidth = 600,
                        MaxHeight = 600
                    };
                    
                    imageUrl = Sitecore.Resources.Media.MediaManager.GetMediaUrl(mediaItem, urlOptions);
                }

                // Extract alt text and caption from item fields
                var alt = item["Alt"] ?? item.DisplayName ?? string.Empty;
                var caption = item["Description"] ?? string.Empty;

                var response = new MediaUrlResponse
                {
                    Url = imageUrl,
                    ItemId = guid,
                    Alt = alt,
                    Caption = caption
                };

                return JsonResult(response);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error resolving media URL: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }
    }
}
