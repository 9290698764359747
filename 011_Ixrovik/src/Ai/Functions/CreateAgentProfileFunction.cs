/*
 * Registers the create-agent-profile tool, which turns a model's arguments into a new agent
 * profile settings document. GetApprovalInfo always asks for approval and sums up how many tool
 * and model names were given. ExecuteAsync parses the same CreateArgs, gets the settings service
 * and an authorization from the base class, and resolves every tool and model name to an id,
 * refusing the whole call if any name is unknown. Only then does it build the profile from a key
 * checked against existing keys, a new id and fields written under fixed field names. It saves the
 * profile with CreateProfile and returns the new id and key as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Settings;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Creates a new typed agent profile through the same path the Settings page's "Add
    /// agent profile" uses (<see cref="IAgentSettingsDocumentService.CreateProfile"/>).
    /// </summary>
    /// <remarks>
    /// A person always approves this call. Tool and model names that cannot be resolved are
    /// refused rather than guessed at, and nothing is created.
    /// </remarks>
    public class CreateAgentProfileFunction : AgentSettingsManagementFunctionBase
    {
        /// <summary>
        /// Also serves as FunctionName, so the tool name and this constant cannot drift apart.
        /// </summary>
        public const string Name = "create-agent-profile";

        /// <summary>
        /// The keys under which SetText and SetIds write into profile.Fields; a change here changes
        /// which profile field receives each argument.
        /// </summary>
        private const string DescriptionField = "Description";
        private const string InstructionsField = "Instructions";
        private const string GreetingMessageField = "Greeting Message";
        private const string DefaultToolsField = "Default Tools";
        private const string OnDemandToolsField = "On-Demand Tools";
        private const string ModelsField = "Models";
        private const string DefaultModelField = "Default Model";

        public CreateAgentProfileFunction(ITraceLog traceLog, IServiceProvider services) : base(traceLog, services)
        {
        }

        public override string FunctionName => Name;

        public override string Description =>
            "Create a new agent profile (typed settings document), as the Settings page's \"Add agent profile\" " +
            "does. Provide a unique name; optionally a short description, the instructions, a greeting " +
            "message, the tools the profile always has (defaultTools) and loads on demand (onDemandTools) by " +
            "tool name, and the models it may run on by model name (models, defaultModel). Only tools and " +
            "models that exist for the approving person can be granted; any other name is refused and nothing " +
            "is created. A person always approves the call. Requires an administrator-accepted run.";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Local helper for the schema of the four array arguments, each a list of strings.
            GptFunctionParameter Names(string description) => new GptFunctionParameter
            {
                type = "array",
                description = description,
                items = new ArrayItems { type = "string" }
            };

            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["name"] = new()
                    {
                        type = "string",
                        description =
                            "Unique profile name; it also becomes the display title and the agent's name in chat."
                    },
                    ["description"] = new() { type = "string", description = "One or two sentences on what the agent helps with." },
                    ["instructions"] = new() { type = "string", description = "The agent's instructions (system prompt)." },
                    ["greetingMessage"] = new()
                    {
                        type = "string",
                        description = "The first message people see when they open the agent."
                    },
                    ["defaultTools"] = Names("Optional tool names (function names) the profile always has."),
                    ["onDemandTools"] = Names("Optional tool names (function names) the agent may load when it needs them."),
                    ["models"] = Names("Optional model names (keys or display names) the profile may run on."),
                    ["defaultModel"] = new()
                    {
                        type = "string",
                        description = "Optional model name (key or display name) the profile runs on by default."
                    }
                },
                required = new List<string> { "name" }
            });
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate the new agent profile."
                };
            }

            // ParseFunctionArgs may yield null, so every read uses null-propagation and the
            // summary falls back to the unvalidated wording.
            var parsed = ParseFunctionArgs<CreateArgs>(args);
            var name = parsed?.Name?.Trim();
            // Counts use Trimmed, so ["Search", " search ", ""] counts as one tool.
            var toolMentions = Count(parsed?.DefaultTools) + Count(parsed?.OnDemandTools);
            // A default model adds one even if the same name is also in models.
            var modelMentions = Count(parsed?.Models)
                                + (string.IsNullOrWhiteSpace(parsed?.DefaultModel) ? 0 : 1);

            // Complete arguments always need approval at high risk, whatever they contain.
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = string.IsNullOrWhiteSpace(name)
                    ? "This will create an agent profile (arguments could not be validated)."
                    : $"This will create the agent profile '{name}' with {toolMentions} tool grant(s) and {modelMentions} model choice(s).",
                RiskLevel = "high"
            };
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            Operations.User? user = null)
        {
            if (!isComplete)
            {
                return null;
            }

            var parsed = ParseFunctionArgs<CreateArgs>(args);
            // The name is the only required argument; without it nothing is resolved or read.
            if (parsed == null || string.IsNullOrWhiteSpace(parsed.Name))
            {
                return new ToolCallResult { Error = "Invalid arguments. Provide the profile name." };
            }

            // If no settings service can be resolved, the call stops with a host-level error.
            var service = ResolveService();
            if (service == null)
            {
                return new ToolCallResult { Error = "Typed agent-settings management is not available on this host." };
            }

            // AuthorizationFor returns null and puts its reason in refused; that reason is
            // returned as it stands.
            var authorization = AuthorizationFor(context, out var refused);
            if (authorization == null)
            {
                return new ToolCallResult { Error = refused };
            }

            // Any name that does not resolve is refused outright, so nothing is saved.
            var toolIds = ResolveToolIds(parsed.DefaultTools, out var unknownTools);
            var onDemandIds = ResolveToolIds(parsed.OnDemandTools, out var unknownOnDemand);
            var modelIds = ResolveModelIds(parsed.Models, out var unknownModels);
            // The default model is wrapped in a one-element array so it follows the same matching
            // rules as models; the result holds at most one id.
            var defaultModel = ResolveModelIds(
                string.IsNullOrWhiteSpace(parsed.DefaultModel) ? null : new[] { parsed.DefaultModel },
                out var unknownDefault);

            // Unknown names from both lists are merged without regard to case, so a name in
            // defaultTools and onDemandTools is reported once.
            var unknownTool = unknownTools.Concat(unknownOnDemand).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var unknownModel = unknownModels.Concat(unknownDefault).Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (unknownTool.Count > 0 || unknownModel.Count > 0)
            {
                return new ToolCallResult
                {
                    Error = DescribeRefusal(unknownTool, unknownModel)
                };
            }

            try
            {
                // The keys of profiles visible under this authorization, handed to
                // NewAgentProfile.Named along with the key rule.
                var keyExists = service.GetProfiles(authorization).Select(profile => profile.Key);
                AgentProfileConfig profile;
                try
                {
                    // An InvalidOperationException from naming becomes an error ending in ".
                    // Nothing was created."; the profile was not saved at that point.
                    profile = NewAgentProfile.Named(parsed.Name, ResolveKeyRule(), keyExists);
                }
                catch (InvalidOperationException invalid)
                {
                    return new ToolCallResult { Error = invalid.Message + ". Nothing was created." };
                }

                // The id is set after Named returns, so every call gets a new one.
                profile.Id = SettingsId.NewId();
                // Blank text arguments leave their field unset, and empty id lists below do the
                // same.
                SetText(profile, DescriptionField, parsed.Description);
                SetText(profile, InstructionsField, parsed.Instructions);
                SetText(profile, GreetingMessageField, parsed.GreetingMessage);
                SetIds(profile, DefaultToolsField, toolIds);
                SetIds(profile, OnDemandToolsField, onDemandIds);
                SetIds(profile, ModelsField, modelIds);
                SetIds(profile, DefaultModelField, defaultModel);

                // Called with expectedAbsent set to true and a new Guid on each call.
                var created = service.CreateProfile(profile, expectedAbsent: true, Guid.NewGuid(), authorization);
                // Finishes at once; it is the method's only await.
                await Task.CompletedTask;
                // The result repeats the trimmed names as given, not the ids they resolved to.
                var result = new ProfileResult
                {
                    Id = created.Id.ToString("D"),
                    Key = created.Key,
                    DefaultTools = Trimmed(parsed.DefaultTools),
                    OnDemandTools = Trimmed(parsed.OnDemandTools),
                    Models = Trimmed(parsed.Models),
                    DefaultModel = string.IsNullOrWhiteSpace(parsed.DefaultModel) ? null : parsed.DefaultModel.Trim()
                };
                return new ToolCallResult
                {
                    Message = $"Created agent profile '{created.Key}' ({created.Id:D}).",
                    Json = JsonConvert.SerializeObject(result)
                };
            }
            catch (AgentSettingsOperationException exception)
            {
                return FromOperationError(exception);
            }
            catch (SettingsStoreUnavailableException exception)
            {
                return new ToolCallResult { Error = "store-unavailable: " + exception.Message };
            }
        }

        private SettingsKeyRule ResolveKeyRule()
        {
            // A rule from the service provider is used first; the host settings are the fallback.
            return Resolve<SettingsKeyRule>() ?? SettingsKeyRule.FromHostSettings();
        }

        /// <summary>
        /// Resolves model names (key, display name or id) to the ids of the models the model
        /// store returns. Names that match none are collected in <paramref name="unknown"/>.
        /// </summary>
        private List<Guid> ResolveModelIds(IEnumerable<string> modelNames, out List<string> unknown)
        {
            unknown = new List<string>();
            // Blank names are dropped and duplicates are removed without regard to case before
            // matching.
            var mentioned = Trimmed(modelNames);
            if (mentioned.Count == 0)
            {
                return new List<Guid>();
            }

            // If no model store can be resolved, the list is empty and every mentioned name ends
            // up unknown.
            var visible = Resolve<IAiModelStore>()?.GetAll() ?? new List<AiModelConfig>();
            var resolved = new List<Guid>();
            foreach (var name in mentioned)
            {
                // A candidate matches on trimmed key, trimmed display name, or a GUID with braces
                // stripped, so "{…}" and the bare form both match; the first match in store order
                // wins.
                var model = visible.FirstOrDefault(candidate =>
                    string.Equals(candidate.Key?.Trim(), name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.DisplayName?.Trim(), name, StringComparison.OrdinalIgnoreCase) ||
                    (Guid.TryParse(name.Trim('{', '}'), out var id) && candidate.Id.Value == id));
                if (model == null)
                {
                    unknown.Add(name);
                    continue;
                }

                resolved.Add(model.Id.Value);
            }

            // Two names for the same model, such as its key and its display name, yield one id.
            return resolved.Distinct().ToList();
        }

        /// <summary>
        /// Example: tools ['x'] and models ['y'] give "Refused: the profile would grant tools 'x'
        /// and models 'y', which are not …".
        /// </summary>
        private static string DescribeRefusal(List<string> tools, List<string> models)
        {
            var lines = new List<string>();
            if (tools.Count > 0)
            {
                lines.Add("tools " + string.Join(", ", tools.Select(name => "'" + name + "'")));
            }

            if (models.Count > 0)
            {
                lines.Add("models " + string.Join(", ", models.Select(name => "'" + name + "'")));
            }

            return "Refused: the profile would grant " + string.Join(" and ", lines) +
                   ", which are not tools or models you may use on this host. Nothing was created; " +
                   "use only tool and model names that exist.";
        }

        /// <summary>
        /// Whitespace-only values are skipped, so they never overwrite or clear a field.
        /// </summary>
        private static void SetText(AgentProfileConfig profile, string field, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                profile.Fields[field] = value.Trim();
            }
        }

        /// <summary>
        /// Empty lists are skipped, and non-empty ones are written in SettingsListText's id format.
        /// </summary>
        private static void SetIds(AgentProfileConfig profile, string field, List<Guid> ids)
        {
            if (ids.Count > 0)
            {
                profile.Fields[field] = SettingsListText.FormatIds(ids);
            }
        }

        /// <summary>
        /// Null input yields an empty list; the first spelling of each name is kept, in its
        /// original order.
        /// </summary>
        private static List<string> Trimmed(IEnumerable<string> values)
        {
            return (values ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static int Count(IEnumerable<string> values) => Trimmed(values).Count;

        /// <summary>
        /// Argument shape read by both GetApprovalInfo and ExecuteAsync; every member may be
        /// missing.
        /// </summary>
        private sealed class CreateArgs
        {
            [JsonProperty("name")] public string? Name { get; set; }
            [JsonProperty("description")] public string? Description { get; set; }
            [JsonProperty("instructions")] public string? Instructions { get; set; }
            [JsonProperty("greetingMessage")] public string? GreetingMessage { get; set; }
            [JsonProperty("defaultTools")] public List<string>? DefaultTools { get; set; }
            [JsonProperty("onDemandTools")] public List<string>? OnDemandTools { get; set; }
            [JsonProperty("models")] public List<string>? Models { get; set; }
            [JsonProperty("defaultModel")] public string? DefaultModel { get; set; }
        }

        [PreserveNames]
        private sealed class ProfileResult
        {
            [JsonProperty("id")] public string? Id { get; set; }
            [JsonProperty("key")] public string? Key { get; set; }
            [JsonProperty("defaultTools")] public List<string>? DefaultTools { get; set; }
            [JsonProperty("onDemandTools")] public List<string>? OnDemandTools { get; set; }
            [JsonProperty("models")] public List<string>? Models { get; set; }
            [JsonProperty("defaultModel")] public string? DefaultModel { get; set; }
        }
    }
}
