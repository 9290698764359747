#nullable disable
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Request body for running a rich-text field action (bold, link, etc.).
/// </summary>
[PreserveNames]
public class ExecuteFieldActionRequest
{
    /// <summary>
    /// FieldId is a string here, while the lock requests carry it as a Guid.
    /// </summary>
    public ItemDescriptor Item { get; set; }
    public string FieldId { get; set; }
    public ItemDescriptor PageItem { get; set; }
    public string Action { get; set; }
    public string SelectedText { get; set; }
    /// <summary>
    /// Extra action arguments; may be null when the action needs none.
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; }
}
