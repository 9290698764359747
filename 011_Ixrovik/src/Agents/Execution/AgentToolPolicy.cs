using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The policy is mutable after construction and shared by reference through the registry, so a
    /// change is seen by every later lookup.
    /// </summary>
    public sealed class AgentToolPolicy
    {
        public AgentToolPolicy(string toolName)
        {
            // The name is the registry key, so a blank one is refused.
            if (string.IsNullOrWhiteSpace(toolName))
                throw new ArgumentException("A tool policy names its tool.", nameof(toolName));
            ToolName = toolName;
        }

        public string ToolName { get; }
        public AutoCallCategory AutoCallCategory { get; set; }

        /// <summary>Status and waiting belong on the safe read path.</summary>
        public bool IsStatusPoll { get; set; }
        /// <summary>The tool can cross to the person's workstation.</summary>
        public bool ReachesHost { get; set; }
        /// <summary>Starts background execution that must be visible to the caller.</summary>
        public bool StartsBackgroundWork { get; set; }
        /// <summary>
        /// Checks a saved call's arguments against the present tool contract and returns
        /// why they no longer fit, so a call approved earlier is not retained simply
        /// because its function still exists.
        /// </summary>
        public Func<string, string> ValidatePersistedArguments { get; set; }
    }

    public static class AgentToolPolicies
    {
        private static readonly ConcurrentDictionary<string, AgentToolPolicy> Policies
            = new ConcurrentDictionary<string, AgentToolPolicy>(StringComparer.OrdinalIgnoreCase);

        public static void Register(AgentToolPolicy policy)
        {
            if (policy == null) throw new ArgumentNullException(nameof(policy));
            // Registering again under the same name, in any casing, replaces the earlier policy.
            Policies[policy.ToolName] = policy;
        }

        /// <summary>
        /// Lookup ignores case, and blank or unknown names give null rather than throwing.
        /// </summary>
        public static AgentToolPolicy Of(string toolName)
            => string.IsNullOrWhiteSpace(toolName) ? null
             : Policies.TryGetValue(toolName, out var policy) ? policy : null;

        /// <summary>
        /// This is a snapshot copy, so it can be enumerated while other threads register.
        /// </summary>
        public static IReadOnlyCollection<AgentToolPolicy> All => new List<AgentToolPolicy>(Policies.Values);
    }
}
