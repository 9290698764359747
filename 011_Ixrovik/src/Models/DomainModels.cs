using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Models
{
    /// <summary>
    /// History response wrapper.
    /// </summary>
    [PreserveNames]
    public sealed class IssueHistoryResponse
    {
        /// <summary>
        /// Not initialized, so the client may receive null.
        /// </summary>
        [JsonProperty("history")]
        public List<IssueHistoryEntry> History { get; set; }
    }

    /// <summary>
    /// Issues response wrapper.
    /// </summary>
    [PreserveNames]
    public sealed class IssuesResponse
    {
        [JsonProperty("issues")]
        public List<GoalIssue> Issues { get; set; }
    }

    /// <summary>
    /// Lock warnings response wrapper.
    /// </summary>
    [PreserveNames]
    public sealed class LockWarningsResponse
    {
        /// <summary>
        /// Array that is null until set.
        /// </summary>
        [JsonProperty("warnings")]
        public string[] Warnings { get; set; }
    }
}
