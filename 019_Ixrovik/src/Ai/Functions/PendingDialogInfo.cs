using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Models;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Tracks information about a pending confirmation dialog
    /// </summary>
    [PreserveNames]
    public class PendingDialogInfo
    {
        /// <summary>
        /// The dialog request
        /// </summary>
        [JsonProperty("request")]
        public AgentDialogRequest Request { get; set; }

        /// <summary>
        /// Task completion source that will be resolved when user responds
        /// </summary>
        [JsonIgnore]
        public TaskCompletionSource<AgentDialogResponse> TaskCompletionSource { get; set; }

        /// <summary>
        /// Timestamp when the dialog was created
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }
    }
}
