/*
 * Exposes an "edit-field" tool that an AI agent calls to change one field on a content item in the
 * "master" database. ExecuteAsync parses the JSON arguments and finds the target: first as a
 * direct item by ID or path, then as a component found through page-level component providers. It
 * then checks that the language and version exist, that the field exists and that the schema guard
 * allows it, and normalizes the value. The edit runs through EditService while the agent holds a
 * field lock. GetApprovalInfo uses the same target resolution to decide whether a supervised run
 * needs human approval: for edits outside the agent's write scope, and for values that look like
 * script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Core;
using Ixrovik.Models;
using Ixrovik.Tools;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Ixrovik.Operations;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Tool function that edits a single field; it inherits argument parsing, field lookup and the
    /// scope checks from BaseAgentFunction.
    /// </summary>
    public class EditFieldFunction : BaseAgentFunction
    {
        /// <summary>
        /// Performs the edit and owns the per-agent field locks taken around it.
        /// </summary>
        private readonly EditService _editService;
        /// <summary>
        /// Maps a component or datasource item to the page that contains it; used to set the
        /// operation's main item and to dedupe candidate pages.
        /// </summary>
        private readonly IPageItemLookup _pageItemLookup;
        private readonly SpecialFieldsSupport _specialFieldsSupport;
        /// <summary>
        /// Final say on whether a given field of a given item may be written; its error text is
        /// passed back to the model unchanged.
        /// </summary>
        private readonly ISchemaRestrictionGuard _schemaRestrictionGuard;
        /// <summary>
        /// Optional; when null, ResolveComponentEditTarget returns null at once, so only IDs or
        /// paths that resolve directly to items can be edited.
        /// </summary>
        private readonly ComponentProviders.ComponentsProviderFactory _componentsProviderFactory;

        /// <summary>
        /// The factory and allowance store default to null, so callers may leave them out; the
        /// allowance store is passed on to the base class.
        /// </summary>
        public EditFieldFunction(
            ITraceLog traceLog,
            EditService editService,
            IPageItemLookup pageItemLookup,
            SpecialFieldsSupport specialFieldsSupport,
            ISchemaRestrictionGuard schemaRestrictionGuard,
            ComponentProviders.ComponentsProviderFactory componentsProviderFactory = null,
            Agents.Allowances.IOperationAllowanceStore allowanceStore = null)
            : base(traceLog, allowanceStore)
        {
            _editService = editService;
            _pageItemLookup = pageItemLookup;
            _specialFieldsSupport = specialFieldsSupport;
            _schemaRestrictionGuard = schemaRestrictionGuard;
            _componentsProviderFactory = componentsProviderFactory;
        }

        public override string FunctionName => "edit-field";
        public override string Description => "change the value of a field";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// Builds the JSON schema the model sees. Version is the only parameter left out of the
        /// required list.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var valueDescription = "The new field value.";
            // Shared value-format guidance is appended only when non-blank, so the description
            // never ends in a stray space.
            var generalInstructions = FieldValueFormat.GetGeneralToolInstructions();
            if (!string.IsNullOrWhiteSpace(generalInstructions))
            {
                valueDescription = $"{valueDescription} {generalInstructions}";
            }

            return Task.FromResult(new GptFunctionParameters
            {
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["itemId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The ID (GUID) or path of the item to update (component or page). Prefer itemId; componentId is accepted as an alias."
                    },
                    ["field"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The name or ID of the field to update"
                    },
                    ["language"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Item language (e.g. 'en')."
                    },
                    ["version"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Optional. Item version (0 for latest)."
                    },
                    ["value"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = valueDescription
                    }
                },
                required = new List<string>
                    { "itemId", "field", "language", "value" }
            });
        }

        /// <summary>
        /// Returns null for arguments that are empty, unparsable or have no field, and for values
        /// whose normalization is deferred; every other failure comes back as a ToolCallResult with
        /// an Error.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
            AgentFunctionCallContext context, Operations.User user = null)
        {
            if (string.IsNullOrWhiteSpace(args))
            {
                return null;
            }

            var editFieldArgs = ParseFunctionArgs<EditFieldFunctionArgs>(args);
            if (editFieldArgs == null)
            {
                return null;
            }

            // Unlike language, a missing field yields null rather than an error message.
            if (string.IsNullOrEmpty(editFieldArgs.Field))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(editFieldArgs.Language))
            {
                return new ToolCallResult { Error = "language is required" };
            }

            Item itemToUpdate = null;

            // itemId wins when both keys are present; componentId is used only when itemId is
            // blank.
            var targetIdString = !string.IsNullOrWhiteSpace(editFieldArgs.ItemId)
                ? editFieldArgs.ItemId
                : editFieldArgs.ComponentId;

            // Resolve target item from a top-level item first, then from a generic component in page/session context.
            if (!string.IsNullOrWhiteSpace(targetIdString))
            {
                var targetDatabase = Sitecore.Configuration.Factory.GetDatabase("master");
                var targetLanguage = Language.Parse(editFieldArgs.Language);
                // Any version of 0 or less is treated as "none requested". Example: version 3
                // becomes Version.Parse(3); version 0 or -1 becomes Version.Latest.
                var requestedVersion = editFieldArgs.Version.HasValue && editFieldArgs.Version.Value > 0
                    ? editFieldArgs.Version.Value
                    : (int?)null;
                var targetVersion = requestedVersion.HasValue
                    ? Sitecore.Data.Version.Parse(requestedVersion.Value)
                    : Sitecore.Data.Version.Latest;
                // A component target may come back with a null Item when the component has no
                // datasource; that case falls into the "Unknown item" error below.
                var resolvedTarget = ResolveEditTarget(context, targetIdString, targetLanguage, targetVersion,
                    targetDatabase);
                itemToUpdate = resolvedTarget?.Item;

                if (itemToUpdate == null)
                {
                    return new ToolCallResult { Error = $"Unknown item: {targetIdString}" };
                }

                // Validate language and version availability
                var versionsInLanguage = itemToUpdate.Versions.GetVersionNumbers();
                // An empty version list means the item has no version in the requested language,
                // which is reported as a missing language and not as a missing item.
                if (versionsInLanguage == null || versionsInLanguage.Length == 0)
                {
                    return new ToolCallResult
                    {
                        Error = $"Language '{editFieldArgs.Language}' does not exist for item: {targetIdString}"
                    };
                }

                // The explicit version is checked only when one was requested; Latest needs no
                // check because the language check above already proved some version exists.
                if (requestedVersion.HasValue)
                {
                    var versionExists = versionsInLanguage.Any(v => v.Number == requestedVersion.Value);
                    if (!versionExists)
                    {
                        // Lists the real version numbers so the model can retry. Example: asking
                        // for version 5 on an item with versions 1 and 2 gives "Available
                        // versions: 1, 2".
                        var availableVersions = string.Join(", ", versionsInLanguage.Select(v => v.Number.ToString()));
                        return new ToolCallResult
                        {
                            Error = $"Version {requestedVersion.Value} does not exist for item '{targetIdString}' in language '{editFieldArgs.Language}'. Available versions: {availableVersions}"
                        };
                    }
                }
            }

            // Reached when neither itemId nor componentId was supplied, since a failed lookup has
            // already returned above.
            if (itemToUpdate == null)
            {
                return new ToolCallResult { Error = "Item id is required" };
            }

            // Loads the item's full field set before the field is looked up by name or ID.
            itemToUpdate.Fields.ReadAll();
            var targetField = GetFieldByNameOrId(itemToUpdate, editFieldArgs.Field);

            if (targetField == null)
            {
                return new ToolCallResult { Error = "Unknown field" };
            }

            // The session's page, if any, is passed to the schema guard as extra context for items
            // that sit outside a page.
            var fallbackPageItem = context?.Session?.Item != null ? Helper.GetItem(context.Session.Item) : null;

            if (!_schemaRestrictionGuard.IsFieldAllowed(itemToUpdate, targetField, fallbackPageItem,
                    out var schemaError))
            {
                return new ToolCallResult { Error = schemaError };
            }

            // isComplete tells the normalizer whether the arguments are still streaming in.
            var normalizationResult =
                FieldValueFormat.Normalize(targetField, editFieldArgs.Value, isComplete, _specialFieldsSupport);
            // While arguments are partial, the normalizer may ask to wait; returning null produces
            // no error for a value that is not finished yet.
            if (normalizationResult.DeferUntilComplete)
            {
                return null;
            }

            if (!normalizationResult.Success)
            {
                return new ToolCallResult { Error = normalizationResult.Error };
            }

            // Only the normalized value is written, never the raw value from the arguments.
            return await GetEditFieldOp(callId, itemToUpdate, editFieldArgs, normalizationResult.NormalizedValue,
                user, context);
        }

        /// <summary>
        /// Every outcome is one of Pending, Required or NotRequired. Pending is used only while
        /// arguments are incomplete or the run is unsupervised; the same unreadable input becomes
        /// Required once isComplete is true in supervised mode.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            try
            {
                var parsed = ParseFunctionArgs<EditFieldFunctionArgs>(args);
                if (parsed == null)
                {
                    return isComplete && context.IsSupervisedMode
                        ? new ApprovalInfo
                        {
                            Status = ApprovalStatus.Required,
                            Summary = "This will edit a field (arguments could not be fully validated)."
                        }
                        : new ApprovalInfo
                        {
                            Status = ApprovalStatus.Pending,
                            Summary = "Awaiting arguments to evaluate approval"
                        };
                }

                // Parse root once
                var root = JToken.Parse(args);
                // Arguments may arrive as a JSON string that itself holds JSON; it is unwrapped
                // one level, and a blank string leaves root null so the itemId lookup gives null.
                if (root is JValue jv)
                {
                    // JSON-encoded string -> parse nested JSON string
                    var jvId = jv.Value?.ToString();
                    root = string.IsNullOrWhiteSpace(jvId)
                        ? null
                        : JToken.Parse(jvId);
                }

                // itemId is read from the raw JSON, so the componentId alias is honored here just
                // as in ExecuteAsync.
                var toolArgsMap = new FunctionArgsMap
                {
                    ["itemId"] = root?["itemId"]?.ToString() ?? root?["componentId"]?.ToString(),
                    ["language"] = parsed.Language,
                    ["field"] = parsed.Field
                };

                var itemId = toolArgsMap.Get<string>("itemId");
                var language = toolArgsMap.Get<string>("language");
                var field = toolArgsMap.Get<string>("field");

                // Missing mandatory fields?
                if (string.IsNullOrWhiteSpace(itemId) ||
                    string.IsNullOrWhiteSpace(language) ||
                    string.IsNullOrWhiteSpace(field))
                {
                    return isComplete && context.IsSupervisedMode
                        ? new ApprovalInfo
                        {
                            Status = ApprovalStatus.Required,
                            Summary = "This will edit a field (some required parameters are missing)."
                        }
                        : new ApprovalInfo
                        {
                            Status = ApprovalStatus.Pending,
                            Summary = "Awaiting mandatory fields (itemId, language, field) to evaluate approval."
                        };
                }

                // Out-of-scope check (both item-based and component-based edits).
                // Resolve component IDs to the page item so IsInAgentWriteScope evaluates the actual page scope.
                if (context.IsSupervisedMode && !string.IsNullOrWhiteSpace(itemId))
                {
                    var sitecoreDatabase = Sitecore.Configuration.Factory.GetDatabase("master");
                    // The raw itemId is tested first; the target is resolved only when that test
                    // fails, so the path for the approval text is looked up only when needed.
                    var isAllowed = IsInAgentWriteScope(context, itemId, sitecoreDatabase, "edit");

                    if (!isAllowed)
                    {
                        // Extract parameters for approval prompt resolution
                        var requestedVersion = parsed.Version;
                        var targetVersion = requestedVersion.HasValue && requestedVersion.Value > 0
                            ? Sitecore.Data.Version.Parse(requestedVersion.Value)
                            : Sitecore.Data.Version.Latest;
                        var targetLanguage = Language.Parse(parsed.Language);
                        // Resolved with the same rules as ExecuteAsync, so the approval text
                        // describes the item that would really be edited.
                        var resolvedTarget = ResolveEditTarget(context, itemId, targetLanguage, targetVersion,
                            sitecoreDatabase);
                        var pathSuffix = FormatApprovalPathSuffix(resolvedTarget, itemId, sitecoreDatabase,
                            targetLanguage, targetVersion);

                        if (resolvedTarget?.IsComponent == true)
                        {
                            // A non-shared component whose page is in scope is allowed without
                            // approval even when its own ID is not; shared components always need
                            // approval here because other pages may use them.
                            if (!resolvedTarget.IsSharedComponent && resolvedTarget.PageItem != null &&
                                IsInAgentWriteScope(context, resolvedTarget.PageItem.ID.Guid.ToString(),
                                    sitecoreDatabase, "edit"))
                            {
                                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                            }

                            return new ApprovalInfo
                            {
                                Status = ApprovalStatus.Required,
                                Summary = !resolvedTarget.IsSharedComponent
                                    ? $"This will edit the '{parsed.Field}' field of a component that is outside the current editing scope." +
                                      $"{pathSuffix}"
                                    : $"This will edit the '{parsed.Field}' field of a shared component that is outside the current page scope." +
                                      $"{pathSuffix}",
                                RiskLevel = "medium"
                            };
                        }

                        // Non-component item edit: must be an item in the agent’s current page scope.
                        var fieldName = parsed.Field ?? "field";
                        // This wording depends on which argument key was used, not on how the
                        // target resolved; component targets found through providers have already
                        // returned above.
                        var targetKind = !string.IsNullOrWhiteSpace(parsed.ComponentId) ? "a component" : "an item";
                        return new ApprovalInfo
                        {
                            Status = ApprovalStatus.Required,
                            Summary =
                                $"This will edit the '{fieldName}' field of {targetKind} that is outside the current editing scope." +
                                $"{pathSuffix}",
                            RiskLevel = "medium"
                        };
                    }
                }

                // High-risk content check
                var value = parsed.Value;
                // A plain, case-sensitive substring test on the raw value. Example: a value
                // containing "<script>" is flagged as high risk, but one containing "<SCRIPT>" is
                // not.
                if (!string.IsNullOrEmpty(value) &&
                    (value.Contains("<script") || value.Contains("javascript:") || value.Contains("onclick=")))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary =
                            $"This will set the '{parsed.Field}' field to a value that contains potentially executable code.",
                        RiskLevel = "high"
                    };
                }
            }
            catch
            {
                // If parsing fails, don't crash the policy engine — escalate safe by default for supervised runs.
                return isComplete && context.IsSupervisedMode
                    ? new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will edit a field (arguments could not be validated)."
                    }
                    : new ApprovalInfo
                    {
                        Status = ApprovalStatus.Pending,
                        Summary = "Awaiting arguments to evaluate approval"
                    };
            }

            // Reached when the target is in scope (or the run is unsupervised) and the value holds
            // none of the flagged markers.
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        /// <summary>
        /// Locks the field, runs the edit and always releases the lock. The field is looked up
        /// again here because only the item and the arguments are passed in.
        /// </summary>
        private async Task<ToolCallResult> GetEditFieldOp(
            string id,
            Item componentItem,
            EditFieldFunctionArgs editFieldArgs,
            string value,
            Operations.User user, AgentFunctionCallContext context)
        {
            var targetField = GetFieldByNameOrId(componentItem, editFieldArgs.Field);
            var itemDescriptor = new ItemDescriptor(componentItem);
            var fieldId = targetField.ID.Guid;
            // With no agent, a fresh GUID is used, so the lock belongs to this call alone.
            var agentLockId = context.Agent?.Id ?? Guid.NewGuid();
            var currentUserSessionId = context.Session.SessionId;

            // Lock the field for this agent to prevent concurrent edits
            var lockResult = _editService.LockFieldForAgent(itemDescriptor, fieldId, agentLockId, currentUserSessionId);
            // A failed lock returns at once, before the try block, so ReleaseFieldLocks is not
            // called for a lock that was never taken.
            if (!lockResult.Success)
            {
                return new ToolCallResult { Error = lockResult.Error ?? "Failed to acquire field lock" };
            }

            try
            {
                // ItemId is the edited item, which may be a datasource, while MainItem is its
                // page, so the operation names both the item that changes and the page it belongs
                // to.
                var editFieldOp = new EditFieldOperation
                {
                    Id = id,
                    FieldId = fieldId,
                    ItemId = componentItem.ID.Guid,
                    Type = "edit-field",
                    User = user,
                    MainItem = GetMainItem(componentItem),
                    Value = value,
                    ToolCallId = context?.CurrentToolCall?.ToolCallId
                };

                await _editService.Execute(editFieldOp, context.Session, false, true, false);
                return new ToolCallResult { Message = "Field updated." };
            }
            finally
            {
                // Always release the lock, even if the operation fails
                _editService.ReleaseFieldLocks(agentLockId);
            }
        }

        /// <summary>
        /// Falls back to the item itself when no containing page is found, so MainItem is never
        /// built from null.
        /// </summary>
        private ItemDescriptor GetMainItem(Item item)
        {
            var page = _pageItemLookup.FindPageItem(item) ?? item;
            return new ItemDescriptor(page);
        }

        /// <summary>
        /// A direct item lookup wins over component resolution. An item found directly is marked
        /// non-component even if it is a component's datasource, so the approval logic treats it as
        /// a plain item.
        /// </summary>
        private ResolvedEditTarget ResolveEditTarget(AgentFunctionCallContext context, string targetId,
            Language language, Sitecore.Data.Version version, Sitecore.Data.Database database)
        {
            if (string.IsNullOrWhiteSpace(targetId) || database == null)
            {
                return null;
            }

            var item = GetItemByIdOrPath(database, targetId, language, version);
            if (item != null)
            {
                return new ResolvedEditTarget
                {
                    Item = item,
                    PageItem = _pageItemLookup?.FindPageItem(item),
                    IsComponent = false,
                    IsSharedComponent = false
                };
            }

            // Reached only when the ID or path matched no item in the requested language and
            // version.
            return ResolveComponentEditTarget(context, targetId, language, version, database);
        }

        /// <summary>
        /// Returns the first candidate page whose provider knows the component. Later pages are not
        /// checked, so the order from GetCandidatePageItems decides which page context wins.
        /// </summary>
        private ResolvedEditTarget ResolveComponentEditTarget(AgentFunctionCallContext context, string componentId,
            Language language, Sitecore.Data.Version version, Sitecore.Data.Database database)
        {
            if (string.IsNullOrWhiteSpace(componentId) || _componentsProviderFactory == null)
            {
                return null;
            }

            foreach (var candidatePage in GetCandidatePageItems(context, componentId))
            {
                var provider = _componentsProviderFactory.GetProviderForPageItem(candidatePage);
                if (provider == null)
                {
                    continue;
                }

                ComponentProviders.ComponentData component = null;
                // A provider that throws counts as "component not found" for that page, and the
                // search moves on to the next page.
                try
                {
                    component = provider.GetComponent(componentId);
                }
                catch
                {
                    component = null;
                }

                if (component == null)
                {
                    continue;
                }

                var dsItemRead = component.DataSourceItem;
                var dsId = dsItemRead?.ID;

                // Stays null when the component has no datasource; the result is still returned
                // with a null Item, which ends the search.
                Item writeSafeDataSource = null;
                if (dsItemRead != null && dsId != null)
                {
                    // Prefer the caller-specified language/version if available.
                    writeSafeDataSource = database.GetItem(dsId, language, version) ??
                                          dsItemRead.Database?.GetItem(dsId, language, version) ??
                                          dsItemRead;
                }

                return new ResolvedEditTarget
                {
                    Item = writeSafeDataSource,
                    PageItem = candidatePage,
                    IsComponent = true,
                    IsSharedComponent = component.IsShared
                };
            }

            return null;
        }

        /// <summary>
        /// Candidates come in priority order: first the pages of agent-context components whose ID
        /// matches, then the session page, then the pages of all other agent-context components.
        /// Each page is kept once, keyed by its normalized ID, case-insensitively.
        /// </summary>
        private IEnumerable<Item> GetCandidatePageItems(AgentFunctionCallContext context, string componentId)
        {
            var seen = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var candidates = new List<Item>();
            var normalizedComponentId = NormalizeId(componentId);

            void AddCandidate(Item item)
            {
                if (item == null)
                {
                    return;
                }

                // Every candidate is lifted to its containing page, so a component item and its
                // page collapse to one entry.
                var page = _pageItemLookup?.FindPageItem(item) ?? item;
                var normalized = NormalizeId(page?.ID.Guid.ToString());
                if (normalized != null && seen.Add(normalized))
                {
                    candidates.Add(page);
                }
            }

            // Matching is on normalized IDs, so differences in formatting between the stored and
            // the requested component ID do not block a match.
            foreach (var componentContext in context?.Agent?.Context?.Components?.Where(c =>
                         NormalizeId(c.ComponentId) == normalizedComponentId) ?? Enumerable.Empty<ComponentContext>())
            {
                AddCandidate(Helper.GetItem(componentContext.PageItem));
            }

            var sessionPage = context?.Session?.Item != null ? Helper.GetItem(context.Session.Item) : null;
            AddCandidate(sessionPage);

            // This second pass adds the pages of every context component, so the requested
            // component can still be found on a page where the agent context did not list it.
            foreach (var componentContext in context?.Agent?.Context?.Components ?? Enumerable.Empty<ComponentContext>())
            {
                AddCandidate(Helper.GetItem(componentContext.PageItem));
            }

            return candidates;
        }

        /// <summary>
        /// Gives either an empty string or a leading-space suffix. Example: a target at
        /// /sitecore/content/Home gives " Item path: /sitecore/content/Home".
        /// </summary>
        private static string FormatApprovalPathSuffix(ResolvedEditTarget resolvedTarget, string itemId,
            Sitecore.Data.Database database, Language language, Sitecore.Data.Version version)
        {
            var path = GetApprovalTargetPath(resolvedTarget, itemId, database, language, version);
            return string.IsNullOrEmpty(path)
                ? string.Empty
                : " Item path: " + path;
        }

        /// <summary>
        /// Tries, in order, the resolved item, its page, and then a direct lookup of the raw ID;
        /// returns null when all three fail.
        /// </summary>
        private static string GetApprovalTargetPath(ResolvedEditTarget resolvedTarget, string itemId,
            Sitecore.Data.Database database, Language language, Sitecore.Data.Version version)
        {
            if (resolvedTarget?.Item != null)
            {
                return resolvedTarget.Item.Paths.FullPath;
            }

            if (resolvedTarget?.PageItem != null)
            {
                return resolvedTarget.PageItem.Paths.FullPath;
            }

            if (!string.IsNullOrWhiteSpace(itemId) && database != null)
            {
                var item = GetItemByIdOrPath(database, itemId, language, version);
                return item?.Paths.FullPath;
            }

            return null;
        }

        /// <summary>
        /// Result of target resolution. PageItem may be null for direct items with no containing
        /// page, and Item may be null for components without a datasource.
        /// </summary>
        private sealed class ResolvedEditTarget
        {
            public Item Item { get; set; }
            public Item PageItem { get; set; }
            public bool IsComponent { get; set; }
            /// <summary>
            /// Meaningful only when IsComponent is true; direct-item targets always set it to
            /// false.
            /// </summary>
            public bool IsSharedComponent { get; set; }
        }

        /// <summary>
        /// Deserialized model of the tool arguments. ItemId and ComponentId carry explicit JSON
        /// names; the other properties have no attribute and map by the serializer's naming rules.
        /// </summary>
        public class EditFieldFunctionArgs
        {
            [JsonProperty("itemId")] public string ItemId { get; set; }

            [JsonProperty("componentId")] public string ComponentId { get; set; }

            public string Field { get; set; }
            public string Value { get; set; }
            public string Language { get; set; }
            /// <summary>
            /// Nullable so that "no version" can be told apart from 0, although both end up meaning
            /// the latest version.
            /// </summary>
            public int? Version { get; set; }
        }
    }
}
