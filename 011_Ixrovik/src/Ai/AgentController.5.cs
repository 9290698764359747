/*
 * Serves the JSON endpoints behind agent sharing and agent configuration. These endpoints list,
 * add and remove an agent's visibility members, search role names for the sharing dialog, list
 * agent profiles with one flagged as default, and return the skill catalog. Every public action
 * first calls IsAuthorized, and the membership actions also load the agent and require
 * CanManageAgent for the current user's name. AddMember and RemoveMember keep the agent's
 * visibility mode in step with its member count: the first member switches the agent to
 * ExplicitMembers, and removing the last one reverts it to Private. Except in Profiles, unexpected
 * exceptions are logged in full and answered with a 500 carrying only a sanitized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Controller for agent-related operations
    /// </summary>
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Get members of a specific agent
        /// </summary>
        [System.Web.Mvc.HttpGet]
        public async Task<ActionResult> Members(Guid agentId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // A missing agent is reported as 404 before the management check runs, so that
                // check only ever sees a loaded agent.
                var agent = await _agentRepository.GetAgentAsync(agentId);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                var userName = _editService.GetUser().Name;
                // Only users who pass CanManageAgent for this agent may read its member list;
                // others get 401, the same as an unauthenticated caller.
                if (!await CanManageAgent(agent, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                var members = await _agentRepository.GetAgentMembersAsync(agentId);

                // Enrich members with a resolved display name (external -> identifier)
                foreach (var member in members)
                {
                    // Enrichment mutates the repository's member objects in place before
                    // serialization; rows that already carry a display name keep it.
                    EnrichMemberDisplayName(member);
                }

                return JsonResult(members);
            }
            catch (Exception ex)
            {
                // The full exception goes to the trace log, while the client sees only the
                // sanitized message.
                _traceLog.Error<AgentController>($"Error getting agent members for {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Types-ahead principal search used by the Sharing dialog.
        /// Returns role names from the environment domain, filtered by a
        /// case-insensitive substring match.
        /// </summary>
        [System.Web.Mvc.HttpGet]
        public ActionResult SearchPrincipals(string query, int limit = 20)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // A null query is treated as empty, and trimming means a query such as " a " counts as
            // one character and falls under the two-character gate below.
            var trimmed = (query ?? string.Empty).Trim();
            // Gate short-circuits return an empty array, not an error —
            // the UI's suspendByPolicy preflight is the authoritative
            // signal for "disable the Add button", and raising here
            // just clutters the logs.
            if (trimmed.Length < 2)
            {
                return JsonResult(Array.Empty<PrincipalDto>());
            }

            // Accounts that may not share get no principals to pick from.
            if (!_sharingPolicy.CanShare(_editService.GetUser()?.Name))
            {
                return JsonResult(Array.Empty<PrincipalDto>());
            }

            // The cap clamps limit to the range from 1 to AutoReviewRequestDiagnosticsLimit, so a
            // limit of 0 or -5 yields 1 and a limit above the constant yields the constant.
            var cap = Math.Max(1, Math.Min(limit, AutoReviewRequestDiagnosticsLimit));

            try
            {
                // The list starts empty, so when role enumeration fails inside the inner try the
                // caller still gets a 200 with an empty array instead of a 500.
                var results = new List<PrincipalDto>();

                // Role names from the environment domain. Each RoleDirectory
                // string is canonical "Domain\GroupName" value, so the "a\b" shape
                // splits cleanly on the last backslash.
                try
                {
                    IEnumerable<string>? roleNames = Ixrovik.Users.RoleDirectory.GetAllNames();
                    // Matching is an ordinal case-insensitive substring test, and results are
                    // sorted case-insensitively before the cap is applied. ToList materializes the
                    // filtered roles before the loop starts. For example, the query "sal" matches
                    // "CORP\Sales" and "CORP\Wholesale".
                    foreach (var roleName in roleNames
                        .Where(r => r.IndexOf(trimmed, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        .OrderBy(r => r, System.StringComparer.OrdinalIgnoreCase)
                        .Take(cap)
                        .ToList())
                    {
                        // For "CORP\Sales" the last backslash is at index 4, giving "Sales". A
                        // name with no backslash, or one ending in a backslash such as "CORP\",
                        // keeps the whole string as its display name.
                        var backslash = roleName.LastIndexOf('\\');
                        var shortName = (backslash >= 0 && backslash < roleName.Length - 1)
                            ? roleName.Substring(backslash + 1)
                            : roleName;

                        // Only role principals are produced here, so Email is always null and
                        // Identifier keeps the full "Domain\Group" string.
                        results.Add(new PrincipalDto
                        {
                            PrincipalType = "Role",
                            Identifier = roleName,
                            DisplayName = shortName,
                            Email = null
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Role failures are logged as warnings without the exception object and do not
                    // fail the request.
                    _traceLog.Warn<AgentController>($"Role enumeration failed in SearchPrincipals: {ex.Message}");
                }

                return JsonResult(results);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error in SearchPrincipals (query={trimmed}): {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Resolves a friendly display name for an agent-visibility member row.
        /// Accounts show their external display name when available,
        /// falling back to the identifier. Roles show the part after the last backslash.
        /// </summary>
        private void EnrichMemberDisplayName(AgentVisibilityMember? member)
        {
            // The method fills a name only when it is missing. It never overwrites an existing
            // DisplayName, and it does nothing for a null member or a blank identifier.
            if (member == null || !string.IsNullOrWhiteSpace(member.DisplayName) || string.IsNullOrWhiteSpace(member.PrincipalIdentifier))
            {
                return;
            }

            try
            {
                // For accounts, a null account description or a blank external name both fall back
                // to the raw identifier.
                if (member.PrincipalType == AgentMemberPrincipalType.User)
                {
                    var externalName =
                        Security.ContentSubjects.DescribeAccount(member.PrincipalIdentifier)?.DisplayName;
                    member.DisplayName = string.IsNullOrWhiteSpace(externalName)
                        ? member.PrincipalIdentifier
                        : externalName;
                }
                else
                {
                    // For roles, the identifier already looks like "Domain\Group".
                    var identifier = member.PrincipalIdentifier;
                    // This uses the same last-backslash rule as SearchPrincipals, so a role shows
                    // the same short name in search results and in the member list.
                    var backslash = identifier.LastIndexOf('\\');
                    member.DisplayName = (backslash >= 0 && backslash < identifier.Length - 1)
                        ? identifier.Substring(backslash + 1)
                        : identifier;
                }
            }
            catch
            {
                // Any lookup exception is swallowed without logging, and the identifier is used so
                // the row still has a name.
                member.DisplayName = member.PrincipalIdentifier;
            }
        }

        /// <summary>
        /// Add a member to an agent's visibility list
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> AddMember([JsonModelBinder] AddAgentMemberRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Request validation happens before the try block, so a null body or an empty AgentId
            // is answered with a 400 without reaching the catch.
            if (request == null || request.AgentId == Guid.Empty || string.IsNullOrWhiteSpace(request.MemberIdentifier))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            // The member type is parsed case-insensitively, so "user" and "USER" both map to
            // AgentMemberPrincipalType.User.
            if (!Enum.TryParse<AgentMemberPrincipalType>(request.MemberType, ignoreCase: true, out var principalType))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid member type");
            }

            // A missing or blank access level defaults to FullAccess, while an unrecognized value
            // is rejected.
            if (!Enum.TryParse<AgentAccessLevel>(string.IsNullOrWhiteSpace(request.AccessLevel) ? "FullAccess" : request.AccessLevel, ignoreCase: true, out var accessLevel))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid access level");
            }

            try
            {
                var userName = _editService.GetUser().Name;

                // Sharing policy gate: accounts that may not share cannot grant access.
                if (!_sharingPolicy.CanShare(userName))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Sharing is disabled for this account");
                }

                var agent = await _agentRepository.GetAgentAsync(request.AgentId);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                if (!await CanManageAgent(agent, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                // Check if a member already exists (any level). If so return the
                // existing member unchanged rather than changing its access level.
                var existingMembers = await _agentRepository.GetAgentMembersAsync(request.AgentId);
                var normalizedIdentifier = request.MemberIdentifier.Trim();
                var existing = existingMembers.FirstOrDefault(m =>
                    m.PrincipalType == principalType &&
                    string.Equals(m.PrincipalIdentifier, normalizedIdentifier, StringComparison.InvariantCultureIgnoreCase));
                if (existing != null)
                {
                    EnrichMemberDisplayName(existing);
                    return JsonResult(existing);
                }

                // Grantee and grantor subject ids are both resolved through CurrentSubjectIdFor,
                // and AddedAt is recorded in UTC.
                var member = new AgentVisibilityMember
                {
                    AgentId = request.AgentId,
                    PrincipalType = principalType,
                    PrincipalIdentifier = normalizedIdentifier,
                    // Account rows carry the subject id current at grant time;
                    // roles carry none.
                    PrincipalSubjectId = principalType == AgentMemberPrincipalType.User
                        ? CurrentSubjectIdFor(normalizedIdentifier)
                        : null,
                    AccessLevel = accessLevel,
                    AddedBy = userName,
                    // Grantor's subject id at grant time.
                    AddedBySubjectId = CurrentSubjectIdFor(userName),
                    AddedAt = DateTime.UtcNow
                };

                // The response is built from the row returned by the repository rather than the
                // locally built member.
                var created = await _agentRepository.AddAgentMemberAsync(member);

                // When this is the first member, switch visibility to ExplicitMembers.
                if (existingMembers.Count == 0)
                {
                    if (agent.VisibilityModeValue.GetValueOrDefault() != AgentVisibilityMode.ExplicitMembers)
                    {
                        await _agentRepository.UpdateAgentVisibilityAsync(
                            request.AgentId,
                            AgentVisibilityMode.ExplicitMembers);
                    }
                }

                EnrichMemberDisplayName(created);
                return JsonResult(created);
            }
            catch (Exception ex)
            {
                // The request is known to be non-null here, because null requests were rejected
                // before the try block.
                _traceLog.Error<AgentController>($"Error adding member to agent {request.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Remove a member from an agent's visibility list
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> RemoveMember([JsonModelBinder] RemoveAgentMemberRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (request == null || request.MemberId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                // The member is loaded first because the request carries only its id, and its
                // AgentId selects the agent whose management rights are checked.
                var member = await _agentRepository.GetAgentMemberAsync(request.MemberId);
                if (member == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Member not found");
                }

                var agent = await _agentRepository.GetAgentAsync(member.AgentId);
                if (agent == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Agent not found");
                }

                var userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                // A false result, for example when the row disappeared between the lookup and the
                // delete, is reported as 404.
                var deleted = await _agentRepository.RemoveAgentMemberAsync(request.MemberId);
                if (!deleted)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Member not found");
                }

                // If no more members in ExplicitMembers mode, revert to Private
                if (agent.VisibilityModeValue.GetValueOrDefault() == AgentVisibilityMode.ExplicitMembers)
                {
                    var remainingMembers = await _agentRepository.GetAgentMembersAsync(member.AgentId);
                    if (remainingMembers.Count == 0)
                    {
                        await _agentRepository.UpdateAgentVisibilityAsync(
                            member.AgentId,
                            AgentVisibilityMode.Private);
                    }
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error removing agent member {request.MemberId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// This action has no try/catch, so any exception from the provider, the stores or
        /// GetProfile propagates out of the action.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public ActionResult Profiles([JsonModelBinder] ItemDescriptor contextItem)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // A null result from the profile provider is treated as an empty list, and the
            // response is then an empty array with nothing flagged.
            var profiles = _agentProfileProvider.GetProfiles(contextItem)?.ToList()
                ?? new List<AgentProfile>();
            // Each catalog is fetched once and shared by every GetProfile call. Profiles for which
            // GetProfile returns null are dropped from the result.
            var serviceProvider = ServiceLocator.ServiceProvider;
            var appSettings = serviceProvider.GetRequiredService<IxrovikSettings>();
            var profileCatalog = serviceProvider.GetRequiredService<IAgentProfileStore>().GetAll();
            var toolCatalog = serviceProvider.GetRequiredService<IAgentToolStore>().GetAll();
            var skillConfigCatalog = serviceProvider.GetRequiredService<IAgentSkillStore>().GetAll(false);
            var templateBuilderSettings = serviceProvider.GetRequiredService<ITemplateBuilderSettingsStore>().Get();
            // The skill catalog used for profiles is read from "master" with disabled skills
            // excluded.
            List<AgentSkillDefinition> skillCatalog = AgentSkillHelper.GetSkills("master", false);

            var result = profiles.Select(profile => GetProfile(
                    profile,
                    appSettings,
                    profileCatalog,
                    toolCatalog,
                    skillConfigCatalog,
                    templateBuilderSettings,
                    skillCatalog))
                .Where(x => x != null)
                .ToList();

            // The default is chosen in order: first the configured default id, if one of the
            // returned profiles has it. Next comes a profile named "Default", compared
            // case-insensitively, and last the first profile in the list. At most one DTO gets
            // IsDefault set, and a configured default that was filtered out simply falls through
            // to the next rule.
            var configuredDefaultId = appSettings.GetDefaultAgentProfileId();
            var selectedDefault = configuredDefaultId.HasValue
                ? result.FirstOrDefault(x => x.Id == configuredDefaultId.Value)
                : null;

            selectedDefault ??= result.FirstOrDefault(x => string.Equals(x.Name, "Default", StringComparison.OrdinalIgnoreCase))
                ?? result.FirstOrDefault();

            if (selectedDefault != null)
            {
                selectedDefault.IsDefault = true;
            }

            return JsonResult(result);
        }

        /// <summary>
        /// Get available agent skills
        /// </summary>
        [System.Web.Mvc.HttpGet]
        public ActionResult Skills(bool includeDisabled = false)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // A null profile list becomes empty, and it is used only to resolve allowed
                // profile ids into names.
                var availableProfiles = AiHelper.GetAgentProfiles() ?? new List<AgentProfile>();

                // Allowed profiles are sorted by name. Tool names have blanks removed, are
                // de-duplicated case-insensitively keeping the first spelling, and are then
                // sorted. For example, "b", "A", "a", "" becomes "A", "b". Null provider and
                // capability lists become empty arrays, so the JSON carries [] instead of null.
                var skills = AgentSkillHelper.GetSkills("master", includeDisabled)
                    .Select(x => new AgentSkillDto
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Disabled = x.Disabled,
                        Description = x.Description,
                        Instructions = x.Instructions,
                        AllowedAgentProfiles = AgentSkillHelper.GetAllowedProfileNameLookup(x.AllowedAgentProfileIds, availableProfiles)
                            .Select(p => new AgentSkillProfileDto { Id = p.Key, Name = p.Value })
                            .OrderBy(p => p.Name, StringComparer.InvariantCultureIgnoreCase)
                            .ToArray(),
                        AdditionalAllowedTools = (x.AdditionalAllowedTools ?? new List<string>())
                            .Where(toolName => !string.IsNullOrWhiteSpace(toolName))
                            .Distinct(StringComparer.InvariantCultureIgnoreCase)
                            .OrderBy(toolName => toolName, StringComparer.InvariantCultureIgnoreCase)
                            .ToArray(),
                        Providers = (x.Providers ?? new List<string>()).ToArray(),
                        RequiredCapabilities = (x.RequiredCapabilities ?? new List<string>()).ToArray()
                    })
                    .ToArray();

                // Root ids and selectable template ids come from the same "master" source as the
                // skills, so the three arrays describe one catalog.
                var catalog = new AgentSkillCatalogDto
                {
                    Skills = skills,
                    RootIds = AgentSkillHelper.GetSkillRootIds("master").ToArray(),
                    SelectableTemplateIds = AgentSkillHelper.GetSelectableSkillTemplateIds("master").ToArray()
                };

                return JsonResult(catalog);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>("Error loading skills: " + ex.Message, ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Returns null when AiModel.FromConfig yields no model. Otherwise it builds the DTO with a
        /// flag from UsesAnthropicNativeApi for that model.
        /// </summary>
        private static AiModelDto? CreateModelDto(AiModelConfig? config)
        {
            var model = AiModel.FromConfig(config);
            return model == null
                ? null
                : AiModelDto.FromModel(model, Clients.ChatGptApiClient.UsesAnthropicNativeApi(model));
        }
    }
}
