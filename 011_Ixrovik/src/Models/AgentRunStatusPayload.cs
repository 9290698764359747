namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    /// <summary>
    /// Seq is a non-nullable int and is written as 0 if not set. Data is object and serializes by
    /// its runtime type.
    /// </summary>
    [PreserveNames]
    public class AgentRunStatusPayload
    {
        public string AgentId { get; set; }
        public Guid RunId { get; set; }
        public int Seq { get; set; }
        public object Data { get; set; }
    }
}
