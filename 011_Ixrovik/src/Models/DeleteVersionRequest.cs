/*
 * Carries only the descriptor of the item whose version is to be deleted.
 */
#nullable disable
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for <c>/api/sitecore/GridCommon/DeleteVersion</c>.</summary>
[PreserveNames]
public class DeleteVersionRequest
{
    public ItemDescriptor Item { get; set; }
}
