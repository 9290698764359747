/*
 * Runs one workflow command, chosen by the agent, on one exactly addressed item version, and
 * decides whether such a call needs human approval first. ExecuteAsync parses the arguments and
 * resolves the initiating subject and the other initiators. While impersonating the initiator, it
 * reads the item, checks access, matches the requested command against the commands the item
 * currently offers, and executes it through EditService by command GUID. It then rereads the item
 * to report the new state. GetApprovalInfo parses the same arguments on its own, and every failure
 * path in both methods comes back as a result value rather than a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Executes one exact, live workflow command on one exact item coordinate.
    /// </summary>
    public class ExecuteWorkflowCommandFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only by GetApprovalInfo, to refresh the agent context before the write-scope check.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly EditService _editService;
        private readonly IContentExtensions _extensions;
        private readonly IContentSubjectResolver _subjects;
        private readonly IActingContextSwitcher _actingContext;

        public ExecuteWorkflowCommandFunction(
            IAgentRepository agentRepository,
            EditService editService,
            ITraceLog traceLog,
            IContentExtensions extensions,
            IOperationAllowanceStore? allowanceStore = null,
            IContentSubjectResolver? subjects = null,
            IActingContextSwitcher? actingContext = null)
            : base(traceLog, allowanceStore)
        {
            _agentRepository = agentRepository;
            _editService = editService;
            _extensions = extensions;
            // The optional collaborators are passed through NativeAdapterAccess.Resolve with a
            // label; later code uses the stored values without null checks in both ExecuteAsync
            // and GetApprovalInfo.
            _subjects = Content.NativeAdapterAccess.Resolve(subjects, "Native account resolution");
            _actingContext = Content.NativeAdapterAccess.Resolve(actingContext, "Native account impersonation");
        }

        public override string FunctionName => "execute-workflow-command";

        public override string Description =>
            "Executes one currently available item workflow command on one exact item coordinate. Requires coordinateVersion 1, exact store, item GUID, language and positive version; use get-workflow-state for that same coordinate first. The command display name or provider command ID is scoped and revalidated against that item. Commands may trigger actions such as auto-publish.";

        public override string DefaultFolderName => "Content";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Every property except comment is required, and each description restates the
            // exact-coordinate contract so the model supplies a GUID, an explicit language and a
            // positive version rather than a path, wildcard or latest selector.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["coordinateVersion"] = new GptFunctionParameter { type = "integer", description = "Required coordinate contract marker. Must be 1." },
                    ["store"] = new GptFunctionParameter { type = "string", description = "Required exact owning content store identity used for preparation and execution." },
                    ["itemId"] = new GptFunctionParameter { type = "string", description = "Required exact non-empty item GUID; paths are inactive." },
                    ["command"] = new GptFunctionParameter { type = "string", description = "The command display name or provider command ID returned for this item by get-workflow-state." },
                    ["language"] = new GptFunctionParameter { type = "string", description = "Required exact item language/locale; wildcards are inactive." },
                    ["version"] = new GptFunctionParameter { type = "integer", description = "Required exact positive version number; latest-version selectors are inactive." },
                    ["comment"] = new GptFunctionParameter { type = "string", description = "Optional. A comment stored in the workflow history for this transition." }
                },
                required = new List<string> { "coordinateVersion", "store", "itemId", "command", "language", "version" }
            });
        }

        public override Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete,
            AgentFunctionCallContext context, User? user = null)
        {
            // Returning null instead of an error means "no result yet" for a streamed call whose
            // arguments are still arriving or empty.
            if (!isComplete || string.IsNullOrWhiteSpace(args))
            {
                return Task.FromResult<ToolCallResult?>(null);
            }

            // Malformed arguments end the call here, before any subject resolution or item lookup
            // happens.
            if (!WorkflowToolHelper.TryParseExecute(args, out var parsed, out var error))
            {
                return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = error });
            }

            try
            {
                ContentSubject? initiator = WorkflowToolHelper.ResolveInitiatingSubject(context, user, _subjects);
                // The other initiators are looked up only when an initiator exists; both must be
                // non-null for the request to proceed.
                IReadOnlyList<ContentSubject>? others = initiator is null
                    ? null
                    : WorkflowToolHelper.OtherInitiatorsOf(context, user, _subjects);
                if (initiator is null || others is null)
                {
                    return Task.FromResult<ToolCallResult?>(
                        new ToolCallResult { Error = "No initiating user is available for this workflow request" });
                }

                // Every read, permission check and the execution itself run under the initiator's
                // identity; each return inside the block disposes the scope on the way out.
                using (_actingContext.Impersonate(initiator))
                {

                AgentItemRow? item = WorkflowToolHelper.ReadExact(parsed);
                if (item == null)
                {
                    return Task.FromResult<ToolCallResult?>(
                        new ToolCallResult { Error = "Item not found at the exact requested workflow coordinate" });
                }

                // Both the initiator's read access and the other initiators' workflow write access
                // must hold; a failure returns a message that does not say whether the item
                // exists.
                if (!WorkflowToolHelper.CanRead(initiator, others, item)
                    || !WorkflowToolHelper.OthersMayWriteInWorkflow(others, item))
                {
                    return Task.FromResult<ToolCallResult?>(new ToolCallResult
                    {
                        Error = "Item not found at the exact requested workflow coordinate or access denied"
                    });
                }

                // A null result means the item has no workflow; the error then echoes path, locale
                // and version from the row that was read.
                var workflowInfo = WorkflowToolHelper.TryGetWorkflowInfo(_extensions, item, others, _actingContext);
                if (workflowInfo == null)
                {
                    return Task.FromResult<ToolCallResult?>(new ToolCallResult
                    {
                        Error = $"Item '{item.Path}' ({item.Locale} v{item.Version}) has no workflow assigned."
                    });
                }

                var available = WorkflowToolHelper.ToOptions(workflowInfo.Commands);
                // The caller's text is matched against the currently available commands by display
                // name or provider ID. NotFound lists what is available. Ambiguous, when one
                // display name matches several commands, asks for the GUID and lists the
                // candidates.
                var resolution = WorkflowCommandResolver.Resolve(available, parsed.Command);

                if (resolution.Status == WorkflowCommandResolver.ResolutionStatus.NotFound)
                {
                    return Task.FromResult<ToolCallResult?>(new ToolCallResult
                    {
                        Error = $"Workflow command '{parsed.Command}' is not available in current state '{workflowInfo.StateName}' for item '{item.Path}'. Available commands: {WorkflowCommandResolver.DescribeAvailable(available)}"
                    });
                }

                if (resolution.Status == WorkflowCommandResolver.ResolutionStatus.Ambiguous)
                {
                    return Task.FromResult<ToolCallResult?>(new ToolCallResult
                    {
                        Error = $"Workflow command name '{parsed.Command}' is ambiguous in current state '{workflowInfo.StateName}'. Specify the command GUID instead. Candidates: {WorkflowCommandResolver.DescribeAvailable(resolution.Candidates)}"
                    });
                }

                // Once NotFound and Ambiguous are excluded, the code treats Match as present.
                var match = resolution.Match!;
                // Captured now, because workflowInfo describes the state before execution and is
                // reported as PreviousStateName.
                var stateBefore = workflowInfo.StateName;
                ContentWorkflowResult result;

                try
                {
                    // The command is passed by its resolved GUID in "D" format (hyphenated), not
                    // by the caller's text, so execution targets exactly the command that was
                    // validated above.
                    result = _editService.ExecuteWorkflowCommand(parsed.ToCoordinate(), match.Id.ToString("D"), parsed.Comment);
                }
                catch (Exception ex)
                {
                    // Exceptions from the execution call are turned into an error here and do not
                    // reach the outer catch, so they are not written to the trace log.
                    return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = "Failed to execute workflow command: " + ex.Message });
                }

                if (result == null)
                {
                    return Task.FromResult<ToolCallResult?>(new ToolCallResult
                    {
                        Error = $"Workflow command could not be executed: item '{parsed.ItemId}' not found or workflow not assigned."
                    });
                }

                // When the provider reports failure without a message, a fallback names the
                // matched command, e.g. "Workflow command 'Approve' did not succeed."
                if (!result.Succeeded)
                {
                    string failure = string.IsNullOrWhiteSpace(result.Message)
                        ? "Workflow command '" + match.Name + "' did not succeed."
                        : result.Message!;
                    return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = failure });
                }

                // The item is reread so the reported path, locale and version reflect the item
                // after the command; if the reread finds nothing, the pre-execution row is used.
                var executedItem = WorkflowToolHelper.ReadExact(parsed) ?? item;
                // This may be null after execution, in which case the new-state fields stay unset.
                var workflowInfoAfter = WorkflowToolHelper.TryGetWorkflowInfo(_extensions, executedItem, others, _actingContext);

                var executed = new ExecuteWorkflowCommandResult
                {
                    CoordinateVersion = 1,
                    Store = executedItem.StoreId,
                    ItemId = executedItem.Id,
                    Path = executedItem.Path,
                    Language = executedItem.Locale,
                    Version = executedItem.Version,
                    CommandId = match.Id,
                    CommandName = match.Name,
                    Message = result.Message,
                    PreviousStateName = stateBefore,
                    AvailableCommands = new List<WorkflowCommandInfo>()
                };

                // Defaults used when no workflow info is available afterwards: the message shows
                // "(unknown)" as the target state and AvailableCommands stays an empty list.
                string stateAfter = "(unknown)";
                string finalSuffix = "";
                if (workflowInfoAfter != null)
                {
                    executed.NewStateId = workflowInfoAfter.StateId;
                    executed.NewStateName = workflowInfoAfter.StateName;
                    executed.IsFinalState = workflowInfoAfter.IsFinal;
                    // Lists the commands offered in the new state as ID/name pairs, so the caller
                    // can pick a next step without calling get-workflow-state again.
                    executed.AvailableCommands = WorkflowToolHelper.ToOptions(workflowInfoAfter.Commands)
                        .Select(option => new WorkflowCommandInfo { Id = option.Id, Name = option.Name })
                        .ToList();

                    stateAfter = workflowInfoAfter.StateName;
                    if (workflowInfoAfter.IsFinal)
                    {
                        finalSuffix = " (a final state)";
                    }
                }

                // For example, a command Approve on item Home, en version 3, moving from Draft to
                // a final Published state yields "Executed workflow command 'Approve' on 'Home'
                // (en v3): 'Draft' -> 'Published' (a final state)."
                return Task.FromResult<ToolCallResult?>(new ToolCallResult
                {
                    Message = $"Executed workflow command '{match.Name}' on '{executedItem.Name}' ({executedItem.Locale} v{executedItem.Version}): '{stateBefore}' -> '{stateAfter}'{finalSuffix}.",
                    Json = JsonConvert.SerializeObject(executed)
                });
                } // impersonate scope — nothing after this returns as the original principal
            }
            catch (Exception ex)
            {
                // Only failures outside the inner execution catch are logged here, such as subject
                // resolution, the item read or the access checks.
                TraceLog.Error<ExecuteWorkflowCommandFunction>("Error executing workflow command", ex);
                return Task.FromResult<ToolCallResult?>(new ToolCallResult
                {
                    Error = "Failed to execute workflow command: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Decides whether a human must confirm the call: Pending until the arguments are complete,
        /// and Required with medium risk unless one of the two exemptions below applies.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            if (!isComplete)
            {
                return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate approval." };
            }

            try
            {
                // Unparseable arguments still return Required rather than an error, with the parse
                // message in the summary.
                if (!WorkflowToolHelper.TryParseExecute(args, out var parsed, out string error))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This workflow request is inactive: " + error + ".",
                        RiskLevel = "medium"
                    };
                }

                // The approval path has no user parameter, so the subject is resolved from the
                // context alone.
                ContentSubject? initiator = WorkflowToolHelper.ResolveInitiatingSubject(context, null, _subjects);
                if (initiator is null)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This workflow request is inactive because no initiating user is available.",
                        RiskLevel = "medium"
                    };
                }

                // Outside supervised mode, any parseable request that has an initiator is allowed
                // without approval.
                if (context?.IsSupervisedMode != true)
                {
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                }

                string? targetPath = null;
                try
                {
                    // The agent context is refreshed before IsInAgentWriteScope reads it.
                    RefreshAgentContextForApproval(context, _agentRepository, FunctionName);
                    using (_actingContext.Impersonate(initiator))
                    {
                    var item = WorkflowToolHelper.ReadExact(parsed);
                    // Unlike ExecuteAsync, the other initiators are not checked for null here; the
                    // result is passed straight to CanRead.
                    var others = WorkflowToolHelper.OtherInitiatorsOf(context, null, _subjects);
                    if (item != null && WorkflowToolHelper.CanRead(initiator, others, item))
                    {
                        // The path or name is used only to make the approval summary readable; it
                        // does not affect the decision except through the scope check below.
                        targetPath = item.Path ?? item.Name;

                        // An agent whose configured scope already grants edit there is pre-authorized.
                        if (IsInAgentWriteScope(context, item, "edit"))
                        {
                            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                        }
                    }
                    }
                }
                catch
                {
                    // Best-effort path resolution; never block on lookup failures
                }

                // The label is empty when no command text was given, so the summary then reads
                // "execute workflow command on ...".
                string commandLabel = !string.IsNullOrWhiteSpace(parsed.Command)
                    ? " '" + parsed.Command + "'"
                    : "";

                // When the item could not be read, the summary names the item by its GUID in "D"
                // format instead of a path.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will execute workflow command{commandLabel} on '{targetPath ?? parsed.ItemId.ToString("D")}' in store '{parsed.Store}', language '{parsed.Language}', version {parsed.Version}. Workflow commands may trigger side effects such as auto-publish.",
                    RiskLevel = "medium"
                };
            }
            catch
            {
                // If anything else in the evaluation throws, approval is still required, with a
                // generic summary.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will execute a workflow command on an item. Workflow commands may trigger side effects such as auto-publish.",
                    RiskLevel = "medium"
                };
            }
        }
    }
}
