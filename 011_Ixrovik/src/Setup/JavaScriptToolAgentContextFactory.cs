/*
 * Builds and reads the key/value data that ties an agent's context to one JavaScript tool settings
 * item. BuildPersistedContext produces the small context stored with the agent: the settings
 * workspace, the tool id as current item, and two marker entries. BuildDynamicAdditionalData
 * produces a fuller snapshot of the tool's fields, a summary and a nested copy.
 * RemoveDynamicAdditionalData strips that snapshot again, so a refresh never mixes old and new
 * values. TryReadJavaScriptToolId recovers the id from either form, which lets callers tell a
 * tool-bound context from any other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Models;
using Ixrovik.Settings;

namespace Ixrovik.Setup
{
    internal static class JavaScriptToolAgentContextFactory
    {
        /// <summary>
        /// Keys deleted before a refresh. javaScriptToolEditor and javaScriptToolId are not listed,
        /// so the persisted link to the tool survives. The two root keys are listed even though
        /// nothing in this file writes them.
        /// </summary>
        private static readonly string[] DynamicAdditionalDataKeys =
        {
            "javaScriptToolName",
            "javaScriptToolDescription",
            "javaScriptToolPath",
            "javaScriptToolFunctionName",
            "javaScriptToolSchema",
            "javaScriptToolScript",
            "javaScriptToolApprovalScript",
            "javaScriptToolSummary",
            "javaScriptTool",
            "javaScriptToolsRootId",
            "javaScriptToolsRootPath",
            "javaScriptToolTemplateId"
        };

        public static AgentContextData BuildPersistedContext(AgentToolConfig tool)
        {
            if (tool == null) throw new ArgumentNullException(nameof(tool));

            // TryReadJavaScriptToolId reads only AdditionalData, so the id is stored there as well
            // as in CurrentItemId.
            return new AgentContextData
            {
                ActiveWorkspace = JavaScriptToolSettingsHelper.SettingsWorkspaceName,
                CurrentItemId = tool.Id.Value.ToString(),
                AdditionalData = new Dictionary<string, object>
                {
                    ["javaScriptToolEditor"] = true,
                    ["javaScriptToolId"] = tool.Id.Value.ToString()
                }
            };
        }

        public static Dictionary<string, object> BuildDynamicAdditionalData(AgentToolConfig tool, string path)
        {
            if (tool == null) throw new ArgumentNullException(nameof(tool));

            // Every string falls back to empty, so consumers never see null. The path falls back
            // to the tool key when no path is given, and both callers in this code pass the key.
            return new Dictionary<string, object>
            {
                ["javaScriptToolEditor"] = true,
                ["javaScriptToolId"] = tool.Id.Value.ToString(),
                ["javaScriptToolName"] = tool.Key ?? string.Empty,
                ["javaScriptToolDescription"] = tool.Description ?? string.Empty,
                ["javaScriptToolPath"] = path ?? tool.Key ?? string.Empty,
                ["javaScriptToolFunctionName"] = tool.FunctionName ?? string.Empty,
                ["javaScriptToolSchema"] = tool.SchemaJson ?? string.Empty,
                ["javaScriptToolScript"] = tool.Script ?? string.Empty,
                ["javaScriptToolApprovalScript"] = tool.ApprovalScript ?? string.Empty,
                ["javaScriptToolTemplateId"] = tool.TemplateId.ToString(),
                ["javaScriptToolSummary"] = BuildToolSummary(tool),
                ["javaScriptTool"] = BuildToolDto(tool, path)
            };
        }

        public static void RemoveDynamicAdditionalData(IDictionary<string, object> additionalData)
        {
            if (additionalData == null)
            {
                return;
            }

            foreach (var key in DynamicAdditionalDataKeys)
            {
                // The match ignores case, so an entry stored as "JAVASCRIPTTOOLNAME" is also
                // removed; only the first such match per listed key goes.
                var existingKey = additionalData.Keys.FirstOrDefault(k =>
                    string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                if (existingKey != null)
                {
                    additionalData.Remove(existingKey);
                }
            }
        }

        public static bool TryReadJavaScriptToolId(AgentContextData contextData, out Guid javaScriptToolId)
        {
            javaScriptToolId = Guid.Empty;
            var additionalData = contextData?.AdditionalData;
            if (additionalData == null)
            {
                return false;
            }

            // The first entry whose key equals javaScriptToolId, ignoring case, and whose value is
            // non-null decides the result; any later entry is never looked at.
            foreach (var item in additionalData)
            {
                if (!string.Equals(item.Key, "javaScriptToolId", StringComparison.OrdinalIgnoreCase) || item.Value == null)
                {
                    continue;
                }

                // A typed Guid is used as is, while any other value goes through its string form,
                // so both the persisted string and a Guid work; an empty Guid counts as no id.
                if (item.Value is Guid guidValue)
                {
                    javaScriptToolId = guidValue;
                    return javaScriptToolId != Guid.Empty;
                }

                // Example: the value "abc" fails to parse, so the method returns false with the
                // out value left as Guid.Empty.
                return Guid.TryParse(item.Value.ToString(), out javaScriptToolId) && javaScriptToolId != Guid.Empty;
            }

            return false;
        }

        /// <summary>
        /// Nested copy stored under javaScriptTool, with shorter key names and the same
        /// null-to-empty and path fallback as the flat entries.
        /// </summary>
        private static Dictionary<string, object> BuildToolDto(AgentToolConfig tool, string path)
        {
            return new Dictionary<string, object>
            {
                ["id"] = tool.Id.Value.ToString(),
                ["name"] = tool.Key ?? string.Empty,
                ["path"] = path ?? tool.Key ?? string.Empty,
                ["description"] = tool.Description ?? string.Empty,
                ["functionName"] = tool.FunctionName ?? string.Empty,
                ["schema"] = tool.SchemaJson ?? string.Empty,
                ["script"] = tool.Script ?? string.Empty,
                ["approvalScript"] = tool.ApprovalScript ?? string.Empty
            };
        }

        /// <summary>
        /// Gives flags and lengths instead of content. A description of two spaces yields
        /// hasDescription false but descriptionLength 2, and a null script yields scriptLength 0.
        /// </summary>
        private static Dictionary<string, object> BuildToolSummary(AgentToolConfig tool)
        {
            var description = tool.Description ?? string.Empty;
            var schema = tool.SchemaJson ?? string.Empty;
            var script = tool.Script ?? string.Empty;
            var approvalScript = tool.ApprovalScript ?? string.Empty;

            return new Dictionary<string, object>
            {
                ["hasDescription"] = !string.IsNullOrWhiteSpace(description),
                ["hasSchema"] = !string.IsNullOrWhiteSpace(schema),
                ["hasApprovalScript"] = !string.IsNullOrWhiteSpace(approvalScript),
                ["descriptionLength"] = description.Length,
                ["schemaLength"] = schema.Length,
                ["scriptLength"] = script.Length,
                ["approvalScriptLength"] = approvalScript.Length
            };
        }
    }
}
