using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Helpers for handling the skill ids assigned to agents.
    /// </summary>
    public static class AgentSkillResolver
    {
        /// <summary>
        /// Returns a distinct list of skill ids, in the order they were provided, with empty guids removed.
        /// </summary>
        public static List<Guid> NormalizeAssignedSkillIds(IEnumerable<Guid> assignedSkillIds)
        {
            // A null sequence yields an empty list rather than throwing. Distinct keeps the first
            // occurrence, so the input order is preserved.
            return (assignedSkillIds ?? Enumerable.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Strips any client-supplied 'skillIds' entries out of an additionalData dictionary.
        /// Case-insensitive on the key name.
        /// </summary>
        public static void RemoveClientSkillKeys(IDictionary<string, object> additionalData)
        {
            if (additionalData == null || additionalData.Count == 0) return;

            // The keys are copied into a list before removing any, because removing entries while
            // enumerating the dictionary's own key collection would throw.
            var keysToRemove = additionalData.Keys
                .Where(k => k != null && k.Equals("skillIds", StringComparison.InvariantCultureIgnoreCase))
                .ToList();

            foreach (var key in keysToRemove)
            {
                additionalData.Remove(key);
            }
        }
    }
}
