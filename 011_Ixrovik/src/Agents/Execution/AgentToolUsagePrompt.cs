using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The Tool Usage guidance appended to an agent's instructions at the head of every
    /// execution. The guidance names the behaviors that make a request run to completion:
    /// every call to the same tool in one response, tool-built completion notices on
    /// background work, finishing a task within the turn that was asked.
    /// </summary>
    public static class AgentToolUsagePrompt
    {
        /// <summary>
        /// The directive that makes an agent carry out what a request asks rather than calling
        /// it complete when its first enabled step succeeds. Placed before the remaining
        /// guidance, because it is a behavioral stance rather than a detail about any one tool.
        /// Keep it tool-agnostic: it must read true for any tool the agent is enabled with.
        /// </summary>
        public const string FinishTheTask =
            "Carry out what the user asks completely within this turn: a goal (for example 'create a page about X from <source>') includes every step it takes - reading the source, creating, adding and filling in - so do all of them before you answer, then say what was done. Never end the turn at a first step or to ask whether to go on with work the user already asked for; ask only for a decision that is really the user's (information you cannot find, a destructive choice). A write that needs the user's approval is requested by calling its tool: the user approves it, and the turn goes on. Before you answer, compare what you did with what was asked: when part of it is not done yet, do that part now instead of reporting it as left over.";

        /// <summary>
        /// The directive that keeps a generating agent from widening a run it was asked to
        /// cap: a limit in the user's words ("at most three", "only this one", "stop after
        /// one attempt") is a hard constraint. Tool-agnostic, read with FinishTheTask like it.
        /// </summary>
        public const string ExplicitLimits =
            "Explicit limits in the user's words are hard constraints: an exact tool count, exact arguments, 'only' and stopping conditions. When the user explicitly names an available tool, call that exact named tool; never substitute a different tool with similar purpose. Never add an operation the task does not need or the user's limits exclude. If the user asks you to call a tool exactly once or to stop after it, issue only that requested tool call once; do not batch it with any other tool call, and after it succeeds finish without calling another tool.";

        /// <summary>
        /// Builds the Tool Usage instruction block. When <paramref name="includeLoadToolsHint"/>
        /// is set, the block says plainly that more tools exist, that search-tools discovers
        /// them and load-tools makes them callable, and that a dedicated tool is preferred over
        /// manual work with generic ones; <paramref name="onDemandToolGroups"/> then names the
        /// on-demand tool groups an agent's profile provisions (e.g. "Editing", "Content").
        /// </summary>
        public static string Build(bool includeLoadToolsHint, IReadOnlyList<string> onDemandToolGroups = null)
            => "Tool Usage: Only call tools that are explicitly available in the current run. Never invent or guess tool names. If a needed tool is unavailable, say so and choose the best available alternative."
               + (includeLoadToolsHint ? BuildLoadToolsHint(onDemandToolGroups) : string.Empty) + " " + FinishTheTask + " " + ExplicitLimits + " Only when the user actually requests several independent operations, issue them as multiple tool calls in a single response instead of one call per turn. When a creation tool accepts initial field values (e.g. create-item initialFields), populate them in the creation call instead of creating first and editing fields afterwards; a tool whose description says to set fields after it (add-component) takes none. For background work, prefer a tool's built-in completion notification over polling or a separate subscription. Follow its documented options and check that the result confirms a subscription. Once subscribed, report that work has started and end the turn; handle the outcome when notified. Use status checks for user requests or missing details, not repeated calls to wait. Never claim completion from a start acknowledgement.";

        /// <summary>
        /// Blank group names are dropped, and with none left the group sentence is left out
        /// altogether.
        /// </summary>
        private static string BuildLoadToolsHint(IReadOnlyList<string> onDemandToolGroups)
        {
            // A null list is treated as empty.
            var groups = (onDemandToolGroups ?? System.Array.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
            var groupList = groups.Any() ? " On-demand tool groups in this profile: " + string.Join(", ", groups) + "." : string.Empty;
            // The text names search-tools and load-tools literally; it reads true only while tools
            // with those names are served.
            return " More tools exist than are listed: discover them with search-tools (short keywords such as 'translate' or 'publish'), then make them callable with the load-tools tool using the exact returned names." + groupList + " Before carrying out a multi-step task by hand with generic item tools (for example translating, publishing, workflow or review changes), run search-tools for a dedicated tool first and prefer it when one exists.";
        }
    }
}
