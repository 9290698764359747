/*
 * Serves the agent tool that reports the approval workflow state of one exact content item version
 * and the commands offered there. The workflow helper parses the arguments into a coordinate, and
 * then the initiating subject and the other initiators are resolved; both must exist before
 * anything is read. Reading the item, checking read rights and fetching workflow info all run
 * inside an impersonation scope for the initiating subject, which ends however the block is left.
 * The result always carries the item's coordinates, and it gains workflow, state and command
 * fields only when workflow info is found.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Content;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Exposes a content item's current workflow state and the commands available to the calling user.
    /// </summary>
    public class GetWorkflowStateFunction : BaseAgentFunction
    {
        private readonly IContentExtensions _extensions;
        private readonly IContentSubjectResolver _subjects;
        private readonly IActingContextSwitcher _actingContext;

        /// <summary>
        /// The subject resolver and acting-context switcher are optional parameters. Each is passed
        /// to NativeAdapterAccess.Resolve together with a label naming the capability, and the
        /// stored field holds whatever that call returns.
        /// </summary>
        public GetWorkflowStateFunction(IContentExtensions extensions, ITraceLog traceLog,
            IContentSubjectResolver subjects = null, IActingContextSwitcher actingContext = null)
            : base(traceLog)
        {
            _extensions = extensions;
            _subjects = NativeAdapterAccess.Resolve(subjects, "Native account resolution");
            _actingContext = NativeAdapterAccess.Resolve(actingContext, "Native account impersonation");
        }

        public override string FunctionName => "get-workflow-state";

        public override string Description =>
            "Returns the content-approval workflow state and commands currently available to you for one exact item coordinate. Requires coordinateVersion 1, exact store, item GUID, language and positive version. This is item workflow, not Ixrovik project/task management.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// Every coordinate part is required. The descriptions tell the model that paths, language
        /// wildcards and latest-version selectors are inactive, so it must supply exact values.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
                {
                    {"coordinateVersion", new GptFunctionParameter{type = "integer", description = "Required coordinate contract marker. Must be 1."}},
                    {"store", new GptFunctionParameter{type = "string", description = "Required exact owning content store identity."}},
                    {"itemId", new GptFunctionParameter{type = "string", description = "Required exact non-empty item GUID; paths are inactive."}},
                    {"language", new GptFunctionParameter{type = "string", description = "Required exact item language/locale; wildcards are inactive."}},
                    {"version", new GptFunctionParameter{type = "integer", description = "Required exact positive version number; latest-version selectors are inactive."}}
                },
                required = new System.Collections.Generic.List<string>
                {
                    "coordinateVersion",
                    "store",
                    "itemId",
                    "language",
                    "version"
                }
            });
        }

        /// <summary>
        /// Not async: every outcome is wrapped with Task.FromResult. A null result is returned
        /// while the arguments are incomplete or blank.
        /// </summary>
        public override Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
            AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete || string.IsNullOrWhiteSpace(args)) return Task.FromResult<ToolCallResult>(null);
            // The read-argument parser produces either the coordinate or an error text, which is
            // returned as it stands.
            if (!WorkflowToolHelper.TryParseRead(args, out var coordinate, out var error))
                return Task.FromResult(new ToolCallResult { Error = error });

            try
            {
                var initiating = WorkflowToolHelper.ResolveInitiatingSubject(context, user, _subjects);
                // The other initiators are looked up only when an initiating subject exists. A
                // null from either lookup gives the same error, so the code past this point can
                // rely on both.
                var otherInitiators = initiating != null ? WorkflowToolHelper.OtherInitiatorsOf(context, user, _subjects) : null;
                if (initiating == null || otherInitiators == null)
                    return Task.FromResult(new ToolCallResult { Error = "No initiating user is available for this workflow request" });
                // Everything that reads content runs as the initiating subject. The using block
                // ends the impersonation on every exit, including the early returns inside it and
                // any exception.
                using (_actingContext.Impersonate(initiating))
                {
                    // ReadExact returns null when nothing exists at the coordinate. The permission
                    // check follows the read, and its refusal message also covers the not-found
                    // case.
                    var item = WorkflowToolHelper.ReadExact(coordinate);
                    if (item == null)
                        return Task.FromResult(new ToolCallResult { Error = "Item not found at the exact requested workflow coordinate" });
                    if (!WorkflowToolHelper.CanRead(initiating, otherInitiators, item))
                        return Task.FromResult(new ToolCallResult { Error = "Item not found at the exact requested workflow coordinate or access denied" });

                    // The result starts as a no-workflow answer with an empty command list, so
                    // even that response serializes a complete object with CoordinateVersion fixed
                    // to 1.
                    var result = new Ixrovik.Models.WorkflowStateResult
                    {
                        CoordinateVersion = 1,
                        Store = item.Store,
                        ItemId = item.Id,
                        Name = item.Name,
                        Path = item.Path,
                        Language = item.Language,
                        Version = item.Version,
                        HasWorkflow = false,
                        Commands = new System.Collections.Generic.List<Ixrovik.Models.WorkflowCommandInfo>()
                    };

                    // Workflow info is looked up with the other initiators and the acting-context
                    // switcher, and null means no workflow is assigned. The message for that case
                    // names the item by path, while the later one names it by name.
                    var info = WorkflowToolHelper.TryGetWorkflowInfo(_extensions, item, otherInitiators, _actingContext);
                    if (info == null)
                    {
                        return Task.FromResult(new ToolCallResult
                        {
                            Message = $"Item '{item.Path}' ({item.Language} v{item.Version}) has no workflow assigned.",
                            Json = JsonConvert.SerializeObject(result)
                        });
                    }

                    result.HasWorkflow = true;
                    result.WorkflowId = info.WorkflowId;
                    result.WorkflowName = info.WorkflowName;
                    result.StateId = info.StateId;
                    result.StateName = info.StateName;
                    result.IsFinalState = info.IsFinal;
                    // Commands pass through the helper's option conversion, and only their id and
                    // name are kept.
                    result.Commands = WorkflowToolHelper.ToOptions(info.Commands)
                        .Select(o => new Ixrovik.Models.WorkflowCommandInfo { Id = o.Id, Name = o.Name })
                        .ToList();

                    // For commands named Approve and Reject the list reads 'Approve', 'Reject',
                    // while an empty list prints (none).
                    var commandNames = result.Commands.Count > 0
                        ? string.Join(", ", result.Commands.Select(c => "'" + c.Name + "'"))
                        : "(none)";
                    var finalNote = result.IsFinalState ? " (a final state)" : "";

                    return Task.FromResult(new ToolCallResult
                    {
                        Message = $"Item '{item.Name}' ({item.Language} v{item.Version}) is in workflow '{result.WorkflowName}' state '{result.StateName}'{finalNote}. Available commands: {commandNames}",
                        Json = JsonConvert.SerializeObject(result)
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged through the trace log and returned as an error carrying
                // its message. This includes one raised by subject resolution before impersonation
                // starts.
                TraceLog.Error<GetWorkflowStateFunction>("Error getting workflow state", ex);
                return Task.FromResult(new ToolCallResult
                {
                    Error = $"Failed to get workflow state: {ex.Message}"
                });
            }
        }
    }
}
