using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Settings;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Shared boilerplate for governed agent-settings authoring tools: subservice lookup,
    /// the admin authority context built from the run's operation-scoped capability,
    /// uniform result translation, and tool-name resolution that reports unknown names.
    /// </summary>
    public abstract class AgentSettingsManagementFunctionBase : BaseAgentFunction
    {
        private readonly IServiceProvider _services;

        protected AgentSettingsManagementFunctionBase(ITraceLog traceLog, IServiceProvider services)
            : base(traceLog)
        {
            _services = services;
        }

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Every authoring call is a mutation, so autonomous runs need approval.
        /// </summary>
        public override bool RequiresApprovalInAutonomousMode => true;

        protected IAgentSettingsDocumentService ResolveService() =>
            _services?.GetService(typeof(IAgentSettingsDocumentService)) as IAgentSettingsDocumentService;

        protected IAgentToolStore ResolveToolStore() =>
            _services?.GetService(typeof(IAgentToolStore)) as IAgentToolStore;

        protected T Resolve<T>() where T : class =>
            _services?.GetService(typeof(T)) as T;

        /// <summary>
        /// The capability is operation-scoped: the context carries the run whose
        /// capability the call presented. A run without a capability or without a
        /// run id is unauthorized.
        /// </summary>
        protected static AgentSettingsAuthorizationContext AuthorizationFor(
            AgentFunctionCallContext context,
            out string error)
        {
            error = null;

            // Both a capability and a non-empty run id are required; either missing refuses the
            // call with null and an error.
            if (context?.AgentSettingsCapability == null ||
                context.RunId == null || context.RunId.Value == Guid.Empty)
            {
                error = "This run is not authorized to manage agent settings: no operation-scoped capability " +
                    "was issued (the accepting user must be an administrator and the run must have been " +
                    "started through the editor).";
                return null;
            }

            return AgentSettingsAuthorizationContext.ForCapability(context.RunId.Value, context.AgentSettingsCapability);
        }

        protected static ToolCallResult FromOperationError(AgentSettingsOperationException exception)
        {
            // Field errors are appended as "path: message" pairs after the code, message and any
            // non-blank detail.
            var fieldErrors = exception.FieldErrors == null || exception.FieldErrors.Count == 0
                ? string.Empty
                : " " + string.Join(" ", exception.FieldErrors.Select(fieldError => $"{fieldError.Path}: {fieldError.Message}"));
            var detail = exception.Detail is string d && !string.IsNullOrWhiteSpace(d)
                ? $" ({d})"
                : string.Empty;

            return new ToolCallResult
            {
                Error = $"{exception.Code}: {exception.Message}{detail}{fieldErrors}"
            };
        }

        /// <summary>
        /// Resolves tool names (and tolerates function-name spellings) against the tool
        /// configs, returning the ids of the known tools and listing the unknown names.
        /// </summary>
        protected List<Guid> ResolveToolIds(IEnumerable<string> toolNames, out List<string> unknown)
        {
            unknown = new List<string>();
            // Names are trimmed and de-duplicated case-insensitively before lookup, so "Foo" and "
            // foo" are looked up once.
            var requested = (toolNames ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (requested.Count == 0)
                return new List<Guid>();

            // Without a tool store every requested name is reported unknown.
            var tools = ResolveToolStore()?.GetAll() ?? new List<AgentToolConfig>();
            var ids = new List<Guid>();

            foreach (var name in requested)
            {
                // A name matches either the function name or the key, ignoring case; the first
                // config to match wins.
                var tool = tools.FirstOrDefault(candidate =>
                    string.Equals(candidate.FunctionName?.Trim(), name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.Key?.Trim(), name, StringComparison.OrdinalIgnoreCase));

                if (tool == null)
                    unknown.Add(name);
                else
                    ids.Add(tool.Id.Value);
            }

            // Two names for the same tool yield a single id.
            return ids.Distinct().ToList();
        }
    }
}
