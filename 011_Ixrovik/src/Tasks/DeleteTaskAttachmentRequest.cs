/*
 * Deletion request carrying just the attachment's Guid.
 */
using System;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Tasks;

/// <summary>The task attachment to delete.</summary>
[PreserveNames]
public class DeleteTaskAttachmentRequest
{
    /// <summary>
    /// Both attributes pin this camelCase key for either JSON library.
    /// </summary>
    [JsonProperty("attachmentId")]
    [JsonPropertyName("attachmentId")]
    public Guid AttachmentId { get; set; }
}
