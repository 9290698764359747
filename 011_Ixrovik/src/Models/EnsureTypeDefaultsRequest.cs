#nullable disable
using System.Text.Json.Serialization;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Request body for <c>/api/sitecore/GridCommon/EnsureTypeDefaults</c>.
/// Carries the item the caller has selected.
/// </summary>
[PreserveNames]
public class EnsureTypeDefaultsRequest
{
    /// <summary>
    /// The JSON key is pinned to "item", independent of the property name.
    /// </summary>
    [JsonPropertyName("item")]
    public ItemDescriptor Item { get; set; }
}
