using Ixrovik.Ai.Clients;
using Ixrovik.Agents.Execution;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Settings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Context object passed to agent tool executors, carrying the agent's edit
    /// session and associated metadata for a single function invocation.
    /// </summary>
    public class AgentFunctionCallContext : FunctionCallContext
    {
        /// <summary>
        /// Instantiates a new <see cref="AgentFunctionCallContext"/> for the given session.
        /// </summary>
        /// <param name="editSession">The edit session the agent is operating within.</param>
        public AgentFunctionCallContext(EditSession editSession)
        {
            Session = editSession;
        }

        /// <summary>
        /// Gets or sets the edit session the agent is operating within.
        /// </summary>
        public EditSession Session { get; set; }

        /// <summary>
        /// Gets or sets the full agent model associated with this call.
        /// </summary>
        public Agent Agent { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the executing agent run.
        /// </summary>
        public Guid? RunId { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the originating request that triggered this run.
        /// </summary>
        public Guid? RequestId { get; set; }

        /// <summary>
        /// Gets or sets the model the executing agent is configured to use.
        /// </summary>
        public string ExecutionModelId { get; set; }

        /// <summary>
        /// Gets or sets the deterministic mode resolved for the current run.
        /// </summary>
        public bool Deterministic { get; set; }

        /// <summary>
        /// Gets or sets the deterministic seed resolved for the current run.
        /// </summary>
        public int? Seed { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the user initiating the call, if known.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the tool configuration item backing the invoked tool, if any.
        /// </summary>
        public AgentToolConfig ToolItem { get; set; }

        /// <summary>
        /// Gets or sets the capability-level context for agent settings tools.
        /// </summary>
        public AgentSettingsCapability AgentSettingsCapability { get; set; }

        /// <summary>
        /// Gets or sets an arbitrary key/value bag shared across agent context providers.
        /// </summary>
        public Dictionary<string, object> AgentContextData { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Gets or sets the unified-edit JSON schema name used for this run, if any.
        /// </summary>
        public string SchemaName { get; set; }

        /// <summary>
        /// Gets or sets the resolved user name the agent should impersonate for content operations.
        /// </summary>
        public string ImpersonatedUserName { get; set; }

        /// <summary>
        /// Gets or sets the new components to be merged into the content schema after execution.
        /// </summary>
        public List<AddComponentOperation> NewComponents { get; set; }

        private string _mode = "supervised";

        /// <summary>
        /// Gets or sets the editing mode in which this agent run is operating.
        /// </summary>
        public string Mode
        {
            get => _mode;
            // Every assignment is normalized, so the Is...Mode checks compare against normalized
            // values only.
            set => _mode = AgentModes.Normalize(value);
        }

        /// <summary>
        /// Supervised evaluation is decided by AgentModes rather than an equality check, so it may
        /// hold for more than one mode.
        /// </summary>
        public bool IsSupervisedMode => AgentModes.UsesSupervisedEvaluation(Mode);

        /// <summary>
        /// True when Mode == "auto".
        /// </summary>
        public bool IsAutoMode => Mode == "auto";

        /// <summary>
        /// True when Mode == "autonomous".
        /// </summary>
        public bool IsAutonomousMode => Mode == "autonomous";

        /// <summary>
        /// True when Mode == "read-only".
        /// </summary>
        public bool IsReadOnlyMode => Mode == "read-only";

        /// <summary>
        /// The tool call currently executing, if any.
        /// </summary>
        public AgentToolCall CurrentToolCall { get; set; }

        /// <summary>
        /// Set when the user explicitly dismisses an interactive dialog.
        /// </summary>
        public bool InteractiveDialogDismissed { get; set; }

        /// <summary>
        /// Turn-scoped approval state of the live auto reviewer.
        /// </summary>
        public AutoLiveApproval LiveAutoApproval { get; set; }

        /// <summary>
        /// Gets or sets the list of field IDs the user has selected in the editor.
        /// </summary>
        public List<string> Selection { get; set; }

        /// <summary>
        /// Callback invoked by tools to emit a real-time message to the connected client
        /// during agent execution.
        /// </summary>
        public Func<AgentStreamMessage, Task> StreamMessageCallback { get; set; }

        /// <summary>
        /// When set, nested tools should execute calls through this resolver so
        /// JavaScript code can call other tools.
        /// </summary>
        public Func<FunctionCall, string, bool, AgentFunctionCallContext, Task<ToolCallResult>> ToolExecutor { get; set; }

        /// <summary>
        /// Gets or sets which tools are visible for this run, and which may be invoked.
        /// </summary>
        public IReadOnlyCollection<string> AvailableToolNames { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Tools currently executing up the JavaScript orchestration stack (outermost first),
        /// so nested tool calls can guard against recursive re-entry.
        /// </summary>
        public IReadOnlyCollection<string> JavaScriptToolCallStack { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The execution policy of the MCP client calling this tool, if any; <c>null</c> for
        /// non-MCP callers.
        /// </summary>
        public McpExecutionPolicy McpPolicy { get; set; }

        /// <summary>
        /// Creates a new <see cref="AgentFunctionCallContext"/> from an agent and optional mode string.
        /// </summary>
        /// <param name="agent">The agent model for this session.</param>
        /// <param name="mode">The editing mode string, e.g. <c>"supervised"</c> or <c>"auto"</c>.</param>
        /// <param name="streamMessageCallback">Optional per-agent callback for real-time client feedback.</param>
        /// <returns>A configured context instance.</returns>
        public static AgentFunctionCallContext Create(Agent agent, string mode, EditSession session, Func<AgentStreamMessage, Task> streamMessageCallback = null)
        {
            // A session counts as connected if it has a live transport, is inside a reconnect
            // grace window, or still has an outbound pump running.
            bool IsConnected(EditSession s) =>
                s != null && (s.HasActiveTransport || s.ReconnectGraceExpiresUtc.HasValue || s.OutboundPumpTask != null);

            if (agent == null) throw new ArgumentNullException(nameof(agent));

            var normalizedMode = AgentModes.Normalize(mode);

            // An MCP policy may override the requested mode, so the mode is settled before the
            // context is built.
            var mcpPolicy = McpExecutionPolicy.FromAgent(agent);
            if (mcpPolicy != null)
                normalizedMode = mcpPolicy.EffectiveMode(normalizedMode);

            // Use a disconnected placeholder owned by the agent whenever the session is
            // null or not actively connected.
            if (!IsConnected(session))
            {
                // The placeholder takes its session id and user from the agent and marks the user
                // as AI, so content operations are attributed to the agent.
                session = new EditSession
                {
                    SessionId = agent.SessionId,
                    User = new User
                    {
                        Name = agent.UserId,
                        FullName = agent.UserDisplayName,
                        Ai = true,
                        AgentId = agent.Id.ToString(),
                    }
                };
            }

            return new AgentFunctionCallContext(session)
            {
                Agent = agent,
                RunId = null,
                Mode = normalizedMode,
                StreamMessageCallback = streamMessageCallback,
                McpPolicy = mcpPolicy,
            };
        }

        /// <summary>
        /// Creates a context for a run using request/profile execution settings while preserving
        /// the existing session, agent, mode, stream callback, and request identity.
        /// </summary>
        public static AgentFunctionCallContext CreateForRun(
            Agent agent,
            AgentProfile profile,
            AgentExecutionContext context,
            EditSession session,
            Func<AgentStreamMessage, Task> streamMessageCallback = null)
        {
            // Profile is required because the impersonated user name is read from it; a null agent
            // is rejected later by Create.
            if (profile == null) throw new ArgumentNullException(nameof(profile));

            // A non-blank mode on the execution context wins over the agent's stored mode.
            var mode = !string.IsNullOrWhiteSpace(context?.Mode) ? context.Mode : agent?.Mode;
            var result = Create(agent, mode, session, streamMessageCallback);
            // An empty run id is stored as null, so a null check on RunId also covers Guid.Empty.
            result.RunId = context?.RunId == Guid.Empty ? null : context?.RunId;
            result.UserId = context?.UserId;
            result.AgentSettingsCapability = context?.AgentSettingsCapability;
            result.RequestId = context?.RequestId;
            result.ExecutionModelId = context?.ModelId;
            result.Deterministic = context?.Deterministic ?? false;
            result.Seed = context?.Seed;
            result.ImpersonatedUserName = profile.GetImpersonatedUserName();

            return result;
        }

        /// <summary>
        /// Overload without an <see cref="EditSession"/>; uses a disconnected placeholder.
        /// </summary>
        public static AgentFunctionCallContext Create(Agent agent, string mode, Func<AgentStreamMessage, Task> streamMessageCallback = null)
        {
            return Create(agent, mode, null, streamMessageCallback);
        }

        /// <summary>
        /// Creates a new <see cref="AgentFunctionCallContext"/> for a nested tool invocation
        /// that inherits all state from this context.
        /// </summary>
        /// <returns>A new context instance that shares state with <see langword="this"/>.</returns>
        public AgentFunctionCallContext CreateNestedToolContext()
        {
            // Collections and the context data dictionary are shared by reference, so changes made
            // by nested tools are visible to the parent. InteractiveDialogDismissed,
            // CurrentToolCall and LiveAutoApproval are not copied and start at their defaults.
            return new AgentFunctionCallContext(this.Session)
            {
                Agent = this.Agent,
                RunId = this.RunId,
                RequestId = this.RequestId,
                ExecutionModelId = this.ExecutionModelId,
                Deterministic = this.Deterministic,
                Seed = this.Seed,
                UserId = this.UserId,
                ToolItem = this.ToolItem,
                AgentSettingsCapability = this.AgentSettingsCapability,
                AgentContextData = this.AgentContextData,
                SchemaName = this.SchemaName,
                ImpersonatedUserName = this.ImpersonatedUserName,
                NewComponents = this.NewComponents,
                Mode = this.Mode,
                Selection = this.Selection,
                StreamMessageCallback = this.StreamMessageCallback,
                ToolExecutor = this.ToolExecutor,
                AvailableToolNames = this.AvailableToolNames,
                JavaScriptToolCallStack = this.JavaScriptToolCallStack,
                ToolCalls = this.ToolCalls,
                McpPolicy = this.McpPolicy,
            };
        }
    }
}
