/*
 * Decides which of a skill's contributed tool names a skill load grants, from a JSON request.
 * Contributed names are first de-duplicated ignoring case. InstructionsOnly grants nothing and may
 * not be combined with named tools, and a null or empty ToolNames grants everything. Otherwise
 * each requested name must match a contributed name, either directly or after
 * ModelToolNameHelper.Sanitize, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Ai.Functions;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Request for which functional tools a skill load should grant.
    /// A null or empty <see cref="ToolNames"/> list grants all tools contributed by the skill.
    /// <see cref="InstructionsOnly"/> means no functional tools.
    /// </summary>
    public sealed class SkillToolSelection
    {
        [JsonProperty("skillId")]
        public Guid SkillId { get; set; }

        [JsonProperty("toolNames")]
        public List<string> ToolNames { get; set; }

        [JsonProperty("instructionsOnly")]
        public bool InstructionsOnly { get; set; }

        public List<string> Select(IEnumerable<string> contributed)
        {
            var contributedList = contributed.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (InstructionsOnly)
            {
                if (ToolNames?.Count > 0)
                    throw new ArgumentException("instructionsOnly cannot be combined with toolNames.");
            }
            if (InstructionsOnly) return new List<string>();
            if (ToolNames == null || ToolNames.Count == 0) return contributedList;

            var selected = new List<string>();
            foreach (var name in ToolNames)
            {
                // SingleOrDefault throws InvalidOperationException when more than one contributed
                // name matches the same request, for instance one raw name and another whose
                // sanitized form equals it.
                var resolved = contributedList.SingleOrDefault(contributed =>
                    string.Equals(contributed, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ModelToolNameHelper.Sanitize(contributed), name, StringComparison.OrdinalIgnoreCase));
                if (resolved == null)
                    throw new ArgumentException("Tool is not contributed by this skill: " + name);
                selected.Add(resolved);
            }
            // The contributed spelling is returned, not the requested one, and a tool requested
            // twice appears once.
            return selected.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public sealed class ToolGrantSources
    {
        public bool ExplicitLoad { get; set; }
        public List<Guid> SkillIds { get; set; } = new List<Guid>();
    }
}
