namespace Ixrovik.Models;

/// <summary>Response carrying one grid-style reference string.</summary>
[PreserveNames]
public class ContentReferenceResponse
{
    /// <summary>
    /// Holds a grid-style reference string.
    /// </summary>
    public string Reference { get; set; }
}
