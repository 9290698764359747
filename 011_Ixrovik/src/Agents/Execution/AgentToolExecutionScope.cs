using System;
using System.Threading;
using Ixrovik.Users;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The agent run that called the current tool. Tool execution records work attributed
    /// to this identity, and receipt creation can then use a closed consequence without
    /// granting unrelated work that happens to share the tool name.
    /// </summary>
    public sealed class ToolExecutionScope
    {
        /// <summary>
        /// Every field is optional and mutable; it holds whatever the caller fills in before Enter.
        /// </summary>
        public Guid? AgentId { get; set; }
        public Guid? RunId { get; set; }
        public Guid? RequestId { get; set; }
        public string ToolCallId { get; set; }
        public string ToolName { get; set; }

        /// <summary>
        /// The signed-in identity this tool acts as: the agent's own account in the game,
        /// the caller's account on the connector. Content mutations record it — through
        /// the defaulting operations — as the user they are attributed to and whose
        /// grants gate them.
        /// </summary>
        public string UserId { get; set; }
    }

    public static class AgentToolExecutionScope
    {
        /// <summary>
        /// AsyncLocal carries the scope along the awaits of one logical call, so concurrent tool
        /// calls do not see each other's scope.
        /// </summary>
        private static readonly AsyncLocal<ToolExecutionScope> Slot = new AsyncLocal<ToolExecutionScope>();

        public static ToolExecutionScope Current => Slot.Value;

        /// <summary>
        /// Raised when a tool's scope ends, while the ended scope is still installed —
        /// content work a tool left in progress is still attributed to it until the
        /// subscribers return. The previous scope is restored afterwards.
        /// </summary>
        public static event Action<ToolExecutionScope> Completed;

        /// <summary>
        /// Scopes nest. Each Enter saves the outer scope and its disposer puts it back, so disposal
        /// must happen in reverse order of entry.
        /// </summary>
        public static IDisposable Enter(ToolExecutionScope scope)
        {
            var previous = Slot.Value;
            Slot.Value = scope;
            // An AgentCallScope is opened alongside and closed in the same disposer, so both end
            // together.
            return new Restore(previous, scope, new AgentCallScope());
        }

        private sealed class Restore : IDisposable
        {
            private readonly ToolExecutionScope previous;
            private readonly ToolExecutionScope scope;
            private readonly IDisposable agentCall;
            private bool disposed;

            public Restore(ToolExecutionScope previous, ToolExecutionScope scope, IDisposable agentCall)
            {
                this.previous = previous;
                this.scope = scope;
                this.agentCall = agentCall;
            }

            public void Dispose()
            {
                // A second Dispose does nothing, so Completed fires once and the slot is restored
                // once.
                if (disposed)
                    return;
                disposed = true;
                try
                {
                    // Subscribers run while the ending scope is still Current. If one throws,
                    // finally still restores the slot and closes the call scope, and then the
                    // exception propagates.
                    Completed?.Invoke(scope);
                }
                finally
                {
                    Slot.Value = previous;
                    agentCall.Dispose();
                }
            }
        }
    }
}
