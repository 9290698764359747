/*
 * Turns a Sitecore item for a JavaScript tool into agent context data. BuildPersistedContext gives
 * the small form that is kept: a settings workspace, the item as the current item, and two
 * metadata flags. BuildDynamicAdditionalData gives the full form, with the item's fields, a DTO of
 * the tool, a summary of field sizes and the location of the scripts folder.
 * RemoveDynamicAdditionalData removes that extra data again and leaves only the two persisted
 * keys. TryReadJavaScriptToolId reads the tool id back from any context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Models;
using Sitecore.Data.Items;

namespace Ixrovik.Setup
{
    internal static class JavaScriptToolAgentContextFactory
    {
        /// <summary>
        /// These are the keys that BuildDynamicAdditionalData adds beyond the persisted pair.
        /// "javaScriptToolEditor" and "javaScriptToolId" are not listed, so removal leaves those
        /// two behind.
        /// </summary>
        private static readonly string[] DynamicAdditionalDataKeys = new[]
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

        /// <summary>
        /// The item's GUID appears twice, as CurrentItemId and under "javaScriptToolId".
        /// TryReadJavaScriptToolId reads only the copy in AdditionalData.
        /// </summary>
        public static AgentContextData BuildPersistedContext(Item toolItem)
        {
            if (toolItem == null)
            {
                throw new ArgumentNullException(nameof(toolItem));
            }

            return new AgentContextData
            {
                ActiveWorkspace = "settings",
                CurrentItemId = toolItem.ID.Guid.ToString(),
                Items = new List<AgentItemDescriptor>
                {
                    new AgentItemDescriptor(toolItem)
                },
                AdditionalData = new Dictionary<string, object>
                {
                    ["javaScriptToolEditor"] = true,
                    ["javaScriptToolId"] = toolItem.ID.Guid.ToString()
                }
            };
        }

        /// <summary>
        /// A null scriptsFolder is allowed, and then the root id and root path values are null.
        /// Each missing text field becomes an empty string, so readers of the string values never
        /// see null for those fields.
        /// </summary>
        public static Dictionary<string, object> BuildDynamicAdditionalData(Item toolItem, Item scriptsFolder)
        {
            if (toolItem == null)
            {
                throw new ArgumentNullException(nameof(toolItem));
            }

            return new Dictionary<string, object>
            {
                ["javaScriptToolEditor"] = true,
                ["javaScriptToolId"] = toolItem.ID.Guid.ToString(),
                ["javaScriptToolName"] = toolItem.Name,
                ["javaScriptToolDescription"] = toolItem["Description"] ?? string.Empty,
                ["javaScriptToolPath"] = toolItem.Paths.FullPath,
                ["javaScriptToolFunctionName"] = toolItem["Function Name"] ?? string.Empty,
                ["javaScriptToolSchema"] = toolItem["Schema"] ?? string.Empty,
                ["javaScriptToolScript"] = toolItem["Script"] ?? string.Empty,
                ["javaScriptToolApprovalScript"] = toolItem["Approval Script"] ?? string.Empty,
                ["javaScriptToolsRootId"] = scriptsFolder?.ID.Guid.ToString(),
                ["javaScriptToolsRootPath"] = scriptsFolder?.Paths.FullPath,
                ["javaScriptToolTemplateId"] = JavaScriptToolSettingsHelper.JavaScriptToolTemplateId.Guid.ToString(),
                ["javaScriptToolSummary"] = BuildToolSummary(toolItem),
                ["javaScriptTool"] = BuildToolDto(toolItem)
            };
        }

        /// <summary>
        /// Keys are matched case-insensitively, so "JavaScriptToolName" is removed just as
        /// "javaScriptToolName" is. At most one matching key is removed per listed name. A null
        /// dictionary is ignored.
        /// </summary>
        public static void RemoveDynamicAdditionalData(IDictionary<string, object> additionalData)
        {
            if (additionalData == null)
            {
                return;
            }

            foreach (var key in DynamicAdditionalDataKeys)
            {
                // The exact stored key is looked up first because Remove on an ordinary dictionary
                // compares keys with that dictionary's own comparer. That comparer may be
                // case-sensitive.
                var actualKey = additionalData.Keys.FirstOrDefault(existingKey =>
                    string.Equals(existingKey, key, StringComparison.OrdinalIgnoreCase));
                if (actualKey != null)
                {
                    additionalData.Remove(actualKey);
                }
            }
        }

        /// <summary>
        /// This scans for the first key that equals "javaScriptToolId" in any casing and has a
        /// non-null value, then stops there. If that value is "abc", the method returns false and
        /// does not look for another matching key. A Guid.Empty value also counts as absent.
        /// </summary>
        public static bool TryReadJavaScriptToolId(AgentContextData contextData, out Guid javaScriptToolId)
        {
            javaScriptToolId = Guid.Empty;
            var metadata = contextData?.AdditionalData;
            if (metadata == null)
            {
                return false;
            }

            foreach (var pair in metadata)
            {
                if (!string.Equals(pair.Key, "javaScriptToolId", StringComparison.OrdinalIgnoreCase) || pair.Value == null)
                {
                    continue;
                }

                if (pair.Value is Guid guidValue)
                {
                    javaScriptToolId = guidValue;
                    return javaScriptToolId != Guid.Empty;
                }

                // Values that are not a Guid are parsed from their ToString() form. A parse
                // failure leaves the out value as Guid.Empty and returns false.
                return Guid.TryParse(pair.Value.ToString(), out javaScriptToolId) && javaScriptToolId != Guid.Empty;
            }

            return false;
        }

        /// <summary>
        /// The keys here use camelCase. The text fields hold the same values as the
        /// "javaScriptTool…" entries in the dynamic data.
        /// </summary>
        private static Dictionary<string, object> BuildToolDto(Item toolItem)
        {
            return new Dictionary<string, object>
            {
                ["id"] = toolItem.ID.Guid.ToString(),
                ["name"] = toolItem.Name,
                ["path"] = toolItem.Paths.FullPath,
                ["description"] = toolItem["Description"] ?? string.Empty,
                ["functionName"] = toolItem["Function Name"] ?? string.Empty,
                ["schema"] = toolItem["Schema"] ?? string.Empty,
                ["script"] = toolItem["Script"] ?? string.Empty,
                ["approvalScript"] = toolItem["Approval Script"] ?? string.Empty
            };
        }

        /// <summary>
        /// Whitespace counts toward the length but not toward the has-flags. A description of two
        /// spaces gives hasDescription false and descriptionLength 2. The script gets only a length
        /// and no has-flag.
        /// </summary>
        private static Dictionary<string, object> BuildToolSummary(Item toolItem)
        {
            var description = toolItem["Description"] ?? string.Empty;
            var schema = toolItem["Schema"] ?? string.Empty;
            var script = toolItem["Script"] ?? string.Empty;
            var approvalScript = toolItem["Approval Script"] ?? string.Empty;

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
