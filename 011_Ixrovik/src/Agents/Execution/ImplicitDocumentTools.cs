using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Settings;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Decides which built-in document reader tools are available to an agent run.
    /// </summary>
    internal static class ImplicitDocumentTools
    {
        public const string ReadToolName = "read-agent-document";
        public const string GrepToolName = "grep-agent-document";
        public const string CreateFunctionName = "create-document";
        public const string UpdateFunctionName = "update-document";

        private static bool WritesDocuments(string functionName)
        {
            // Tool functions are matched on these names regardless of case.
            return string.Equals(functionName, CreateFunctionName, StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(functionName, UpdateFunctionName, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool UsesDocumentStore(
            AgentProfile profile,
            IReadOnlyDictionary<string, (string Function, AgentToolConfig Config)> tools)
        {
            // Upload enabled, or any tool that creates or updates documents, means the agent uses
            // the document store.
            if (profile?.EnableDocumentUpload == true)
                return true;

            return tools != null && tools.Values.Any(tool => WritesDocuments(tool.Function));
        }

        /// <summary>
        /// Resolves the exact tool surface for one request.
        /// A failing document probe is reported and does not stop the resolution.
        /// </summary>
        public static async Task<IReadOnlyList<string>> ResolveAsync(
            AgentProfile profile,
            IReadOnlyDictionary<string, (string Function, AgentToolConfig Config)> tools,
            Func<Task<bool>> hasDocuments,
            bool hasTaskAttachments,
            Action<Exception> onCheckFailed,
            Func<Task<bool>> hasWrittenDocuments = null)
        {
            var names = new List<string>(2);

            // Task attachments always make the search tool available.
            var grep = hasTaskAttachments;

            // An agent without a document store may still have written documents of its own;
            // once one exists, expose both the reader and the search tool.
            var written = false;
            // The written-documents probe runs only for agents without a document store; a failure
            // is reported and counts as none written.
            if (!UsesDocumentStore(profile, tools) && hasWrittenDocuments != null)
            {
                try { written = await hasWrittenDocuments(); }
                catch (Exception ex) { onCheckFailed?.Invoke(ex); }
            }

            if (written)
            {
                names.Add(ReadToolName);
                names.Add(GrepToolName);
                return names;
            }

            // A missing probe assumes documents exist; a failing probe leaves that assumption in
            // place while reporting the error.
            if (UsesDocumentStore(profile, tools))
            {
                var documents = true;
                if (hasDocuments != null)
                {
                    try { documents = await hasDocuments(); }
                    catch (Exception ex) { onCheckFailed?.Invoke(ex); }
                }

                if (documents)
                    names.Add(ReadToolName);

                // Having documents also enables search, on top of any task attachments.
                grep |= documents;
            }

            // Search can be offered without the reader when only task attachments exist.
            if (grep)
                names.Add(GrepToolName);

            return names;
        }

        public static Func<Task<bool>> HasDocuments(IAgentDocumentRepository documents, Agent agent)
        {
            if (documents == null || agent == null)
                return null;

            return () => documents.HasDocumentsForAgentAsync(agent.Id);
        }

        public static Func<Task<bool>> HasWrittenDocuments(IAgentDocumentRepository documents, Agent agent)
        {
            if (documents == null || agent == null)
                return null;

            return async () =>
            {
                // Metadata-only read: the rows are discarded and body text is never selected.
                var all = await documents.GetDocumentMetadataForAgentAsync(agent.Id) ?? new List<AgentDocument>();
                // Only documents owned by this agent whose source is the agent count as written.
                return all.Any(document => document.AgentId == agent.Id && AgentDocumentSources.IsAgent(document.Source));
            };
        }
    }
}
