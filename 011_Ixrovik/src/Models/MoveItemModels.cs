/*
 * JSON results of moving content items, with camelCase wire names fixed by JsonProperty. Each
 * MovedItemDto describes one item after the move: its store, id, language, version, name, new
 * path, and the id, store and name of its new parent. MoveItemsResultDto gathers those items
 * together with error and warning messages. Both types carry a CoordinateVersion number.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Ixrovik.Models
{
    /// <summary>
    /// Result DTO for a successful item move operation.
    /// </summary>
    [PreserveNames]
    public class MovedItemDto
    {
        /// <summary>
        /// Declared on both the per-item DTO and the overall result; each value is set separately.
        /// </summary>
        [JsonProperty("coordinateVersion")]
        public int CoordinateVersion { get; set; }

        [JsonProperty("store")]
        public string Store { get; set; } = null!;

        /// <summary>
        /// Id and NewParentId are Guids, which Newtonsoft writes as hyphenated strings.
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; } = null!;

        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = null!;

        [JsonProperty("newPath")]
        public string NewPath { get; set; } = null!;

        [JsonProperty("newParentId")]
        public Guid NewParentId { get; set; }

        [JsonProperty("newParentStore")]
        public string NewParentStore { get; set; } = null!;

        [JsonProperty("newParentName")]
        public string NewParentName { get; set; } = null!;
    }

    /// <summary>
    /// Result DTO for a move items operation.
    /// </summary>
    [PreserveNames]
    public class MoveItemsResultDto
    {
        [JsonProperty("coordinateVersion")]
        public int CoordinateVersion { get; set; }

        /// <summary>
        /// MovedCount is set on its own and is not computed from MovedItems, so the producer keeps
        /// the two in step.
        /// </summary>
        [JsonProperty("movedCount")]
        public int MovedCount { get; set; }

        [JsonProperty("movedItems")]
        public List<MovedItemDto>? MovedItems { get; set; }

        /// <summary>
        /// Errors and Warnings are nullable with no initializer, so the JSON holds null rather than
        /// an empty array when they are not set.
        /// </summary>
        [JsonProperty("errors")]
        public List<string>? Errors { get; set; }

        [JsonProperty("warnings")]
        public List<string>? Warnings { get; set; }
    }
}
