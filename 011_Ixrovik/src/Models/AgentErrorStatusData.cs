namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    [PreserveNames]
    public class AgentErrorStatusData
    {
        public string State { get; set; }
        /// <summary>
        /// Typed as object, so the JSON shape depends on the runtime type the caller assigns.
        /// </summary>
        public object Messages { get; set; }
    }
}
