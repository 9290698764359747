/*
 * Implements the "load-tools" agent function, through which the model asks for extra tools to be
 * attached to the current agent. ExecuteAsync waits for complete arguments, checks the agent
 * context, normalizes the requested names, loads the agent's profile and passes everything to
 * IAgentToolLoadService. It turns the returned outcome into either one error or a summary message.
 * GetLoadableMenuEntries separately builds the profile's eligible tools with sanitized names and
 * resolved descriptions, dropping names that collide after sanitization. FormatToolMappings
 * renders such entries as a quoted-name list.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai.Functions
{
    public class LoadToolsFunction : BaseAgentFunction
    {
        private readonly IAgentToolLoadService _agentToolLoadService;
        /// <summary>
        /// Used only by ResolveFunctionsByName to enumerate registered IAgentFunction services; a
        /// null provider yields an empty lookup.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public LoadToolsFunction(
            IAgentToolLoadService agentToolLoadService,
            IServiceProvider serviceProvider,
            ITraceLog traceLog)
            : base(traceLog)
        {
            _agentToolLoadService = agentToolLoadService;
            _serviceProvider = serviceProvider;
        }

        public override string FunctionName => "load-tools";

        public override string Description => "Loads authorized tools discovered through search-tools into the current agent. Loaded tools become callable in the next model turn.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Schema given to the model: toolNames is a required array of strings, and reason is an
        /// optional string.
        /// </summary>
        public override Task<GptFunctionParameters?> GetParametersAsync(AgentFunctionCallContext context)
        {
            var toolNameDescription = "Exact callable tool names returned by search-tools. Tools remain subject to authorization.";

            return Task.FromResult<GptFunctionParameters?>(new GptFunctionParameters
            {
                type = "object",
                properties = new()
                {
                    { "toolNames", new GptFunctionParameter { type = "array", description = toolNameDescription, items = new ArrayItems { type = "string" } } },
                    { "reason", new GptFunctionParameter { type = "string", description = "Optional reason for loading the tools." } }
                },
                required = new List<string> { "toolNames" }
            });
        }

        public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User? user = null)
        {
            // While arguments are still streaming nothing is executed; returning null defers the
            // call until the JSON is complete.
            if (!isComplete)
            {
                return null;
            }

            // Guards run in order (agent id, read-only mode, profile id, empty arguments), and
            // each reports its problem as an Error result instead of throwing.
            if (context?.Agent?.Id == null)
            {
                return new ToolCallResult
                {
                    Error = "No agent context available."
                };
            }

            if (context.IsReadOnlyMode)
            {
                return new ToolCallResult
                {
                    Error = "load-tools is not available in read-only mode."
                };
            }

            if (context.Agent.ProfileId == null)
            {
                return new ToolCallResult
                {
                    Error = "The current agent has no profile configured."
                };
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult
                {
                    Error = "Arguments are required. Provide toolNames."
                };
            }

            var parsed = ParseFunctionArgs<LoadToolsArgs>(args);
            // Blank names are dropped, the rest trimmed and de-duplicated case-insensitively with
            // the first spelling kept, e.g. [" Foo", "foo", ""] becomes ["Foo"].
            var requestedToolNames = (parsed?.ToolNames ?? new List<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            // Also reached when the arguments parse to null or carry no usable names.
            if (!requestedToolNames.Any())
            {
                return new ToolCallResult
                {
                    Error = "toolNames must be provided."
                };
            }

            try
            {
                // The profile is reloaded from its id on every call rather than taken from the
                // context.
                var profile = AgentProfile.Load(context.Agent.ProfileId.Value);
                if (profile == null)
                {
                    return new ToolCallResult
                    {
                        Error = "Failed to load the current agent profile."
                    };
                }

                // The user name may be null; the names already available this turn are passed
                // along so the outcome can report them under AlreadyAvailable.
                var outcome = await _agentToolLoadService.LoadToolsAsync(
                    context.Agent,
                    profile,
                    requestedToolNames,
                    user?.Name,
                    parsed?.Reason,
                    context.AvailableToolNames);

                // Any rejection turns the whole result into one generic error that does not list
                // which names failed, steering the model back to search-tools.
                if (outcome.Rejected.Any())
                {
                    return new ToolCallResult
                    {
                        Error = "Some requested tools are not authorized or have ambiguous names. Use search-tools for eligible names."
                    };
                }

                return new ToolCallResult
                {
                    Message = BuildLoadResultMessage(outcome)
                };
            }
            catch (Exception ex)
            {
                // Failures from profile loading or the load service are logged, and their message
                // is returned to the model as the error text.
                TraceLog.Error<LoadToolsFunction>("Error loading tools", ex);

                return new ToolCallResult
                {
                    Error = $"Failed to load tools: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// The arguments are never inspected: approval is Pending while streaming and NotRequired
        /// once complete.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate tool loading."
                };
            }

            return new ApprovalInfo
            {
                Status = ApprovalStatus.NotRequired
            };
        }

        /// <summary>
        /// isComplete is not checked here. Names are trimmed but not de-duplicated, so the display
        /// name can repeat a tool that ExecuteAsync would request only once.
        /// </summary>
        public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            var parsed = ParseFunctionArgs<LoadToolsArgs>(extendedToolCall.Function.Arguments);
            var requestedToolNames = (parsed?.ToolNames ?? new List<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .ToList();

            extendedToolCall.DisplayName = requestedToolNames.Any()
                ? $"Loading tools: {string.Join(", ", requestedToolNames)}"
                : "Loading tools";

            return Task.CompletedTask;
        }

        public class LoadToolsArgs
        {
            /// <summary>
            /// Newtonsoft attributes map the camelCase JSON keys used in the parameter schema onto
            /// these properties.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("toolNames")]
            public List<string>? ToolNames { get; set; }

            [Newtonsoft.Json.JsonProperty("reason")]
            public string? Reason { get; set; }
        }

        /// <summary>
        /// Lists tools from the profile that the model could load, returning an empty list for a
        /// missing profile id, read-only mode, a profile that fails to load, or any exception
        /// inside the try.
        /// </summary>
        internal List<LoadableMenuEntry> GetLoadableMenuEntries(AgentFunctionCallContext? context)
        {
            if (context?.Agent?.ProfileId == null)
            {
                return new List<LoadableMenuEntry>();
            }

            if (context.IsReadOnlyMode)
            {
                return new List<LoadableMenuEntry>();
            }

            try
            {
                var profileId = context.Agent.ProfileId.Value;
                var profile = AgentProfile.Load(profileId);

                if (profile == null)
                {
                    TraceLog.Warn<LoadToolsFunction>($"Agent {context.Agent.Id} references missing or invalid profile {profileId}. Returning no loadable tools.");
                    return new List<LoadableMenuEntry>();
                }

                // Keys are raw tool names. Each value's Item1 is looked up as a function name, and
                // its Item2 goes to ToolDescriptionResolver together with that function.
                var tools = AgentToolSetHelper.GetEligibleTools(profile, context.Agent, null);
                var functionsByName = ResolveFunctionsByName();
                var entries = new List<LoadableMenuEntry>();

                foreach (var tool in tools)
                {
                    var safeName = ModelToolNameHelper.Sanitize(tool.Key);
                    // A name that sanitizes to blank cannot be offered to the model, so the tool
                    // is skipped.
                    if (string.IsNullOrWhiteSpace(safeName))
                    {
                        continue;
                    }

                    // A null Item1 becomes an empty key, which leaves function null, and
                    // ToolDescriptionResolver receives null for it.
                    functionsByName.TryGetValue(tool.Value.Item1 ?? string.Empty, out var function);
                    entries.Add(new LoadableMenuEntry
                    {
                        RawName = tool.Key,
                        SanitizedName = safeName,
                        Description = ToolDescriptionResolver.Resolve(tool.Value.Item2, function)
                    });
                }

                // Sanitized names are grouped case-insensitively. For sanitized names "Report",
                // "report" and "Export", the "Report" group has two entries, so both are removed
                // while "Export" stays.
                var collidingNames = entries
                    .GroupBy(entry => entry.SanitizedName, StringComparer.InvariantCultureIgnoreCase)
                    .Where(group => group.Count() > 1)
                    .ToList();

                if (collidingNames.Any())
                {
                    TraceLog.Warn<LoadToolsFunction>(
                        $"On-Demand Tools menu of profile '{profile.Name}' contains tool names that collide after sanitization; excluded from load-tools: " +
                        string.Join(", ", collidingNames.SelectMany(group => group).Select(entry => $"'{entry.RawName}'")));

                    // All entries in a colliding group are dropped rather than keeping one,
                    // because none of them can be named unambiguously.
                    var collidingSafeNames = new HashSet<string>(
                        collidingNames.Select(group => group.Key),
                        StringComparer.InvariantCultureIgnoreCase);

                    entries = entries
                        .Where(entry => !collidingSafeNames.Contains(entry.SanitizedName))
                        .ToList();
                }

                return entries;
            }
            catch (Exception ex)
            {
                TraceLog.Warn<LoadToolsFunction>(
                    $"Failed to resolve On-Demand Tools for agent {context.Agent.Id} and profile {context.Agent.ProfileId.Value}. Returning no loadable tools. Error: {ex.Message}");
                return new List<LoadableMenuEntry>();
            }
        }

        /// <summary>
        /// Builds a case-insensitive name-to-function map from the registered IAgentFunction
        /// services. Null services and blank names are skipped, and for duplicate names the first
        /// registration wins.
        /// </summary>
        private Dictionary<string, IAgentFunction> ResolveFunctionsByName()
        {
            var functionsByName = new Dictionary<string, IAgentFunction>(StringComparer.InvariantCultureIgnoreCase);
            if (_serviceProvider == null)
            {
                return functionsByName;
            }

            foreach (var function in _serviceProvider.GetServices<IAgentFunction>())
            {
                if (function == null || string.IsNullOrWhiteSpace(function.FunctionName))
                {
                    continue;
                }

                if (!functionsByName.ContainsKey(function.FunctionName))
                {
                    functionsByName.Add(function.FunctionName, function);
                }
            }

            return functionsByName;
        }

        internal sealed class LoadableMenuEntry
        {
            public string? RawName { get; set; }

            public string? SanitizedName { get; set; }

            public string? Description { get; set; }
        }

        /// <summary>
        /// Entries are sorted by sanitized name case-insensitively, formatted, and duplicate
        /// strings removed. An empty result gives null instead of an empty string.
        /// </summary>
        private static string? FormatToolMappings(IEnumerable<LoadableMenuEntry>? entries)
        {
            var toolMappings = (entries ?? Enumerable.Empty<LoadableMenuEntry>())
                .OrderBy(entry => entry.SanitizedName, StringComparer.InvariantCultureIgnoreCase)
                .Select(FormatToolMapping)
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            if (!toolMappings.Any())
            {
                return null;
            }

            return string.Join(", ", toolMappings);
        }

        private static string FormatToolMapping(LoadableMenuEntry entry)
        {
            // The description is shortened with a limit of 120 and omitted when blank or equal to
            // the name ignoring case; an entry "search" with description "Search" renders as just
            // "search" in quotes.
            var description = ToolCatalogTextHelper.Summarize(entry.Description, 120);
            if (!string.IsNullOrWhiteSpace(description)
                && !string.Equals(description, entry.SanitizedName, StringComparison.InvariantCultureIgnoreCase))
            {
                return $"\"{entry.SanitizedName}\": {description}";
            }

            return $"\"{entry.SanitizedName}\"";
        }

        /// <summary>
        /// Names are trimmed and wrapped in single quotes; a null or all-blank input renders as
        /// "(none)".
        /// </summary>
        private static string FormatToolList(IEnumerable<string>? toolNames)
        {
            var names = (toolNames ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => $"'{name.Trim()}'")
                .ToList();

            if (!names.Any())
            {
                return "(none)";
            }

            return string.Join(", ", names);
        }

        /// <summary>
        /// Sections appear in a fixed order (newly loaded, already loaded, already available) and
        /// are joined by blank lines, each choosing singular or plural wording from its count. For
        /// NewlyLoaded ["a"] and AlreadyAvailable ["b", "c"] the message is the loaded-tool line
        /// for 'a', the next-turn sentence, then "Tools 'b', 'c' are already callable in the
        /// current turn."
        /// </summary>
        private static string BuildLoadResultMessage(ToolLoadOutcome outcome)
        {
            var parts = new List<string>();
            if (outcome.NewlyLoaded.Any())
            {
                parts.Add(
                    $"Loaded {(outcome.NewlyLoaded.Count == 1 ? "tool" : "tools")} {FormatToolList(outcome.NewlyLoaded)}.\n\n" +
                    "They are callable in the next model turn.");
            }

            if (outcome.AlreadyLoaded.Any())
            {
                parts.Add($"Already loaded {(outcome.AlreadyLoaded.Count == 1 ? "tool" : "tools")} {FormatToolList(outcome.AlreadyLoaded)}.");
            }

            if (outcome.AlreadyAvailable.Any())
            {
                parts.Add($"{(outcome.AlreadyAvailable.Count == 1 ? "Tool" : "Tools")} {FormatToolList(outcome.AlreadyAvailable)} {(outcome.AlreadyAvailable.Count == 1 ? "is" : "are")} already callable in the current turn.");
            }

            // Reached when the outcome has nothing in any of the three lists.
            if (!parts.Any())
            {
                return "No tools were loaded.";
            }

            return string.Join("\n\n", parts);
        }
    }
}
