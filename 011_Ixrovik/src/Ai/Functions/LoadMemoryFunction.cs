/*
 * Exposes a "load-memories" tool that lets an agent bring on-demand memories into its context by
 * id. BuildCatalog asks the injected load service which on-demand memories are reachable for the
 * agent's profile, access context and resolved memory user. GetParametersAsync uses that catalog
 * for the schema enum, and ExecuteAsync uses it again to list valid ids after a failed load.
 * ExecuteAsync checks that every id is a non-empty GUID, then passes the whole list to
 * LoadMemoriesAsync. It turns the returned outcome into either an error or an acknowledgment built
 * by BuildAcknowledgment and DescribeEntry. BuildAccessContext feeds both the catalog and the
 * load, so both use the same current-item coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Agents.Memory;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Lets an agent load on-demand memories from its catalog by id. This function resolves the
    /// supplied ids, hands them to the memory load service, and reports the outcome.
    /// </summary>
    public class LoadMemoryFunction : BaseAgentFunction
    {
        /// <summary>
        /// Both the reachable-memory catalog and the load itself come from this service, so the ids
        /// offered to the model and the ids it loads are judged by the same source.
        /// </summary>
        private readonly IAgentMemoryLoadService _memoryLoadService;

        /// <summary>
        /// traceLog is handed to the base class and read back through TraceLog for the info and
        /// warning messages below.
        /// </summary>
        public LoadMemoryFunction(IAgentMemoryLoadService memoryLoadService, ITraceLog traceLog) : base(traceLog)
        {
            _memoryLoadService = memoryLoadService;
        }

        /// <summary>
        /// BuildAcknowledgment tells the model to call load-memories again for skipped ids, so that
        /// text must change with this name.
        /// </summary>
        public override string FunctionName => "load-memories";

        /// <summary>
        /// This class does not cap the id list itself; ids beyond the limit come back in the
        /// outcome's Truncated list and are reported by BuildAcknowledgment.
        /// </summary>
        public override string Description =>
            "Loads on-demand memories listed in your MEMORY CATALOG block, by id. Use it when a catalog title " +
            "looks relevant to the current request. The content becomes available immediately and stays " +
            "available in later turns. At most 3 ids per call.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Builds the call parameters. The schema's enum keeps the model inside the catalog ids it
        /// was shown; the ids are still validated as GUIDs in <see cref="ExecuteAsync"/>.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // The catalog is rebuilt on every call, so the enum reflects the user and current item
            // at that moment; on any failure BuildCatalog returns an empty list instead of
            // throwing.
            List<MemoryCatalogEntry> catalog = BuildCatalog(context);
            // The "D" format gives hyphenated GUIDs without braces, the same form FormatMappings
            // and DescribeEntry print, so the enum values match the ids the model reads.
            List<string> catalogIds = catalog.Select(entry => entry.Id.ToString("D")).ToList();

            // With an empty catalog the description tells the model not to call the tool, and the
            // enum below is left null rather than empty.
            string idDescription = catalogIds.Count == 0
                ? "No on-demand memories are available for the current context. Do not call this tool."
                : "The memory ids to load. Pass only ids from these mappings. " +
                  "At most 3 per call. " +
                  $"Memories: {FormatMappings(catalog)}.";

            // Only memoryIds is required; reason is optional and is passed to the load service
            // unchanged.
            GptFunctionParameters parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["memoryIds"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = idDescription,
                        items = new ArrayItems
                        {
                            type = "string",
                            Enum = catalogIds.Any() ? catalogIds : null
                        }
                    },
                    ["reason"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional reason for loading these memories."
                    }
                },
                required = new List<string> { "memoryIds" }
            };

            return Task.FromResult(parameters);
        }

        /// <summary>
        /// Returns null while the call is still streaming; every other failure, including
        /// exceptions from parsing or the load service, ends as a ToolCallResult with Error set
        /// rather than a thrown exception.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            if (!isComplete)
                return null;

            // Stops on a missing context or agent before Agent, ProfileId and UserId are read
            // below.
            if (context?.Agent?.Id == null)
            {
                return new ToolCallResult
                {
                    Error = "No agent context available."
                };
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult
                {
                    Error = "No arguments provided."
                };
            }

            try
            {
                // A null parse result and an empty id list lead to the same error.
                LoadMemoryArgs fnArgs = ParseFunctionArgs<LoadMemoryArgs>(args);
                if (fnArgs?.MemoryIds == null || fnArgs.MemoryIds.Count == 0)
                {
                    return new ToolCallResult
                    {
                        Error = "No memory ids provided."
                    };
                }

                // Ids are kept in request order and duplicates are not removed here; they reach
                // the load service as given.
                List<Guid> requestedIds = new List<Guid>();
                foreach (string raw in fnArgs.MemoryIds)
                {
                    // Whitespace and surrounding braces are stripped, so " {id} " and "id" parse
                    // the same; a null element becomes empty and fails parsing.
                    string trimmed = (raw ?? string.Empty).Trim().Trim('{', '}');
                    // One bad value fails the whole call before anything is loaded, and Guid.Empty
                    // is rejected even though it parses.
                    if (!Guid.TryParse(trimmed, out Guid memoryId) || memoryId == Guid.Empty)
                    {
                        return new ToolCallResult
                        {
                            Error = $"'{raw}' is not a valid memory id."
                        };
                    }

                    requestedIds.Add(memoryId);
                }

                // A null ProfileId is passed as Guid.Empty, the same fallback BuildCatalog uses,
                // so the catalog and the load see the same profile.
                AgentProfile profile = AgentProfile.Load(context.Agent.ProfileId ?? Guid.Empty);
                // Built from the call's user id and the agent's user id with the same rule
                // BuildCatalog applies.
                string memoryUser = AgentMemoryRules.ResolveMemoryUser(context.UserId, context.Agent.UserId);
                // May be null when there is no user or no parseable current item.
                MemoryAccessContext accessContext = BuildAccessContext(context);

                // The display name falls back to memoryUser when no User object is supplied.
                MemoryLoadOutcome outcome = await _memoryLoadService.LoadMemoriesAsync(
                    context.Agent,
                    profile,
                    accessContext,
                    memoryUser,
                    requestedIds,
                    user?.Name ?? memoryUser,
                    fnArgs.Reason).ConfigureAwait(false);

                // When the outcome reports nothing loaded, the catalog is rebuilt so the error can
                // name the ids the model may actually use.
                if (!outcome.LoadedAnything)
                {
                    List<MemoryCatalogEntry> catalog = BuildCatalog(context);
                    string message = catalog.Count == 0
                        ? "None of those memories are available to load in this context."
                        : $"None of those ids are loadable here. Available: {FormatMappings(catalog)}.";

                    return new ToolCallResult
                    {
                        Error = message
                    };
                }

                // AlreadyLoaded entries are logged as refreshed; BuildAcknowledgment lists them
                // together with the new ones.
                TraceLog.Info<LoadMemoryFunction>($"Agent {context.Agent.Id} loaded {outcome.NewlyLoaded.Count} new and refreshed {outcome.AlreadyLoaded.Count} memories");

                return new ToolCallResult
                {
                    Message = BuildAcknowledgment(outcome)
                };
            }
            catch (Exception ex)
            {
                // The exception text goes back to the model as the error instead of being
                // rethrown.
                return new ToolCallResult
                {
                    Error = $"Failed to load memories: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Loading memories never asks for approval, whatever the arguments or completion state.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            extendedToolCall.DisplayName = isComplete ? "Loading memories" : "Loading memories...";
            return Task.CompletedTask;
        }

        /// <summary>
        /// The reply lists newly loaded entries first, then already-loaded ones. A note follows for
        /// truncated ids and another for rejected ids, each only when its count is above zero. For
        /// example, one new memory, one existing memory and 2 rejected ids give "Loaded "A" [id]
        /// (personal memory), "B" [id] (content guidance for X).", a blank line, the LOADED
        /// MEMORIES hint, then "(2 id(s) are not available here and were ignored.)".
        /// </summary>
        private static string BuildAcknowledgment(MemoryLoadOutcome outcome)
        {
            StringBuilder builder = new StringBuilder();

            List<AgentMemoryEntry> loaded = outcome.NewlyLoaded.Concat(outcome.AlreadyLoaded).ToList();
            builder.Append("Loaded ");
            builder.Append(string.Join(", ", loaded.Select(entry => DescribeEntry(entry, outcome.ScopePaths))));
            builder.AppendLine(".");
            builder.AppendLine();
            builder.Append("The content is available in your LOADED MEMORIES block from your next message on.");

            if (outcome.Truncated.Count > 0)
            {
                builder.AppendLine();
                builder.Append($"({outcome.Truncated.Count} further id(s) were skipped: at most 3 per call. Call load-memories again for the rest.)");
            }

            if (outcome.Rejected.Count > 0)
            {
                builder.AppendLine();
                builder.Append($"({outcome.Rejected.Count} id(s) are not available here and were ignored.)");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Blank titles are shown as (untitled) and others are trimmed. A content-scoped entry
        /// shows the path stored under its ScopeId in scopePaths, or the generic "content guidance"
        /// when none is found.
        /// </summary>
        private static string DescribeEntry(AgentMemoryEntry entry, IReadOnlyDictionary<Guid, string> scopePaths)
        {
            string title = string.IsNullOrWhiteSpace(entry.Title) ? "(untitled)" : entry.Title.Trim();

            string scope;
            if (AgentMemoryRules.IsContentScoped(entry))
            {
                string path = null;
                // On a miss, or with no ScopeId or map, path stays null and the generic label is
                // used.
                if (entry.ScopeId.HasValue && scopePaths != null)
                    scopePaths.TryGetValue(entry.ScopeId.Value, out path);

                scope = string.IsNullOrWhiteSpace(path) ? "content guidance" : $"content guidance for {path}";
            }
            else
            {
                scope = "personal memory";
            }

            return $"\"{title}\" [{entry.Id:D}] ({scope})";
        }

        /// <summary>
        /// Takes the same inputs ExecuteAsync gives the load service, but reads them with
        /// null-conditional access so a null context or agent still reaches the service; any
        /// exception is logged and yields an empty catalog, which callers treat as nothing
        /// available.
        /// </summary>
        private List<MemoryCatalogEntry> BuildCatalog(AgentFunctionCallContext context)
        {
            try
            {
                AgentProfile profile = AgentProfile.Load(context?.Agent?.ProfileId ?? Guid.Empty);
                string memoryUser = AgentMemoryRules.ResolveMemoryUser(context?.UserId, context?.Agent?.UserId);
                ReachableOnDemandMemories reachable = _memoryLoadService.GetReachableOnDemand(
                    profile,
                    BuildAccessContext(context),
                    memoryUser);

                // Guidance and personal memories plus their scope paths become catalog entries;
                // the third argument is passed as null.
                return AgentMemoryPromptFormatter.BuildCatalogCandidates(
                    reachable.Guidance,
                    reachable.Personal,
                    null,
                    reachable.ScopePaths);
            }
            catch (Exception ex)
            {
                TraceLog?.Warn<LoadMemoryFunction>($"Failed to build the memory catalog: {ex.Message}");
                return new List<MemoryCatalogEntry>();
            }
        }

        /// <summary>
        /// Resolves the current item's trusted coordinates for guidance-scope resolution, or null for
        /// a context with no user or no reachable current item (personal-only environments, etc.).
        /// </summary>
        private static MemoryAccessContext BuildAccessContext(AgentFunctionCallContext context)
        {
            // A user id and a parseable current item id are both required; missing either returns
            // null.
            string userId = context?.UserId;
            if (string.IsNullOrWhiteSpace(userId))
                return null;

            Guid currentItemId = GetCurrentItemId(context);
            if (currentItemId == Guid.Empty)
                return null;

            return MemoryItemAccessor.ResolveContext(context?.Agent?.Context, userId, currentItemId);
        }

        private static Guid GetCurrentItemId(AgentFunctionCallContext context)
        {
            // A blank or non-GUID id maps to Guid.Empty, which BuildAccessContext treats as having
            // no current item.
            string id = AgentContextCoordinates.Current(context?.Agent?.Context)?.Id;
            return string.IsNullOrWhiteSpace(id) || !Guid.TryParse(id, out Guid parsed) ? Guid.Empty : parsed;
        }

        private static string FormatMappings(IReadOnlyList<MemoryCatalogEntry> catalog)
        {
            // Only the first 25 entries are listed, each title summarized to 80 characters, which
            // keeps the text bounded; entries past 25 still appear in the schema enum.
            IEnumerable<string> items = catalog.Take(25).Select(entry =>
            {
                // The label is "personal" for personal entries, otherwise the scope path,
                // otherwise "content", e.g. "Style rules" = id (Docs/Guides).
                string scope = entry.IsPersonal ? "personal" : string.IsNullOrWhiteSpace(entry.ScopePath) ? "content" : entry.ScopePath;
                return $"\"{ToolCatalogTextHelper.Summarize(entry.Title, 80)}\" = {entry.Id:D} ({scope})";
            });

            return string.Join("; ", items);
        }

        /// <summary>Arguments for the load-memories function.</summary>
        public class LoadMemoryArgs
        {
            /// <summary>
            /// These JSON names must match the property names declared in GetParametersAsync.
            /// </summary>
            [JsonProperty("memoryIds")]
            public List<string> MemoryIds { get; set; }

            [JsonProperty("reason")]
            public string Reason { get; set; }
        }
    }
}
