/*
 * Carries one run's error text. An unset Timestamp keeps DateTime's default value rather than
 * null.
 */
namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    [PreserveNames]
    public class AgentRunErrorPayload
    {
        public string AgentId { get; set; }
        public Guid RunId { get; set; }
        public DateTime Timestamp { get; set; }
        public string Error { get; set; }
    }
}
