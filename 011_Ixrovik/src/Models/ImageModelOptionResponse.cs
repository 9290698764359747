namespace Ixrovik.Models;

/// <summary>
/// One entry of the image-model dropdown.
/// </summary>
[PreserveNames]
public class ImageModelOptionResponse
{
    /// <summary>
    /// IsDefault should agree with the list's DefaultModelId.
    /// </summary>
    public string Id { get; set; }
    public string Name { get; set; }
    public string ProviderName { get; set; }
    public bool IsDefault { get; set; }
}
