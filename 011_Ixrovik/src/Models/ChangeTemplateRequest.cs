#nullable disable
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for changing an item's template.</summary>
[PreserveNames]
public class ChangeTemplateRequest
{
    public ItemDescriptor Item { get; set; }
    /// <summary>
    /// The template id arrives as a string, not a Guid.
    /// </summary>
    public string NewTemplateId { get; set; }
}
