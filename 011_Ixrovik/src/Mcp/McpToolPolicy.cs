using System;
using System.Collections.Generic;
using Ixrovik.Agents.Execution;

namespace Ixrovik.Mcp
{
    /// <summary>
    /// The function sets and rules the MCP surface is built from: which functions are denied to MCP clients,
    /// which count as reads, and what a run started from an MCP client may not do.
    /// </summary>
    public static class McpToolPolicy
    {
        /// <summary>
        /// Tools whose effect is a push to an open browser editor (suggestions, load requests, sidebar items,
        /// workspace switches); without a browser attached they have nothing to act on.
        /// </summary>
        public static readonly ISet<string> BrowserPushFunctions = Set(
            "graphql_set_suggestion", "load-item", "open-sidebar", "suggest-action", "switch-workspace");

        /// <summary>
        /// The agent-session and orchestration surface: agent helpers, skills, agents, memories and agent documents.
        /// </summary>
        public static readonly ISet<string> AgentSessionFunctions = Set(
            "load-skills", "load-tools", "search-tools", "switch-profile", "todo-write",
            "spawn-agent", "close-agent", "stop-agent", "schedule-wake-up", "subscribe-to-trigger", "unsubscribe-from-trigger",
            "update-agent-info", "report-to-parent", "send-prompt-to-agent",
            "load-memories", "memory-write", "read-agent-document", "grep-agent-document", "detach-document",
            "save-agent-document-to-media", "create-document", "update-document");

        /// <summary>
        /// Functions that reach outside the content stores or broaden what later runs may do: mail, outbound
        /// HTTP, local files, notifications, JavaScript execution, or standing allowances.
        /// </summary>
        public static readonly ISet<string> HostAndStandingRightsFunctions = Set(
            "add-items-allowance", "add-filesystem-allowance",
            "write-file", "read-file", "list-directory",
            "scrape-webpage", "send-email", "notify-user", "capture-url-screenshot",
            "execute-javascript",
            "create-agent-skill", "update-agent-skill", "create-agent-profile");

        /// <summary>
        /// Functions that start unattended background work when run (projects, tasks, issues, goals, QA checks,
        /// translation batches).
        /// </summary>
        public static readonly ISet<string> BackgroundWorkFunctions = Set(
            "assign-task", "apply-decision", "create-project", "create-subproject", "update-task", "create-task",
            "create-issue-tasks", "create-issues", "update-issues", "begin-qa-checks", "report-qa-checks", "abandon-qa-check",
            "create-goal", "create-subgoal", "update-goal", "update-subgoal",
            "update-project-status", "upsert-project-properties",
            "add-project-dependency", "remove-project-dependency", "add-task-dependency", "remove-task-dependency",
            "add-task-comment", "write-task-attachment",
            "batch-translate", "query-agent-status");

        /// <summary>
        /// Tools that expand the runtime tool selection; MCP runs keep the selection they were started with.
        /// </summary>
        public static readonly ISet<string> ToolExpandingFunctions = Set("load-tools", "search-tools", "switch-profile", "load-skills");

        /// <summary>
        /// Functions the server has verified carry no write effect. A function counts as a read only when it is
        /// both in this set and among the caller's read-only function names (see IsRead).
        /// </summary>
        public static readonly ISet<string> VerifiedReadFunctions = Set(
            "get-batch-status", "get-children", "get-comments", "get-component-personalization",
            "get-component-schema-with-placeholders", "get-descendants", "get-edit-history", "get-image-description", "get-insertoptions",
            "get-item-outgoing-links", "get-item-referrers", "get-items", "get-languages-and-versions", "get-page-content",
            "get-personalization-elements", "get-placeholders", "get-project-dependencies", "get-project-hierarchy-status",
            "get-project-tasks", "get-rendering-host-context", "get-reviews", "get-suggestions", "get-task-dependencies",
            "get-workflow-state", "list-goals", "list-issues", "list-qa-checks", "list-reviews", "search-content", "search-images",
            "validate-items", "grep-agent-document", "read-agent-document", "read-task-attachment", "load-memories",
            "capture-page-screenshot", "capture-page-dom");

        /// <summary>
        /// Functions the capture worker serves, so they can run without an open Ixrovik editor tab.
        /// </summary>
        public static readonly ISet<string> WorkerServedCaptureFunctions = Set("capture-page-screenshot", "capture-page-dom");

        /// <summary>
        /// Functions that hit the AI module (provider cost).
        /// </summary>
        public static readonly ISet<string> AiCostFunctions = Set(
            "generate-image", "edit-image", "get-image-description", "google-search", "search-content",
            "search-images", "convert-components");

        /// <summary>
        /// The refusal for capture tools that only an open editor can serve, or null for any other function.
        /// </summary>
        public static string BrowserOnlyCaptureRefusal(string functionName)
        {
            switch (functionName)
            {
                case "create-component-thumbnail":
                    return "The tool needs an open Ixrovik editor: a component thumbnail is taken and saved in the person's own editor, and the capture service only takes screenshots.";
                case "capture-ixrovik-ui-screenshot":
                    return "The tool captures the Ixrovik editor's own UI, which only an open editor tab has; a call without one cannot capture it.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether a function is a read: among the read-only function names and verified to carry no write effect.
        /// </summary>
        public static bool IsRead(string functionName, ISet<string> readOnlyFunctionNames)
        {
            // Both sets must agree: a caller listing a function as read-only cannot make it a read
            // unless it is also verified.
            return !string.IsNullOrEmpty(functionName)
                && readOnlyFunctionNames != null
                && readOnlyFunctionNames.Contains(functionName)
                && VerifiedReadFunctions.Contains(functionName);
        }

        /// <summary>
        /// Denial is checked first, so a denied function is never classed as read or write;
        /// anything allowed but not a verified read counts as a write.
        /// </summary>
        public static McpToolClass Classify(McpFunctionTraits traits, ISet<string> readOnlyFunctionNames, out string denialReason)
        {
            denialReason = GetDirectDenialReason(traits);
            if (denialReason != null)
            {
                return McpToolClass.Denied;
            }

            return IsRead(traits.FunctionName, readOnlyFunctionNames) ? McpToolClass.Read : McpToolClass.Write;
        }

        /// <summary>
        /// Why a function may not be called directly by an MCP client, or null when it may.
        /// </summary>
        public static string GetDirectDenialReason(McpFunctionTraits traits)
        {
            string name = traits.FunctionName ?? string.Empty;
            // A missing implementation is refused before any other rule is checked.
            if (traits.IsUnresolved || string.IsNullOrWhiteSpace(name))
            {
                return "The tool has no implementation.";
            }

            if (traits.IsOutboundMcp)
            {
                return "Tools that proxy other MCP servers are not exposed over MCP.";
            }

            // The named capture refusals come before the dialog rule, so these tools get their
            // specific reason.
            string captureRefusal = BrowserOnlyCaptureRefusal(name);
            if (captureRefusal != null)
            {
                return captureRefusal;
            }

            // A dialog tool the capture worker serves needs no editor and passes this rule.
            if (traits.IsDialog && !traits.ServedByCaptureWorker)
            {
                return "The tool needs an open Ixrovik editor to show a dialog.";
            }

            if (BrowserPushFunctions.Contains(name))
            {
                return "The tool only acts on an open Ixrovik editor.";
            }

            if (AgentSessionFunctions.Contains(name))
            {
                return "The tool acts on an agent session and is not available to MCP clients.";
            }

            if (ReachesHost(name))
            {
                return "The tool reaches outside the content stores or grants standing rights and is not available to MCP clients.";
            }

            // The declared trait, the fixed set, and the agent policy are each enough on their own
            // to deny.
            if (traits.DeclaresBackgroundWork || StartsBackgroundWork(name))
            {
                return "The tool starts background work and is not available to MCP clients yet.";
            }

            return null;
        }

        /// <summary>
        /// Why a function may not run inside a run started from an MCP client, or null when it may.
        /// </summary>
        public static string GetRunDenialReason(McpFunctionTraits traits, bool requireApprovalForWrites, bool isJavaScriptTool)
        {
            string name = traits.FunctionName ?? string.Empty;
            string captureRefusal = BrowserOnlyCaptureRefusal(name);
            if (captureRefusal != null)
            {
                return captureRefusal;
            }

            if (traits.IsDialog && !traits.ServedByCaptureWorker)
            {
                return "This run was started from an MCP client and has no browser attached, so the tool cannot show its dialog.";
            }

            if (BrowserPushFunctions.Contains(name))
            {
                return "This run was started from an MCP client and has no browser attached.";
            }

            // Only this subset of the agent-session set is refused inside runs; other members such
            // as close-agent fall through to the later rules.
            if (name == "spawn-agent" || name == "send-prompt-to-agent" || name == "report-to-parent"
                || name == "schedule-wake-up" || name == "subscribe-to-trigger" || name == "stop-agent")
            {
                return "Runs started from an MCP client cannot start, message or schedule agents.";
            }

            if (traits.DeclaresBackgroundWork || StartsBackgroundWork(name))
            {
                return "Runs started from an MCP client cannot start background work.";
            }

            if (ReachesHost(name))
            {
                return "Runs started from an MCP client cannot reach the host, the web or mail, or grant standing rights.";
            }

            // The selection-expanding tools are refused only inside runs; directly they are
            // already caught by the agent-session rule.
            if (ToolExpandingFunctions.Contains(name))
            {
                return "Runs started from an MCP client keep the tools they were started with.";
            }

            // JavaScript is barred only when writes need approval; ReachesHost already denies
            // execute-javascript by name, so this rule adds script tools under other names.
            if (requireApprovalForWrites && (isJavaScriptTool || name == "execute-javascript"))
            {
                return "JavaScript tools are not available when every write needs an approval.";
            }

            return null;
        }

        public static bool IsAiCost(string functionName)
        {
            return !string.IsNullOrEmpty(functionName) && AiCostFunctions.Contains(functionName);
        }

        private static bool ReachesHost(string name)
        {
            // A function counts as reaching the host if either the fixed list or its agent tool
            // policy says so; with no policy, only the list decides.
            return HostAndStandingRightsFunctions.Contains(name) || (AgentToolPolicies.Of(name)?.ReachesHost ?? false);
        }

        private static bool StartsBackgroundWork(string name)
        {
            return BackgroundWorkFunctions.Contains(name) || (AgentToolPolicies.Of(name)?.StartsBackgroundWork ?? false);
        }

        private static ISet<string> Set(params string[] names)
        {
            // Ordinal comparison makes every set case-sensitive, so a name in another case matches
            // no rule.
            return new HashSet<string>(names, StringComparer.Ordinal);
        }
    }
}
