/*
 * Overlays customer profiles on defaults: a customer profile replaces the default with the same Id
 * in place, and any other customer profile is appended. The combined list is then sorted by Key,
 * ignoring case.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings
{
    public static class AgentProfileMerge
    {
        public static List<AgentProfileConfig> Effective(IEnumerable<AgentProfileConfig> defaults, IEnumerable<AgentProfileConfig> customer)
        {
            var merged = defaults.ToList();

            foreach (var customized in customer)
            {
                int index = merged.FindIndex(profile => profile.Id == customized.Id);
                if (index >= 0) merged[index] = customized;
                else merged.Add(customized);
            }

            return merged.OrderBy(profile => profile.Key, System.StringComparer.InvariantCultureIgnoreCase).ToList();
        }
    }
}
