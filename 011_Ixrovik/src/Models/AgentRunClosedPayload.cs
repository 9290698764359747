/*
 * Carries only the agent id, with no run id or timestamp.
 */
namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    [PreserveNames]
    public class AgentRunClosedPayload
    {
        public string AgentId { get; set; }
    }
}
