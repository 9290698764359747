/*
 * Gives the skill authoring tools a shared result shape and helpers for their scope parameters.
 * ToResult maps a skill document to the JSON result the tools return. SkillScopeParameters builds
 * array-of-string parameter schemas and folds a list of values into one newline-joined text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Settings;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions
{
    /// <summary>Shared binding and result rendering for the user-agent skill authoring tools.</summary>
    public abstract class AgentSkillManagementFunctionBase : AgentSettingsManagementFunctionBase
    {
        protected AgentSkillManagementFunctionBase(ITraceLog traceLog, IServiceProvider services) : base(traceLog, services)
        {
        }

        /// <summary>
        /// The id is written in "D" form (hyphenated, no braces) and the origin in lower case; a
        /// null unknown-tools list becomes empty, so the result always carries an array.
        /// </summary>
        protected static SkillResult ToResult(AgentSkillDocumentDto document, List<string> unknownTools) => new()
        {
            Id = document.Id.ToString("D"),
            Key = document.Key,
            Origin = document.Origin.ToString().ToLowerInvariant(),
            HasOverride = document.HasOverride,
            Disabled = document.Disabled,
            UnknownTools = unknownTools ?? new List<string>()
        };

        [PreserveNames]
        protected class SkillResult
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("key")] public string Key { get; set; }
            [JsonProperty("origin")] public string Origin { get; set; }
            [JsonProperty("hasOverride")] public bool HasOverride { get; set; }
            [JsonProperty("disabled")] public bool Disabled { get; set; }
            [JsonProperty("unknownTools")] public List<string> UnknownTools { get; set; } = new();
        }
    }

    internal static class SkillScopeParameters
    {
        public static GptFunctionParameter Providers(string description) => new()
        {
            type = "array",
            description = description,
            items = new ArrayItems { type = "string" },
        };

        /// <summary>
        /// The allowed values are the member names of ContentCapability, so the schema follows that
        /// enum as it stands.
        /// </summary>
        public static GptFunctionParameter Capabilities(string description) => new()
        {
            type = "array",
            description = description,
            items = new ArrayItems { type = "string", Enum = Enum.GetNames(typeof(ContentCapability)).ToList() },
        };

        public static string Raw(List<string> values)
        {
            // Each value is trimmed and empty ones dropped; duplicates are removed ignoring case,
            // keeping the first spelling, so [" a", "A", "", "b"] becomes "a\nb".
            var normalized = (values ?? new List<string>()).Select(value => (value ?? string.Empty).Trim())
                .Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A null or all-blank list yields null rather than an empty string.
            return normalized.Count == 0 ? null : string.Join("\n", normalized);
        }
    }
}
