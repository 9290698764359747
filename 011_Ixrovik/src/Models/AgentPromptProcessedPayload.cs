/*
 * Pairs an agent id with a prompt id, both plain strings that are not checked to be GUIDs.
 */
namespace Ixrovik.Models
{
    using System;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    [PreserveNames]
    public class AgentPromptProcessedPayload
    {
        public string AgentId { get; set; }
        public string PromptId { get; set; }
    }
}
