using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// Response listing the available image models and the default one.
/// </summary>
[PreserveNames]
public class ImageModelsResponse
{
    public string DefaultModelId { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers never get null unless they assign it.
    /// </summary>
    public List<ImageModelOptionResponse> Models { get; set; } = new();
}
