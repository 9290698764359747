/*
 * Implements an agent tool that converts chosen components on one page to a target component type,
 * either as a preview or as one edit. The same strict argument parser serves three callers:
 * stored-argument validation, approval, and execution. Execution checks several things before it
 * changes anything: the exact page still resolves, its layout revision matches the one the agent
 * read, the target type resolves, and the target is allowed in each component's placeholder. It
 * then asks the planner for a ConversionPlan. A dry run returns only the plan's summary; otherwise
 * the plan becomes a ConvertComponentOperation run through EditService, and the page's recorded
 * reads are forgotten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik;
using Ixrovik.Agents.Execution;
using Ixrovik.ComponentConversion;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    // Converts components on a page to another type and migrates their content.
    // The whole conversion is one undoable operation (ConvertComponentOperation):
    // AI maps fields and writes the target's texts from the source content, child
    // components move into the correct placeholder, and the originals are removed.
    public class ConvertComponentsFunction : BaseAgentFunction
    {
        /// <summary>
        /// Name the agent uses to call this tool; FunctionName returns it.
        /// </summary>
        public const string ToolName = "convert-components";
        /// <summary>
        /// Apart from the page coordinate fields, these are the only argument names
        /// TryParseArguments accepts; any other property makes the whole request fail.
        /// </summary>
        private static readonly string[] OwnFields =
        {
            "componentIds", "targetType", "mode", "useAi", "instructions", "dryRun"
        };

        /// <summary>
        /// May be null; ExecuteAsync then reports that the page does not support component editing.
        /// </summary>
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        private readonly ComponentConversionPlanner _planner;
        private readonly EditService _editService;
        private readonly ISchemaRestrictionGuard _schemaRestrictionGuard;
        /// <summary>
        /// Optional; when null, CheckExpectedRevision falls back to ContractPublishReads.Stores.
        /// </summary>
        private readonly IContentStores _stores;

        /// <summary>
        /// Only assigns dependencies and checks none of them; stores defaults to null.
        /// </summary>
        public ConvertComponentsFunction(
            ITraceLog traceLog,
            ComponentsProviderFactory componentsProviderFactory,
            ComponentConversionPlanner planner,
            EditService editService,
            ISchemaRestrictionGuard schemaRestrictionGuard,
            IContentStores stores = null)
            : base(traceLog)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _planner = planner;
            _editService = editService;
            _schemaRestrictionGuard = schemaRestrictionGuard;
            _stores = stores;
        }

        public override string FunctionName => ToolName;

        /// <summary>
        /// The model reads this text to decide how to call the tool, so it must match what
        /// TryParseArguments and ExecuteAsync actually enforce.
        /// </summary>
        public override string Description =>
            "Converts components on a page to another component type and migrates their content: AI maps the fields and writes the new component's " +
            "texts from the source content (combining, shortening or restructuring as needed; without AI, fields are matched by name and type), " +
            "child components move into the new component's placeholders, and the originals are removed. Pass instructions to steer how the content " +
            "is written. mode 'each' converts every component on its own; 'merge' combines components from one placeholder into one new component. " +
            "Shared components become a local copy. The whole conversion is one undoable operation. Use dryRun first to review the mapping. " +
            "The page is named by its exact store-qualified coordinate; read it with get-page-content first. If it changed after " +
            "you read it, nothing is converted.";

        public override string DefaultFolderName => "Components";

        /// <summary>
        /// Builds only the JSON schema shown to the model; TryParseArguments does the real
        /// enforcement, including rejecting properties not listed here.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var properties = new Dictionary<string, GptFunctionParameter>();
            PageMutationArgumentsContract.AddSchemaProperties(properties);
            properties["componentIds"] = new GptFunctionParameter
            {
                type = "array",
                items = new ArrayItems { type = "string" },
                description = "Required. Opaque component UIDs on the page to convert."
            };
            properties["targetType"] = new GptFunctionParameter
            {
                type = "string",
                description = "Required. Component type to convert to: its ID, or its name as the placeholder offers it for insertion."
            };
            // Omitting mode leaves Mode null, and that null is passed on to the planner unchanged.
            properties["mode"] = new GptFunctionParameter
            {
                type = "string",
                description = "'each' (default) or 'merge'.",
                Enum = new List<string> { "each", "merge" }
            };
            // An absent value stays null in the parsed arguments and becomes true when the plan
            // request is built.
            properties["useAi"] = new GptFunctionParameter
            {
                type = "boolean",
                description = "Let AI map the fields and write the texts (default true)."
            };
            properties["instructions"] = new GptFunctionParameter
            {
                type = "string",
                description = "Optional. How the AI should write the new content, e.g. 'use the headline as a heading in the text and shorten it to two sentences'."
            };
            properties["dryRun"] = new GptFunctionParameter
            {
                type = "boolean",
                description = "Return the plan without converting (default false)."
            };

            // The required list holds the coordinate fields from the shared contract plus
            // componentIds and targetType.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = properties,
                required = PageMutationArgumentsContract.RequiredCoordinateFields.Concat(new[] { "componentIds", "targetType" }).ToList()
            });
        }

        /// <summary>
        /// Runs the full live parser and discards the parsed value, so stored arguments must pass
        /// exactly the rules a live call must pass.
        /// </summary>
        public static bool TryValidatePersistedArguments(string json, out string error)
        {
            return TryParseArguments(json, out _, out error);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns false, with parsed left null
        /// and error set. On success, every optional field is normalised.
        /// </summary>
        private static bool TryParseArguments(string json, out ConvertComponentsArgs parsed, out string error)
        {
            parsed = null;
            // Parses the coordinate, rejects unknown properties, and requires a canonical
            // componentIds property that is a JSON array.
            if (!PageMutationArgumentsContract.TryParse(json, out var coordinateArguments, out var args, out error)
                || !PageMutationArgumentsContract.HasOnlyProperties(args, PageMutationArgumentsContract.CoordinateFields.Concat(OwnFields), out error)
                || !PageMutationArgumentsContract.HasCanonicalProperty(args, "componentIds", out var componentIdsToken, out error)
                || componentIdsToken.Type != JTokenType.Array)
            {
                // ??= keeps any message set by an earlier check. It supplies the array message
                // when none was set, for example when componentIds is present but is not an array.
                error ??= "componentIds must be an array of opaque component UIDs";
                return false;
            }

            // Entries must already be JSON strings; numbers or objects are not coerced.
            if (componentIdsToken.Children().Any(item => item.Type != JTokenType.String))
            {
                error = "Every componentIds entry must be a string";
                return false;
            }
            // The ?? guard makes a null conversion behave like an empty list, which the next check
            // rejects.
            var componentIds = componentIdsToken.ToObject<string[]>() ?? Array.Empty<string>();
            // Rejects an empty list, blank entries, entries with surrounding whitespace and
            // entries containing NUL. For example, " c1" fails because it differs from its trimmed
            // form. Duplicate IDs are not rejected here.
            if (componentIds.Length == 0 || componentIds.Any(id => string.IsNullOrWhiteSpace(id) || id != id.Trim() || id.IndexOf('\0') >= 0))
            {
                error = "componentIds must contain at least one non-empty opaque component UID";
                return false;
            }

            if (!PageMutationArgumentsContract.HasCanonicalProperty(args, "targetType", out _, out error))
                return false;
            // Unlike component IDs, surrounding whitespace is allowed here: " Teaser " passes, and
            // the trim in the parsed result stores it as "Teaser".
            var targetType = PageMutationArgumentsContract.ExactString(args, "targetType");
            if (string.IsNullOrWhiteSpace(targetType) || targetType.IndexOf('\0') >= 0)
            {
                error = "An exact non-empty targetType is required";
                return false;
            }

            // Only the exact lowercase strings are accepted, so "Each" is rejected.
            string mode = null;
            if (args["mode"] != null)
            {
                mode = PageMutationArgumentsContract.ExactString(args, "mode");
                if (mode != "each" && mode != "merge")
                {
                    error = "mode must be exactly 'each' or 'merge'";
                    return false;
                }
            }
            // Must be a JSON boolean: the string "true" fails, and so does an explicit JSON null,
            // since its token type is Null.
            bool? useAi = null;
            if (args["useAi"] != null)
            {
                if (args["useAi"].Type != JTokenType.Boolean)
                {
                    error = "useAi must be a boolean";
                    return false;
                }
                useAi = args["useAi"].Value<bool>();
            }
            // dryRun follows the same rule as useAi, and defaults to false when absent.
            bool dryRun = false;
            if (args["dryRun"] != null)
            {
                if (args["dryRun"].Type != JTokenType.Boolean)
                {
                    error = "dryRun must be a boolean";
                    return false;
                }
                dryRun = args["dryRun"].Value<bool>();
            }
            // Unlike useAi and dryRun, an explicit JSON null is accepted here and treated as
            // absent.
            string instructions = null;
            if (args["instructions"] != null && args["instructions"].Type != JTokenType.Null)
            {
                if (args["instructions"].Type != JTokenType.String)
                {
                    error = "instructions must be a string";
                    return false;
                }
                instructions = args["instructions"].Value<string>();
            }

            // Whitespace-only instructions become null, so neither the planner nor the operation
            // receives an empty instruction.
            parsed = new ConvertComponentsArgs
            {
                Page = coordinateArguments,
                ComponentIds = componentIds,
                TargetType = targetType.Trim(),
                Mode = mode,
                UseAi = useAi,
                Instructions = string.IsNullOrWhiteSpace(instructions) ? null : instructions,
                DryRun = dryRun
            };
            return true;
        }

        /// <summary>
        /// Approval applies only in supervised mode. While arguments are still streaming, the
        /// result is Pending.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            if (context == null || !context.IsSupervisedMode)
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };

            if (!isComplete)
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate approval."
                };

            // Invalid arguments still require approval, at low risk, with a summary saying the
            // request is inactive and why.
            if (!TryParseArguments(args, out var parsed, out var parseError))
                return new ApprovalInfo { Status = ApprovalStatus.Required, RiskLevel = "low", Summary = $"This convert-components request is inactive: {parseError}." };
            // A dry run changes nothing, so it never needs approval.
            if (parsed.DryRun)
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };

            // Wording depends on the count. With three IDs the summary reads "convert 3 components
            // … and remove the originals"; with one it reads "a component … the original".
            var count = parsed.ComponentIds.Length;
            var coordinate = parsed.Page;
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = $"This will convert {(count == 1 ? "a component" : $"{count} components")} on page {coordinate.PageId} in store '{coordinate.PageStore}' to {parsed.TargetType} and remove the original{(count == 1 ? "" : "s")} (undoable).",
                RiskLevel = "medium"
            };
        }

        /// <summary>
        /// Returns null until the arguments are complete. Each check before the edit returns an
        /// error result, so a failure at any step leaves the page untouched.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
                return null;
            if (string.IsNullOrWhiteSpace(args))
                return new ToolCallResult { Error = "One exact page mutation argument object is required" };
            if (!TryParseArguments(args, out var parsed, out var parsingError))
                return new ToolCallResult { Error = parsingError };

            // ReadExactPage must resolve the exact coordinate the agent named; otherwise nothing
            // proceeds.
            var pageRow = PageMutationArgumentsContract.ReadExactPage(parsed.Page);
            if (pageRow == null)
                return new ToolCallResult { Error = "The exact page coordinate is unavailable or resolved to different content" };
            // The layout read supplies the revision the agent is expected to have seen. Its error
            // message is passed through as given.
            var layoutRead = PageMutationArgumentsContract.LayoutRead(parsed.Page, pageRow.Name, out var layoutReadError);
            if (layoutRead == null)
                return new ToolCallResult { Error = layoutReadError };
            // The revision is compared before type resolution and planning, so no plan is ever
            // built against content that changed after the agent read it.
            var coordinateDrift = CheckExpectedRevision(pageRow, layoutRead.Revision);
            if (coordinateDrift != null)
                return new ToolCallResult { Error = coordinateDrift };

            // The ?. means a missing factory is reported the same way as a page without component
            // support.
            var provider = _componentsProviderFactory?.GetProviderForPage(pageRow.ToComponentReference());
            if (provider == null)
                return new ToolCallResult { Error = "This page does not support component editing." };

            // Guid.Empty is the failure signal from ResolveTargetType, and typeError then explains
            // it.
            var targetTypeId = ResolveTargetType(provider, parsed.ComponentIds, parsed.TargetType, out var typeError);
            if (targetTypeId == Guid.Empty)
                return new ToolCallResult { Error = typeError };
            // The display name comes from the content contract when available; otherwise the raw
            // argument is used in messages and the schema check.
            var contractTypeNames = ContractRowReads.Describe(pageRow.StoreId, targetTypeId, pageRow.Locale);
            var targetTypeName = contractTypeNames?.DisplayName ?? parsed.TargetType;

            // Every component must exist and accept the target in its placeholder before planning
            // starts. A component whose placement cannot be resolved skips only the schema check.
            foreach (var componentId in parsed.ComponentIds)
            {
                if (provider.GetComponent(componentId) == null)
                    return new ToolCallResult { Error = $"Component '{componentId}' was not found on the page." };
                var preview = ConversionComponentSupport.ResolvePlacement(provider, componentId);
                // This guard also covers target types given as a GUID, which ResolveTargetType
                // returns without checking any placeholder.
                if (preview != null && !_schemaRestrictionGuard.IsComponentTypeAllowed(
                    pageRow.ToComponentReference(), pageRow.TypeKey, preview.PlaceholderKey, targetTypeId, targetTypeName,
                    out var schemaError))
                    return new ToolCallResult { Error = $"'{targetTypeName}' cannot replace component '{componentId}': {schemaError}" };
            }
            // A version is passed only when it is positive; zero or a negative value means no
            // specific version.
            var pageDescriptor = ContractComponentReads.Describe(pageRow.StoreId, pageRow.Id, pageRow.Locale,
                pageRow.Version > 0 ? pageRow.Version : null);
            if (pageDescriptor == null)
                return new ToolCallResult { Error = "The exact page coordinate is unavailable or resolved to different content" };

            // Only ConversionPlanException is turned into a tool error; any other exception
            // propagates to the caller.
            ConversionPlan plan;
            try
            {
                // The user name comes from the explicit user if given, otherwise from the
                // session's user, and may end up null.
                plan = await _planner.BuildPlanAsync(new ConversionPlanRequest
                {
                    Page = pageRow.ToItemDescriptor(),
                    ComponentIds = parsed.ComponentIds.ToList(),
                    TargetTypeId = targetTypeId,
                    Mode = parsed.Mode,
                    UseAi = parsed.UseAi ?? true,
                    Instructions = parsed.Instructions == null ? null : new List<string> { parsed.Instructions }
                }, pageDescriptor, user?.Name ?? context?.Session?.User?.Name);
            }
            catch (ConversionPlanException cpe)
            {
                return new ToolCallResult { Error = cpe.Message };
            }

            // The summary is built for both dry and real runs, so callers receive the same plan
            // shape either way.
            var summary = Summarize(plan);
            if (parsed.DryRun)
                return new ToolCallResult
                {
                    Message = "Plan only; nothing was changed. Call again without dryRun to convert.",
                    Json = JsonConvert.SerializeObject(summary)
                };

            // The operation carries the plan's conversions and model ID so EditService can apply
            // them as one undoable step. With mode "each", one ID and target "Teaser", the title
            // is "Convert 1 component to Teaser".
            var operation = new ConvertComponentOperation
            {
                Id = callId,
                Type = "convert-component",
                User = user,
                MainItem = pageRow.ToItemDescriptor(),
                Mode = plan.Mode,
                Conversions = ConversionPlanDefaults.ToConversions(plan),
                Instructions = parsed.Instructions == null ? null : new List<string> { parsed.Instructions },
                ModelId = plan.ModelId,
                Title = plan.Mode == "merge"
                    ? $"Merge {parsed.ComponentIds.Length} components into {plan.Target.Name}"
                    : $"Convert {parsed.ComponentIds.Length} component{(parsed.ComponentIds.Length == 1 ? "" : "s")} to {plan.Target.Name}",
                ToolCallId = context?.CurrentToolCall?.ToolCallId
            };

            // A non-empty string from EditService is its error; in that case the revision ledger
            // is left unchanged.
            var error = await _editService.Execute(operation, context?.Session, false, true, false);
            if (!string.IsNullOrEmpty(error))
                return new ToolCallResult { Error = error };
            // The conversion moved and changed components; the earlier reads are no longer current.
            AgentRevisionLedger.Current?.Forget(parsed.Page.ToCoordinate());

            // Created IDs come from the operation after execution. If there are none, the message
            // lists nothing, and warnings are appended as notes only when present.
            return new ToolCallResult
            {
                Message = "Converted. New component id(s): " + string.Join(", ", operation.CreatedItemIds ?? new List<string>()) + "." +
                    (operation.Warnings?.Count > 0 ? " Notes: " + string.Join(" ", operation.Warnings) : ""),
                Json = JsonConvert.SerializeObject(new ConvertResult { CreatedComponentIds = operation.CreatedItemIds, Plan = summary, Warnings = operation.Warnings }),
                EditOperations = new List<EditOperation> { operation }
            };
        }

        /// <summary>
        /// Returns null when the page's current revision equals the expected one. Otherwise it
        /// returns a message saying why nothing was converted.
        /// </summary>
        private string CheckExpectedRevision(AgentItemRow pageRow, string expected)
        {
            // Store resolution is scoped through PersonReadRoute. A resolver that throws is
            // treated the same as one that finds no backend.
            var stores = PersonReadRoute.InScope(_stores ?? ContractPublishReads.Stores);
            ContentBackend backend;
            try { backend = stores?.Resolve(pageRow.StoreId); } catch (Exception) { backend = null; }
            if (backend == null)
                return "No content store serves '" + pageRow.StoreId + "'; nothing was converted.";
            var reference = pageRow.Stub.Reference;
            string current;
            try
            {
                // The composition revision is preferred. If the backend has no composition
                // service, or it yields no revision, the editable load is tried. Both async loads
                // are waited on synchronously.
                current = ((backend.Composition != null
                    ? backend.Composition.LoadCompositionAsync(reference).GetAwaiter().GetResult()?.Revision?.Value : null)
                    ?? backend.Editable.LoadForEditingAsync(reference).GetAwaiter().GetResult()?.Revision?.Value);
            }
            catch (Exception e)
            {
                return "The page could not be read to check that it is as you read it: " + e.Message + " Nothing was converted.";
            }
            // A blank revision means neither route offered one, so the page is treated as not
            // editable here.
            if (string.IsNullOrWhiteSpace(current))
                return "The store does not offer this page's components for changes, so nothing was converted.";
            // The comparison is ordinal: revisions that differ only in letter case count as a
            // change.
            return string.Equals(current, expected, StringComparison.Ordinal)
                ? null
                : AgentWriteBasis.PageChangedSinceRead(pageRow.Name);
        }

        /// <summary>
        /// A GUID is accepted directly, after stripping braces and spaces, so "{…}" also parses. A
        /// name must match exactly one type allowed by every selected component's placeholder.
        /// </summary>
        private static Guid ResolveTargetType(IComponentsProvider provider, IReadOnlyCollection<string> componentIds, string targetType, out string error)
        {
            error = null;
            if (Guid.TryParse(targetType.Trim('{', '}', ' '), out var id))
                return id;

            // Candidate types are those every selected component's placeholder allows (the most specific constraint applies).
            List<ComponentType> candidates = null;
            foreach (var componentId in componentIds)
            {
                var placement = ConversionComponentSupport.ResolvePlacement(provider, componentId);
                // Components without a resolvable placement add no constraint. If none resolve,
                // candidates stays null and no name can match.
                if (placement == null)
                    continue;
                var options = provider.GetInsertOptions(new GetInsertOptionsRequest(placement.PlaceholderKey, Ixrovik.ComponentProviders.LayoutMode.Final))?.ToList() ?? new List<ComponentType>();
                // Candidates are the intersection across placeholders. If placeholder A allows
                // Text and Teaser and placeholder B allows Text and Image, only Text remains.
                candidates = candidates == null ? options : candidates.Where(c => options.Any(o => o.Id == c.Id)).ToList();
            }
            // Names match case-insensitively. Two matching candidates count as ambiguous, and none
            // at all means the type is not allowed.
            var byName = (candidates ?? new List<ComponentType>()).Where(c => string.Equals(c.Name, targetType.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1)
                return byName[0].Id;

            // The error lists at most 30 allowed type names.
            var available = string.Join(", ", (candidates ?? new List<ComponentType>()).Select(c => c.Name).Take(30));
            error = byName.Count > 1
                ? "'" + targetType + "' is ambiguous; pass the type id. Allowed types: " + available
                : "'" + targetType + "' is not allowed where these components are. Allowed types: " + available;
            return Guid.Empty;
        }

        /// <summary>
        /// Projects the plan into the JSON shapes below. A target field whose ID is not found in
        /// the target's fields gets a null name.
        /// </summary>
        private static PlanSummary Summarize(ConversionPlan plan)
        {
            // For generated fields, Source names the source options the AI uses, or "all source
            // content" when none are listed. Value shows the generated text of the first item in
            // the group that has one, keyed by the field GUID in "D" format.
            return new PlanSummary
            {
                Mode = plan.Mode,
                TargetType = plan.Target.Name,
                Languages = plan.Languages,
                AiApplied = plan.AiApplied,
                AiError = plan.AiError,
                Groups = plan.Groups.Select(group => new GroupSummary
                {
                    SourceType = group.SourceTypeName,
                    Fields = group.Mappings.Select(row => new FieldSummary
                    {
                        Target = plan.Target.Fields.FirstOrDefault(f => f.Id == row.TargetFieldId)?.DisplayName,
                        Source = row.Mode == "generate"
                            ? "AI, based on " + (row.Uses?.Count > 0
                                ? string.Join(", ", row.Uses.Select(key => DescribeOption(group, key)))
                                : "all source content")
                            : DescribeOption(group, row.SourceKey),
                        Mode = row.Mode,
                        Instruction = row.Instruction,
                        Value = row.Mode == "generate"
                            ? plan.Items.FirstOrDefault(i => i.GroupKey == group.Key && i.TargetValues.ContainsKey(row.TargetFieldId.ToString("D")))?.TargetValues[row.TargetFieldId.ToString("D")]?.Text
                            : null
                    }).ToList()
                }).ToList(),
                Components = plan.Items.Select(item => new ComponentSummary
                {
                    Name = item.Name,
                    SourceComponentIds = item.SourceComponentIds,
                    Children = item.Children.Select(c => new ChildSummary
                    {
                        Name = c.Name,
                        Action = c.Action,
                        Placeholder = c.TargetPlaceholder,
                        ConvertTo = c.TargetTypeName
                    }).ToList(),
                    SourceRoles = item.SourceRoles.Select(r => new SourceRoleSummary { Name = r.Name, Role = r.Role, Placeholder = r.TargetPlaceholder }).ToList(),
                    DroppedParameters = item.DroppedParameters,
                    PersonalizationRulesDropped = item.PersonalizationRulesDropped
                }).ToList(),
                Notes = plan.Notes.Select(n => n.Text).ToList()
            };
        }

        /// <summary>
        /// Returns null for a null key or one not among the group's source fields. Otherwise it
        /// returns the display name, prefixed by the component name and " · " when known, e.g.
        /// "Hero · Title".
        /// </summary>
        private static string DescribeOption(ConversionPlanGroup group, string key)
        {
            var option = key == null ? null : group.SourceFields.FirstOrDefault(o => o.Key == key);
            return option == null ? null : ((option.ComponentName != null ? option.ComponentName + " · " : "") + option.DisplayName);
        }

        /// <summary>
        /// Parsed and normalised arguments: TargetType is trimmed, and Mode and UseAi stay null
        /// when absent.
        /// </summary>
        public class ConvertComponentsArgs
        {
            public PageMutationArgumentsContract.Arguments Page { get; set; }
            public string[] ComponentIds { get; set; }
            public string TargetType { get; set; }
            public string Mode { get; set; }
            public bool? UseAi { get; set; }
            public string Instructions { get; set; }
            public bool DryRun { get; set; }
        }

        /// <summary>
        /// JSON payload of a completed conversion: created IDs, the plan summary and any warnings.
        /// </summary>
        private class ConvertResult
        {
            [JsonProperty("createdComponentIds")]
            public List<string> CreatedComponentIds { get; set; }
            [JsonProperty("plan")]
            public PlanSummary Plan { get; set; }
            [JsonProperty("warnings")]
            public List<string> Warnings { get; set; }
        }

        /// <summary>
        /// Returned alone for a dry run, and nested inside ConvertResult after a real conversion.
        /// </summary>
        private class PlanSummary
        {
            [JsonProperty("mode")]
            public string Mode { get; set; }
            [JsonProperty("targetType")]
            public string TargetType { get; set; }
            [JsonProperty("languages")]
            public List<string> Languages { get; set; }
            [JsonProperty("aiApplied")]
            public bool AiApplied { get; set; }
            [JsonProperty("aiError")]
            public string AiError { get; set; }
            [JsonProperty("groups")]
            public List<GroupSummary> Groups { get; set; }
            [JsonProperty("components")]
            public List<ComponentSummary> Components { get; set; }
            [JsonProperty("notes")]
            public List<string> Notes { get; set; }
        }

        private class GroupSummary
        {
            [JsonProperty("sourceType")]
            public string SourceType { get; set; }
            [JsonProperty("fields")]
            public List<FieldSummary> Fields { get; set; }
        }

        private class FieldSummary
        {
            [JsonProperty("target")]
            public string Target { get; set; }
            [JsonProperty("source")]
            public string Source { get; set; }
            [JsonProperty("mode")]
            public string Mode { get; set; }
            [JsonProperty("instruction")]
            public string Instruction { get; set; }
            /// <summary>
            /// Omitted from the JSON when null, so rows that are not generated carry no value key.
            /// </summary>
            [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
            public string Value { get; set; }
        }

        private class ComponentSummary
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("sourceComponentIds")]
            public List<string> SourceComponentIds { get; set; }
            [JsonProperty("children")]
            public List<ChildSummary> Children { get; set; }
            [JsonProperty("sourceRoles")]
            public List<SourceRoleSummary> SourceRoles { get; set; }
            [JsonProperty("droppedParameters")]
            public List<string> DroppedParameters { get; set; }
            /// <summary>
            /// Number of personalization rules on the source that the conversion does not carry
            /// over.
            /// </summary>
            [JsonProperty("personalizationRulesDropped")]
            public int PersonalizationRulesDropped { get; set; }
        }

        private class ChildSummary
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("action")]
            public string Action { get; set; }
            [JsonProperty("placeholder")]
            public string Placeholder { get; set; }
            [JsonProperty("convertTo")]
            public string ConvertTo { get; set; }
        }

        private class SourceRoleSummary
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("role")]
            public string Role { get; set; }
            [JsonProperty("placeholder")]
            public string Placeholder { get; set; }
        }
    }
}
