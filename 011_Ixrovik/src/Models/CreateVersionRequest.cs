/*
 * Pairs an item descriptor with the language name in which a new version is requested.
 */
#nullable disable
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for <c>/api/sitecore/GridCommon/CreateVersion</c>.</summary>
[PreserveNames]
public class CreateVersionRequest
{
    public ItemDescriptor Item { get; set; }
    public string Language { get; set; }
}
