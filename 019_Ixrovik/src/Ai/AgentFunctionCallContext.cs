using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Config;
using Ixrovik.Models;
using Ixrovik.Exceptions;
using Ixrovik.Ai.AgentTools;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Providers;
using Ixrovik.Operations;
using Ixrovik.Sitecore.Operations;
using Sitecore.Data;
using Ixrovik.Ai.Metrics;
using System.Linq;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Context handed to agent tool calls, carrying the session, agent, run id and execution mode.
    /// </summary>
    public class AgentFunctionCallContext : FunctionCallContext
    {
        public EditSession Session { get; set; }

        /// <summary>
        /// Never null by default. Nested contexts share this same dictionary instance, so writes
        /// made in a nested call are visible to the parent.
        /// </summary>
        public Dictionary<string, object> AgentContextData { get; set; } = new Dictionary<string, object>();

        public Agent Agent { get; set; }

        /// <summary>The run this context belongs to; null when called outside of a run.</summary>
        public Guid? RunId { get; set; }

        public Sitecore.Data.Items.Item ToolItem { get; set; }

        public string SchemaName { get; set; }

        public string ImpersonatedUserName { get; set; }

        public List<AddComponentOperation> NewComponents { get; set; }

        /// <summary>
        /// Compared case-insensitively below. A null or unrecognized value makes both
        /// IsSupervisedMode and IsAutonomousMode false.
        /// </summary>
        public string Mode { get; set; } = "supervised";

        public bool IsSupervisedMode => Mode?.Equals("supervised", StringComparison.InvariantCultureIgnoreCase) ?? false;

        public bool IsAutonomousMode => Mode?.Equals("autonomous", StringComparison.InvariantCultureIgnoreCase) ?? false;

        /// <summary>
        /// Defaults to empty so callers can enumerate without a null check.
        /// </summary>
        public IReadOnlyCollection<string> AvailableToolNames { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Ordered tool call stack for nested JavaScript tool execution.
        /// A tool schema name may appear at most once in the stack.
        /// </summary>
        public IReadOnlyCollection<string> JavaScriptToolCallStack { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The current tool call being executed.
        /// Used to access ToolCallMetrics for accurate model attribution.
        /// </summary>
        public AgentToolCall CurrentToolCall { get; set; }

        public List<string> Selection { get; set; }

        public Func<AgentStreamMessage, Task> StreamMessageCallback { get; set; }

        public Func<FunctionCall, string, bool, AgentFunctionCallContext, Task<ToolCallResult>> ToolExecutor { get; set; }

        /// <summary>
        /// The session is stored as given and may be null; only the static Create methods
        /// substitute a synthetic one.
        /// </summary>
        public AgentFunctionCallContext(EditSession editSession)
        {
            Session = editSession;
        }

        /// <summary>
        /// Creates a new AgentFunctionCallContext from an Agent.
        /// </summary>
        /// <param name="agent">The agent to create the context from.</param>
        /// <param name="mode">The execution mode ("supervised" or "autonomous").</param>
        /// <param name="session">The edit session to use.</param>
        /// <param name="streamMessageCallback">Optional callback for streaming messages.</param>
        /// <returns>A new AgentFunctionCallContext instance.</returns>
        public static AgentFunctionCallContext Create(
            Agent agent,
            string mode,
            EditSession session,
            Func<AgentStreamMessage, Task> streamMessageCallback = null)
        {
            // The agent is required because the synthetic session is built from its SessionId and
            // user fields.
            if (agent == null) throw new ArgumentNullException(nameof(agent));

            // Null, empty or whitespace becomes "supervised". Any other value is kept as given,
            // even if it matches neither known mode.
            var effectiveMode = string.IsNullOrWhiteSpace(mode) ? "supervised" : mode;

            // When the session is missing or fully closed (no socket and no grace/pump),
            // fall back to a synthetic session so agent tool calls can still run (e.g. overnight autonomous work).
            if (!IsSessionUsable(session))
            {
                // The synthetic user takes its name and display name from the agent and is flagged
                // Ai with the agent's id.
                session = new EditSession
                {
                    SessionId = agent.SessionId,
                    User = new User
                    {
                        Name = agent.UserId,
                        FullName = agent.UserDisplayName,
                        Ai = true,
                        AgentId = agent.Id.ToString()
                    }
                };
            }

            // RunId starts null here; the run-aware overloads set it afterwards.
            return new AgentFunctionCallContext(session)
            {
                Agent = agent,
                RunId = null,
                Mode = effectiveMode,
                StreamMessageCallback = streamMessageCallback
            };
        }

        /// <summary>
        /// Creates a new <see cref="AgentFunctionCallContext"/> from an <see cref="Agent"/> plus an explicit <see cref="AgentExecutionContext"/>.
        /// </summary>
        /// <remarks>
        /// Mode resolution order: <c>context.Mode</c> (explicit) &gt; <c>agent.Mode</c> (persisted) &gt; "supervised" (default).
        /// No session is passed, so the synthetic-session fallback in
        /// <see cref="Create(Agent, string, EditSession, Func{AgentStreamMessage, Task})"/>
        /// kicks in. The <c>context.RunId</c> is attached before the context is returned.
        /// </remarks>
        public static AgentFunctionCallContext Create(
            Agent agent,
            AgentExecutionContext context,
            Func<AgentStreamMessage, Task> streamMessageCallback = null)
        {
            // Pick the effective mode by priority: explicit context.Mode > agent.Mode > default.
            var effectiveMode = context?.Mode ?? agent?.Mode;

            // Resolve the synthetic session via the existing Create path, which
            // builds a fake EditSession when session is null/closed.
            var newContext = Create(agent, effectiveMode, session: null, streamMessageCallback);

            // Attach RunId from the caller's context so telemetry can be
            // correlated to the same run that's flowing through other layers.
            newContext.RunId = context?.RunId == Guid.Empty ? null : context?.RunId;

            return newContext;
        }

        /// <inheritdoc cref="Create(Agent, AgentExecutionContext, Func{AgentStreamMessage, Task})"/>
        /// <remarks>
        /// Overload that accepts an explicit <paramref name="session"/>. Used by callers that
        /// already have a real (or bridged) <see cref="EditSession"/> in hand.
        /// </remarks>
        public static AgentFunctionCallContext Create(
            Agent agent,
            AgentExecutionContext context,
            EditSession session,
            Func<AgentStreamMessage, Task> streamMessageCallback = null)
        {
            // Same mode resolution as the overload without a session. The given session is kept if
            // usable, otherwise the synthetic one replaces it.
            var effectiveMode = context?.Mode ?? agent?.Mode;
            var newContext = Create(agent, effectiveMode, session, streamMessageCallback);
            // Guid.Empty is normalized to null, so a run id is either real or absent.
            newContext.RunId = context?.RunId == Guid.Empty ? null : context?.RunId;
            return newContext;
        }

        /// <summary>
        /// Creates a new AgentFunctionCallContext from explicit parameters.
        /// </summary>
        /// <param name="agent">The agent associated with this context.</param>
        /// <param name="mode">The execution mode ("supervised" or "autonomous").</param>
        /// <param name="streamMessageCallback">Optional callback for streaming messages.</param>
        /// <returns>A new AgentFunctionCallContext instance.</returns>
        public static AgentFunctionCallContext Create(
            Agent agent,
            string mode,
            Func<AgentStreamMessage, Task> streamMessageCallback = null)
        {
            // Passing a null session means the result always carries the synthetic session.
            return Create(agent, mode, null, streamMessageCallback);
        }

        /// <summary>
        /// Creates a new context for nested tool calls within JavaScript tool execution.
        /// Copies all relevant properties from this context.
        /// </summary>
        public AgentFunctionCallContext CreateNestedToolContext()
        {
            // Shallow copy: collections and callbacks are shared by reference. The call stack is
            // passed on unchanged, and CurrentToolCall is not copied, so it starts null in the
            // nested context.
            return new AgentFunctionCallContext(Session)
            {
                Agent = Agent,
                RunId = RunId,
                ToolItem = ToolItem,
                AgentContextData = AgentContextData,
                SchemaName = SchemaName,
                ImpersonatedUserName = ImpersonatedUserName,
                NewComponents = NewComponents,
                Mode = Mode,
                Selection = Selection,
                StreamMessageCallback = StreamMessageCallback,
                ToolExecutor = ToolExecutor,
                AvailableToolNames = AvailableToolNames,
                JavaScriptToolCallStack = JavaScriptToolCallStack,
                ToolCalls = ToolCalls
            };
        }

        /// <summary>
        /// Checks whether an edit session is non-null and usable for the agent. Returns false when there is no session object
        /// or the session has no open socket, no reconnect grace period and no outbound pump.
        /// </summary>
        internal static bool IsSessionUsable(EditSession s)
        {
            if (s == null)
                return false;
            // Any one of the three is enough, so a session with a closed socket still counts while
            // it is in its reconnect grace period or has an outbound pump.
            return s.HasOpenSocket || s.ReconnectGraceExpiresUtc.HasValue || s.OutboundPumpTask != null;
        }
    }
}
