/*
 * Describes where, from what and under which name a new item is created.
 */
#nullable disable
using System;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Request body for <c>/api/sitecore/GridCommon/CreateItem</c>.
/// </summary>
[PreserveNames]
public class CreateItemRequest
{
    public ItemDescriptor Parent { get; set; }
    public string TypeKey { get; set; }
    public Guid TemplateId { get; set; }
    /// <summary>
    /// Nullable, so the branch may be omitted, whereas an omitted TemplateId binds as Guid.Empty.
    /// </summary>
    public Guid? BranchId { get; set; }
    public string Name { get; set; }
}
