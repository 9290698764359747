/*
 * Carries the state of one task execution as a plain data object with no behaviour of its own;
 * Json.NET reads and writes each property under the camelCase name given in its JsonProperty
 * attribute.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;

namespace Ixrovik.SitecoreTasks
{
    [PreserveNames]
    public class SitecoreTaskExecutionSnapshot
    {
        [JsonProperty("executionId")]
        public string ExecutionId { get; set; }
        [JsonProperty("jobName")]
        public string JobName { get; set; }
        [JsonProperty("taskId")]
        public string TaskId { get; set; }
        [JsonProperty("taskPath")]
        public string TaskPath { get; set; }
        [JsonProperty("taskName")]
        public string TaskName { get; set; }
        [JsonProperty("taskKind")]
        public string TaskKind { get; set; }
        [JsonProperty("database")]
        public string Database { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("jobState")]
        public string JobState { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("isComplete")]
        public bool IsComplete { get; set; }
        /// <summary>
        /// Nullable, so it stays null until assigned, and Json.NET's default settings write that
        /// null into the JSON.
        /// </summary>
        [JsonProperty("startedAtUtc")]
        public DateTime? StartedAtUtc { get; set; }
        /// <summary>
        /// Not nullable, so an instance that never sets it serializes DateTime.MinValue instead of
        /// null.
        /// </summary>
        [JsonProperty("createdAtUtc")]
        public DateTime CreatedAtUtc { get; set; }
        [JsonProperty("completedAtUtc")]
        public DateTime? CompletedAtUtc { get; set; }
        [JsonProperty("initiatedByUser")]
        public string InitiatedByUser { get; set; }
    }
}
