#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Response from <c>/api/sitecore/GridReference/Resolve</c> — the item a
/// grid-style reference string points at.
/// </summary>
[PreserveNames]
public class ResolvedReferenceResponse
{
    /// <summary>
    /// Every field is a string, including Id.
    /// </summary>
    public string Id { get; set; }
    public string Database { get; set; }
    public string Language { get; set; }
    public string Kind { get; set; }
}
