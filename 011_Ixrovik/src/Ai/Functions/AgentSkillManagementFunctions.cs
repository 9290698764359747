/*
 * Two agent tools that create and update agent-skill settings documents through the agent-settings
 * service. Each call does nothing until its arguments are complete. It then parses the JSON
 * arguments into a private argument class and checks the required values. Next it resolves the
 * service and an authorization through base-class helpers, and builds either a new skill config or
 * a patch request. Only the service's operation-error and store-unavailable exceptions become
 * error results; any other exception propagates. Update finds its target by GUID id, or by a
 * case-insensitive name match, before patching against the revision it just read.
 */
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Settings;

/// <summary>
/// Create a typed agent-skill document through <see cref="IAgentSettingsDocumentService"/>.
/// </summary>
public class CreateAgentSkillFunction : AgentSkillManagementFunctionBase
{
    /// <summary>
    /// The JSON property names here must match the keys declared in GetParametersAsync, or the
    /// model's values will not bind.
    /// </summary>
    private class CreateArgs
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("instructions")] public string Instructions { get; set; }
        [JsonProperty("additionalAllowedTools")] public List<string> AdditionalAllowedTools { get; set; }
        [JsonProperty("allowedAgentProfileIds")] public List<string> AllowedAgentProfileIds { get; set; }
        [JsonProperty("disabled")] public bool? Disabled { get; set; }
        [JsonProperty("folderId")] public string FolderId { get; set; }
        [JsonProperty("providers")] public List<string> Providers { get; set; }
        [JsonProperty("requiredCapabilities")] public List<string> RequiredCapabilities { get; set; }
    }

    /// <inheritdoc />
    public CreateAgentSkillFunction(ITraceLog traceLog, IServiceProvider services) : base(traceLog, services)
    {
    }

    /// <inheritdoc />
    public override string FunctionName => "create-agent-skill";

    /// <inheritdoc />
    public override string Description =>
        "Create a new agent skill (typed settings document). Provide a unique name, a short description, and the " +
        "instructions the skill loads into the agent. Optionally list additional tool names the skill grants and " +
        "the agent profile ids allowed to use it. Requires an administrator-accepted run.";

    /// <inheritdoc />
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        // Only name and instructions are required, and ExecuteAsync checks both again because the
        // model may ignore the schema.
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["name"] = new() { type = "string", description = "Unique skill name (its key)." },
                ["description"] = new() { type = "string", description = "One or two sentences describing when to load the skill." },
                ["instructions"] = new() { type = "string", description = "The instructions loaded into the agent when the skill is active." },
                ["additionalAllowedTools"] = new()
                {
                    type = "array", description = "Optional tool names (function names) the skill additionally grants.",
                    items = new ArrayItems { type = "string" }
                },
                ["allowedAgentProfileIds"] = new()
                {
                    type = "array", description = "Optional agent profile ids allowed to use the skill.",
                    items = new ArrayItems { type = "string" }
                },
                ["disabled"] = new() { type = "boolean", description = "Create the skill disabled (default false)." },
                ["folderId"] = new() { type = "string", description = "Optional skills folder id from the folder catalog." },
                ["providers"] = SkillScopeParameters.Providers("Optional content providers the skill applies to (the provider names content stores list); omit for every provider."),
                ["requiredCapabilities"] = SkillScopeParameters.Capabilities("Optional capability names some store in the agent's scope must declare for the skill to be offered.")
            },
            required = ["name", "instructions"]
        });
    }

    /// <inheritdoc />
    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
        AgentFunctionCallContext context, User user = null)
    {
        // An incomplete call yields null and has no side effects; work starts only once isComplete
        // is true.
        if (!isComplete)
            return null;

        var parsed = ParseFunctionArgs<CreateArgs>(args);
        // Whitespace-only values count as missing, so a name of "  " is refused here rather than
        // becoming an empty key.
        if (parsed == null || string.IsNullOrWhiteSpace(parsed.Name) || string.IsNullOrWhiteSpace(parsed.Instructions))
            return new ToolCallResult { Error = "Invalid arguments. Provide name and instructions." };

        // The order matters: bad arguments are reported before the host's service or the caller's
        // authorization is checked.
        var service = ResolveService();
        if (service == null)
            return new ToolCallResult { Error = "Typed agent-settings management is not available on this host." };

        // When no authorization can be resolved, the helper supplies the refusal text through the
        // out parameter, and that text is returned unchanged.
        var authorization = AuthorizationFor(context, out var authorizationError);
        if (authorization == null)
            return new ToolCallResult { Error = authorizationError };

        // Tool names that do not resolve are collected in unknownTools; they are reported in the
        // message but do not fail the call.
        var additionalToolIds = ResolveToolIds(parsed.AdditionalAllowedTools, out var unknownTools);
        // Profile ids are parsed leniently: braces and whitespace are trimmed, unparsable values
        // map to Guid.Empty and are dropped, and duplicates collapse. For example, ["{G}", "G",
        // "x"] becomes [G].
        var allowedProfiles = (parsed.AllowedAgentProfileIds ?? [])
            .Select(value =>
            {
                return Guid.TryParse((value ?? string.Empty).Trim().Trim('{', '}'), out var profileGuid)
                    ? profileGuid
                    : Guid.Empty;
            }).Where(id => id != Guid.Empty).Distinct().ToList();

        // An absent folderId leaves the skill without a folder. A present but malformed one fails
        // the call, unlike profile ids, which are silently dropped.
        SettingsId? folderId = null;
        if (!string.IsNullOrWhiteSpace(parsed.FolderId))
        {
            if (!Guid.TryParse(parsed.FolderId.Trim().Trim('{', '}'), out var folderGuid))
                return new ToolCallResult { Error = "folderId must be a GUID from the skills folder catalog." };
            folderId = new SettingsId(folderGuid);
        }

        // Name and description are trimmed, but instructions are stored verbatim. Disabled
        // defaults to false when omitted.
        var skill = new AgentSkillConfig
        {
            Id = SettingsId.NewId(),
            Key = parsed.Name.Trim(),
            Description = parsed.Description?.Trim(),
            Instructions = parsed.Instructions,
            Disabled = parsed.Disabled ?? false,
            AllowedAgentProfileIds = allowedProfiles,
            AdditionalAllowedToolIds = additionalToolIds,
            FolderId = folderId,
            ProvidersRaw = SkillScopeParameters.Raw(parsed.Providers),
            RequiredCapabilitiesRaw = SkillScopeParameters.Raw(parsed.RequiredCapabilities)
        };

        try
        {
            // A fresh mutation id is generated on every call, so a repeated tool call is a new
            // mutation.
            var created = service.CreateSkill(skill, expectedAbsent: true, mutationId: Guid.NewGuid(), authorization);
            await Task.CompletedTask;

            var result = ToResult(created, unknownTools);
            // The note is appended to the success message so the model learns which tool names had
            // no effect.
            var note = unknownTools.Count > 0
                ? $" Unknown tools were ignored: {string.Join(", ", unknownTools)}."
                : string.Empty;
            return new ToolCallResult
            {
                Message = $"Created agent skill '{created.Key}' ({created.Id:D}).{note}",
                Json = JsonConvert.SerializeObject(result)
            };
        }
        catch (AgentSettingsOperationException ex)
        {
            // Service operation errors are turned into a tool result by the base helper instead of
            // escaping to the caller.
            return FromOperationError(ex);
        }
        catch (SettingsStoreUnavailableException ex)
        {
            // Store outages surface as an error prefixed "store-unavailable: " followed by the
            // exception message.
            return new ToolCallResult { Error = "store-unavailable: " + ex.Message };
        }
    }
}

/// <summary>
/// Update a typed agent-skill document through <see cref="IAgentSettingsDocumentService"/>.
/// </summary>
public class UpdateAgentSkillFunction : AgentSkillManagementFunctionBase
{
    /// <summary>
    /// Every property is optional. A null value means "leave unchanged" when the patch request is
    /// built.
    /// </summary>
    private class UpdateArgs
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("newName")] public string NewName { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("instructions")] public string Instructions { get; set; }
        [JsonProperty("additionalAllowedTools")] public List<string> AdditionalAllowedTools { get; set; }
        [JsonProperty("allowedAgentProfileIds")] public List<string> AllowedAgentProfileIds { get; set; }
        [JsonProperty("disabled")] public bool? Disabled { get; set; }
        [JsonProperty("providers")] public List<string> Providers { get; set; }
        [JsonProperty("requiredCapabilities")] public List<string> RequiredCapabilities { get; set; }
    }

    /// <inheritdoc />
    public UpdateAgentSkillFunction(ITraceLog traceLog, IServiceProvider services) : base(traceLog, services)
    {
    }

    /// <inheritdoc />
    public override string FunctionName => "update-agent-skill";

    /// <inheritdoc />
    public override string Description =>
        "Update an existing agent skill (typed settings document) by id or exact name: description, instructions, " +
        "disabled flag, additional tool names, or allowed agent profile ids. Only provided properties change. " +
        "Requires an administrator-accepted run.";

    /// <inheritdoc />
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        // The schema requires nothing, because the id-or-name rule cannot be expressed here.
        // ExecuteAsync enforces it instead.
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["providers"] = SkillScopeParameters.Providers("Full replacement list of content providers the skill applies to; an empty list applies it to every provider."),
                ["requiredCapabilities"] = SkillScopeParameters.Capabilities("Full replacement list of capability names some store in the agent's scope must declare."),
                ["id"] = new() { type = "string", description = "Skill id (preferred)." },
                ["name"] = new() { type = "string", description = "Exact skill name when the id is unknown." },
                ["newName"] = new() { type = "string", description = "Rename the skill." },
                ["description"] = new() { type = "string", description = "New description." },
                ["instructions"] = new() { type = "string", description = "New instructions (full replacement)." },
                ["additionalAllowedTools"] = new()
                {
                    type = "array", description = "Full replacement list of tool names the skill additionally grants.",
                    items = new ArrayItems { type = "string" }
                },
                ["allowedAgentProfileIds"] = new()
                {
                    type = "array", description = "Full replacement list of agent profile ids allowed to use the skill.",
                    items = new ArrayItems { type = "string" }
                },
                ["disabled"] = new() { type = "boolean", description = "Enable/disable the skill." }
            },
            required = new List<string>()
        });
    }

    /// <inheritdoc />
    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
        AgentFunctionCallContext context, User user = null)
    {
        if (!isComplete)
            return null;

        var parsed = ParseFunctionArgs<UpdateArgs>(args);
        // Either a non-blank id or a non-blank name is enough to get past this check. Which one is
        // used is decided inside the try block.
        if (parsed == null || (string.IsNullOrWhiteSpace(parsed.Id) && string.IsNullOrWhiteSpace(parsed.Name)))
            return new ToolCallResult { Error = "Invalid arguments. Provide the skill id or its exact name." };

        var service = ResolveService();
        if (service == null)
            return new ToolCallResult { Error = "Typed agent-settings management is not available on this host." };

        // Authorization is resolved before the lookup, so both reading and patching run under it.
        var authorization = AuthorizationFor(context, out var authorizationError);
        if (authorization == null)
            return new ToolCallResult { Error = authorizationError };

        try
        {
            AgentSkillDocumentDto current;
            // An id that is not a GUID falls through to the name lookup. With no name supplied,
            // the lookup string is empty and the call ends with "No skill named '' exists."
            if (!string.IsNullOrWhiteSpace(parsed.Id) && Guid.TryParse(parsed.Id.Trim().Trim('{', '}'), out var idGuid))
            {
                current = service.GetSkill(idGuid, authorization);
            }
            else
            {
                // Names are compared case-insensitively. Two skills whose keys differ only in case
                // make the name ambiguous, and the caller must then supply the id.
                var lookup = (parsed.Name ?? string.Empty).Trim();
                var matches = service.GetSkills(authorization)
                    .Where(candidate => string.Equals(candidate.Key, lookup, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (matches.Count == 0)
                    return new ToolCallResult { Error = $"No skill named '{lookup}' exists." };
                if (matches.Count > 1)
                    return new ToolCallResult { Error = $"Skill name '{lookup}' is ambiguous; provide the id." };
                // The full document is re-read by id so that the revision used below comes from
                // GetSkill, as in the id path.
                current = service.GetSkill(matches[0].Id, authorization);
            }

            // The patch carries the revision just read as ExpectedRevision, plus a new mutation id
            // for this call.
            var request = new AgentSkillPatchRequest
            {
                Id = current.Id,
                MutationId = Guid.NewGuid(),
                ExpectedRevision = current.Revision
            };
            // This list starts empty because ResolveToolIds only runs when tools are supplied, and
            // the note below reads its Count.
            var unknownTools = new List<string>();
            // Each field is set only when provided. A supplied empty list is non-null, so it
            // replaces the stored list with an empty one.
            if (parsed.NewName != null) request.Key = parsed.NewName.Trim();
            if (parsed.Description != null) request.Description = parsed.Description.Trim();
            if (parsed.Instructions != null) request.Instructions = parsed.Instructions;
            if (parsed.Disabled.HasValue) request.Disabled = parsed.Disabled;
            if (parsed.Providers != null) request.ProvidersRaw = SkillScopeParameters.Raw(parsed.Providers);
            if (parsed.RequiredCapabilities != null) request.RequiredCapabilitiesRaw = SkillScopeParameters.Raw(parsed.RequiredCapabilities);
            if (parsed.AdditionalAllowedTools != null)
                request.AdditionalAllowedToolIds = ResolveToolIds(parsed.AdditionalAllowedTools, out unknownTools);
            // Profile ids get the same lenient parsing as in create: braces trimmed, invalid
            // values dropped, duplicates removed.
            if (parsed.AllowedAgentProfileIds != null)
                request.AllowedAgentProfileIds = parsed.AllowedAgentProfileIds
                    .Select(value =>
                    {
                        return Guid.TryParse((value ?? string.Empty).Trim().Trim('{', '}'), out var profileGuid)
                            ? profileGuid
                            : Guid.Empty;
                    }).Where(id => id != Guid.Empty).Distinct().ToList();

            // The result message and JSON describe the document the service returns, not the
            // request that was sent.
            var updated = service.PatchSkill(request, authorization);
            await Task.CompletedTask;

            var note = unknownTools.Count > 0
                ? $" Unknown tools were ignored: {string.Join(", ", unknownTools)}."
                : string.Empty;
            return new ToolCallResult
            {
                Message = $"Updated agent skill '{updated.Key}' ({updated.Id:D}).{note}",
                Json = JsonConvert.SerializeObject(ToResult(updated, unknownTools))
            };
        }
        catch (AgentSettingsOperationException ex)
        {
            // Errors here come from the GetSkill lookups as well as from PatchSkill, since all
            // three calls are inside the try.
            return FromOperationError(ex);
        }
        catch (SettingsStoreUnavailableException ex)
        {
            return new ToolCallResult { Error = "store-unavailable: " + ex.Message };
        }
    }
}
