/*
 * JSON results for exporting items to YAML and importing them back, with camelCase wire names set
 * by JsonProperty. An export returns the YAML text, an item count, and the entries it refused. An
 * import returns the created item descriptors, totals for items, successes and failures, an
 * optional summary, and one ImportItemResult per item. Each per-item result carries an optional
 * created descriptor on success or an error message on failure.
 */
using Newtonsoft.Json;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;

namespace Ixrovik.Models
{
    /// <summary>
    /// Result from exporting items to YAML
    /// </summary>
    [PreserveNames]
    public class ExportItemsResult
    {
        [JsonProperty("yaml")]
        public string? Yaml { get; set; }
        
        [JsonProperty("itemCount")]
        public int ItemCount { get; set; }
		/// <summary>
		/// Refused starts as an empty array, not null, so an export that refuses nothing serializes
		/// "refused": []; the array elements are themselves nullable.
		/// </summary>
		[JsonProperty("refused")]
		public string?[] Refused { get; set; } = Array.Empty<string?>();
	}

    /// <summary>
    /// Individual item import result
    /// </summary>
    [PreserveNames]
    public class ImportItemResult
    {
        [JsonProperty("itemId")]
        public string? ItemId { get; set; }
        
        [JsonProperty("itemName")]
        public string? ItemName { get; set; }
        
        [JsonProperty("itemPath")]
        public string? ItemPath { get; set; }
        
        [JsonProperty("success")]
        public bool Success { get; set; }
        
        /// <summary>
        /// Nullable because a failed import has no created item; Success and ErrorMessage are set
        /// separately from it.
        /// </summary>
        [JsonProperty("createdItem")]
        public ItemDescriptor? CreatedItem { get; set; }
        
        [JsonProperty("errorMessage")]
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Result from importing items from YAML
    /// </summary>
    [PreserveNames]
    public class ImportItemsResult
    {
        [JsonProperty("createdItems")]
        public ItemDescriptor[]? CreatedItems { get; set; }
        
        /// <summary>
        /// ItemCount, SuccessCount and FailureCount are independent ints; nothing here requires
        /// SuccessCount plus FailureCount to equal ItemCount.
        /// </summary>
        [JsonProperty("itemCount")]
        public int ItemCount { get; set; }
        
        [JsonProperty("successCount")]
        public int SuccessCount { get; set; }
        
        [JsonProperty("failureCount")]
        public int FailureCount { get; set; }
        
        /// <summary>
        /// Results and CreatedItems are separate collections, so the producer decides whether
        /// CreatedItems mirrors the successful entries in Results.
        /// </summary>
        [JsonProperty("results")]
        public List<ImportItemResult>? Results { get; set; }
        
        [JsonProperty("summary")]
        public string? Summary { get; set; }
    }
}
