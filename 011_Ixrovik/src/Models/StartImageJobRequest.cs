/*
 * Gathers the prompt, target item, field, language, version, model, folder and optional source
 * images for an image job, with ids as strings.
 */
#nullable disable
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// Request body for starting a rich-text image-generation job.
/// </summary>
[PreserveNames]
public class StartImageJobRequest
{
    public string Prompt { get; set; }
    public string ItemId { get; set; }
    public string FieldId { get; set; }
    public string Language { get; set; }
    /// <summary>
    /// Plain int, so an omitted version binds as 0.
    /// </summary>
    public int Version { get; set; }
    public string ModelId { get; set; }
    public string VariantName { get; set; }
    public string PageItemId { get; set; }
    public string TargetFolderId { get; set; }
    public string Store { get; set; }
    public string AspectRatio { get; set; }
    public List<SourceImageData> SourceImages { get; set; }
}
