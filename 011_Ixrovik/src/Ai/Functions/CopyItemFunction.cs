/*
 * Exposes the copy-item tool, which copies one content item, given by exact store, GUID, language
 * and version, below an exact target parent. GetParametersAsync publishes the argument schema.
 * GetApprovalInfo and ExecuteAsync both parse the same arguments with
 * StructuralItemMutationArgumentsContract.TryParseCopy and resolve both coordinates through
 * ReadExact before they act. ExecuteAsync then calls EditService to copy the item and tries to add
 * the new item to the agent's context. It returns a message and a serialized CopyItemResult that
 * joins the new item, its parent and its source, with any warnings folded into both.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class CopyItemFunction : BaseAgentFunction
    {
        private readonly Agents.IAgentRepository _agentRepository;
        /// <summary>
        /// Does the copy itself; every successful call goes through CopyContentItemAsync.
        /// </summary>
        private readonly EditService _editService;
        /// <summary>
        /// Can be null because the constructor defaults it to null; it is only handed to the
        /// placement hint built when a copy fails.
        /// </summary>
        private readonly IContentStores _contentStores;

        /// <summary>
        /// allowanceStore is passed on to the base class, and contentStores is only stored, so both
        /// may be left out.
        /// </summary>
        public CopyItemFunction(Agents.IAgentRepository agentRepository, EditService editService, ITraceLog traceLog,
            Agents.Allowances.IOperationAllowanceStore allowanceStore = null, IContentStores contentStores = null)
            : base(traceLog, allowanceStore)
        {
            _agentRepository = agentRepository;
            _editService = editService;
            _contentStores = contentStores;
        }

        /// <summary>
        /// The tool name the model calls; ExecuteAsync also passes it to AddItemToContextAsync.
        /// </summary>
        public override string FunctionName => "copy-item";
        public override string Description =>
            "Copies one exact source coordinate below one exact target-parent coordinate in the same store. Provide coordinateVersion 1 and exact store, GUID, language, and version for both coordinates. Paths, default stores, and ambient editor context are inactive. Read the copy before you change it.";
        public override string DefaultFolderName => "Content";

        /// <summary>
        /// Only coordinateVersion, source and targetParent are required; name and copyChildren may
        /// be left out, and the description says copyChildren is treated as false when absent.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["coordinateVersion"] = new() { type = "integer", description = "Coordinate contract marker; must be 1." },
                    ["source"] = CoordinateSchema("Exact copy source coordinate."),
                    ["targetParent"] = CoordinateSchema("Exact target-parent coordinate in the source store."),
                    ["name"] = new() { type = "string", description = "Optional exact name for the copy." },
                    ["copyChildren"] = new() { type = "boolean", description = "Optional; copy descendants when true. Defaults to false." }
                },
                required = new List<string> { "coordinateVersion", "source", "targetParent" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args, string callId, bool isComplete,
            AgentFunctionCallContext context, Operations.User? user = null)
        {
            // Arguments that are still streaming produce no result and no read or write.
            if (!isComplete) return null;
            // A contract failure ends the call before any store is read, and the contract's own
            // message becomes the error.
            if (!StructuralItemMutationArgumentsContract.TryParseCopy(args, out var parsedArgs, out var contractError))
                return new ToolCallResult { Error = contractError };
            // Declared outside the try so the general catch can pass it to the placement hint; it
            // stays null if reading the source throws or finds nothing.
            string typeKey = null;
            try
            {
                var source = ReadExact(parsedArgs.Source);
                typeKey = source?.TypeKey;
                // Both coordinates are read before the null check, so a missing source and a
                // missing parent give the same error and nothing is copied.
                var parent = ReadExact(parsedArgs.TargetParent);
                if (source == null || parent == null)
                {
                    return new ToolCallResult
                    {
                        Error = "The exact copy source or target-parent coordinate is unavailable."
                    };
                }

                // The coordinates from the arguments are sent, not the rows just read, together
                // with the parent row's descriptor. When user is null, the session's user is used
                // instead.
                var completion = await _editService.CopyContentItemAsync(
                    parsedArgs.Source.ToCoordinate(), parsedArgs.TargetParent.ToCoordinate(),
                    context?.Session, user ?? context?.Session?.User,
                    parent.ToItemDescriptor(), callId, context?.CurrentToolCall?.ToolCallId,
                    parsedArgs.Name, parsedArgs.CopyChildren);
                var newItem = completion.Item;

                var added = await AddItemToContextAsync(context, newItem, _agentRepository, true, FunctionName);
                var warning = completion.Warning;
                // The context warning is added only when an agent is present, so a call with no
                // agent never reports a failed context update.
                if (context?.Agent?.Id != null && !added)
                {
                    warning = AppendWarning(warning,
                        "The copy committed, but the agent context could not be updated. Do not repeat the copy; refresh context instead.");
                }

                // Example: with no warning the message reads "Item 'Home' copied successfully with
                // ID: …"; with one, the warning text follows the ID.
                var message = warning == null
                    ? $"Item '{newItem.Name}' copied successfully with ID: {newItem.Id}"
                    : $"Item '{newItem.Name}' was copied with ID: {newItem.Id}. {warning}";

                return new ToolCallResult
                {
                    Message = message,
                    Json = JsonConvert.SerializeObject(new CopyItemResult
                    {
                        CoordinateVersion = 1,
                        Store = newItem.StoreId,
                        Id = newItem.Id,
                        Language = newItem.LanguageName,
                        Version = newItem.Version,
                        Name = newItem.Name,
                        Path = newItem.Path,
                        ParentStore = parent.StoreId,
                        ParentId = newItem.ParentId,
                        ParentName = parent.Name,
                        TypeKey = newItem.TypeKey ??
                                  ContractAgentReads.KeyOf(newItem.StoreId, newItem.TemplateId),
                        TemplateName = newItem.TemplateName,
                        ChildrenCopied = parsedArgs.CopyChildren,
                        SourceStore = source.StoreId,
                        SourceItemId = source.Id,
                        SourceLanguage = source.Locale,
                        SourceVersion = source.Version,
                        SourceItemName = source.Name,
                        Committed = true,
                        HistoryConfirmed = completion.HistoryConfirmed,
                        UndoAvailable = completion.UndoAvailable,
                        Warning = warning
                    })
                };
            }
            catch (StructuralMutationOutcomeUncertainException exception)
            {
                TraceLog.Error<CopyItemFunction>("Copy outcome is uncertain", exception);
                return new ToolCallResult { Error = exception.Message };
            }
            catch (Exception ex)
            {
                // Any other failure adds a placement hint built from the target parent; if that
                // coordinate is missing, Guid.Empty and version 0 are passed instead.
                TraceLog.Error<CopyItemFunction>("Error copying exact item", ex);
                return new ToolCallResult
                {
                    Error = ComponentContentPlacement.WithItemToolsHint(
                        "Failed to copy item: " + ex.Message, _contentStores,
                        parsedArgs.TargetParent?.Store,
                        parsedArgs.TargetParent?.ItemId ?? Guid.Empty,
                        parsedArgs.TargetParent?.Language,
                        parsedArgs.TargetParent?.Version ?? 0,
                        typeKey)
                };
            }
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Incomplete arguments leave approval pending rather than deciding it.
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate approval."
                };
            }

            // Arguments that fail the contract still need approval; they are never let through as
            // not required.
            if (!StructuralItemMutationArgumentsContract.TryParseCopy(
                    args, out var parsed, out var contractError))
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This copy request is inactive: {contractError}.",
                    RiskLevel = "medium"
                };
            }

            // Outside supervised mode no approval is needed, and neither coordinate is read.
            if (context?.IsSupervisedMode != true)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            try
            {
                var source = ReadExact(parsed.Source);
                var parent = ReadExact(parsed.TargetParent);
                // A coordinate that cannot be resolved still needs approval, and the summary says
                // the stored request will not be pointed at other items.
                if (source == null || parent == null)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "The exact copy source or target parent cannot be resolved; the stored request will not be rebound.",
                        RiskLevel = "medium"
                    };
                }

                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will copy exact item '{source.Name}' in store '{source.StoreId}', language '{source.Locale}', version {source.Version} below exact parent '{parent.Name}'.",
                    RiskLevel = "medium"
                };
            }
            catch
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This exact-coordinate copy request could not be evaluated and will not be rebound.",
                    RiskLevel = "medium"
                };
            }
        }

        /// <summary>
        /// Reads one row by all four parts of the coordinate; callers treat a null result as
        /// unavailable.
        /// </summary>
        private static AgentItemRow ReadExact(StructuralItemMutationArgumentsContract.ExactCoordinate coordinate)
        {
            return ContractAgentReads.ExactItem(
                coordinate.Store, coordinate.ItemId, coordinate.Language, coordinate.Version);
        }

        /// <summary>
        /// Builds the schema shared by source and targetParent, with all four fields required.
        /// </summary>
        private static GptFunctionParameter CoordinateSchema(string description)
        {
            return new GptFunctionParameter
            {
                type = "object",
                description = description,
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["store"] = new() { type = "string", description = "Exact content store identity." },
                    ["itemId"] = new() { type = "string", description = "Exact non-empty item GUID; paths are inactive." },
                    ["language"] = new() { type = "string", description = "Exact item language." },
                    ["version"] = new() { type = "integer", description = "Exact nonnegative item version." }
                },
                required = new List<string> { "store", "itemId", "language", "version" }
            };
        }

        /// <summary>
        /// Joins warnings with one space: (null, "B") gives "B", and ("A", "B") gives "A B".
        /// </summary>
        private static string AppendWarning(string current, string next)
        {
            return string.IsNullOrWhiteSpace(current)
                ? next
                : $"{current} {next}";
        }
    }
}
