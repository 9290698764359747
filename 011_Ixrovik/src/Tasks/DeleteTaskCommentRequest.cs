/*
 * Deletion request carrying just the comment's Guid.
 */
using System;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Tasks;

/// <summary>The task comment to delete.</summary>
[PreserveNames]
public class DeleteTaskCommentRequest
{
    /// <summary>
    /// Newtonsoft.Json and System.Text.Json both bind key commentId.
    /// </summary>
    [JsonProperty("commentId")]
    [JsonPropertyName("commentId")]
    public Guid CommentId { get; set; }
}
