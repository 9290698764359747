#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Response from <c>/api/sitecore/GridCommon/EnsureTypeDefaults</c>.
/// Reports the holder id, the database that holder resolved in, and
/// whether the defaults existed before the call.
/// </summary>
[PreserveNames]
public class EnsureTypeDefaultsResponse
{
    /// <summary>
    /// Existed is false when the call created the defaults.
    /// </summary>
    public string HolderId { get; set; }
    public string Database { get; set; }
    public bool Existed { get; set; }
}
