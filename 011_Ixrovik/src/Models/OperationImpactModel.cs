using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Models
{
    /// <summary>
    /// Response model for operation impact assessment before revert
    /// </summary>
    [PreserveNames]
    public class OperationImpactResponse
    {
        /// <summary>
        /// Indicates if there are external changes after the operation
        /// </summary>
        public bool HasExternalChanges { get; set; }

        /// <summary>
        /// Number of operations with external changes
        /// </summary>
        public int ExternalChangesCount { get; set; }

        /// <summary>
        /// List of external users who made changes
        /// </summary>
        public List<string> ExternalUsers { get; set; } = new List<string>();

        /// <summary>
        /// Sample of affected operations
        /// </summary>
        public List<OperationSummary> SampleOperations { get; set; } = new List<OperationSummary>();

        /// <summary>
        /// Friendly summary of what will be affected
        /// </summary>
        public string AffectedSummary { get; set; }
    }

    /// <summary>
    /// Summary of an affected operation
    /// </summary>
    [PreserveNames]
    public class OperationSummary
    {
        /// <summary>
        /// String id, so the identifier format is not checked here.
        /// </summary>
        public string Id { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Username { get; set; }
        public DateTime Date { get; set; }
    }
}
