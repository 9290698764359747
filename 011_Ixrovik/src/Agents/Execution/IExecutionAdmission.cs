using System;
using Ixrovik.Models;

namespace Ixrovik.Agents.Execution
{
    public sealed class AdmissionRequest
    {
        public Guid AgentId { get; set; }
        public Agent Agent { get; set; }

        /// <summary>The user the request arrived as, when there is one.</summary>
        public string UserId { get; set; }

        public AdmissionKind Kind { get; set; }

        /// <summary>The acting app instance, when the caller is a running app rather than an API client.</summary>
        public string InstanceId { get; set; }
    }

    public sealed class AdmissionDecision
    {
        public bool Allowed { get; set; }

        /// <summary>Why the agent may not start; null when the request is allowed.</summary>
        public string Reason { get; set; }

        /// <summary>
        /// An allowed decision always has a null reason.
        /// </summary>
        public static AdmissionDecision Allow()
        {
            return new AdmissionDecision { Allowed = true };
        }

        /// <summary>
        /// Allowed stays false by default, so a denial needs only the reason.
        /// </summary>
        public static AdmissionDecision Deny(string reason)
        {
            return new AdmissionDecision { Reason = reason };
        }
    }
}
