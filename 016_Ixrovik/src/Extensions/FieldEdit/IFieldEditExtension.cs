using Ixrovik.Content;

namespace Ixrovik.Extensions.FieldEdit;

/// <summary>
/// Where <c>fieldId</c> resolves for an editor session, and where the value it lands on
/// can be put.
/// </summary>
public sealed class FieldEditTarget
{
    /// <summary>
    /// The content item the rendering draws its field values from.
    /// </summary>
    public ContentItemDescriptor Item { get; set; } = null!;

    /// <summary>
    /// The page the save is actually performed against, which may differ from
    /// <see cref="Item"/> under a component rendering.
    /// </summary>
    public ContentItemDescriptor PageItem { get; set; } = null!;

    /// <summary>
    /// True where the rendering is a component placed on the page rather than the page's
    /// own rendering.
    /// </summary>
    public bool IsComponent { get; set; }

    /// <summary>
    /// True where the component is shared.
    /// </summary>
    public bool IsSharedComponent { get; set; }
}

/// <summary>
/// The outcome of preparing a field edit, and the value the editor will initialise from.
/// </summary>
public sealed class FieldEditPreparation
{
    /// <summary>
    /// The template field <c>fieldId</c> resolved to, and its current name.
    /// </summary>
    public Guid FieldId { get; set; }
    /// <summary>
    /// The name the field currently has; it can change while FieldId stays the same.
    /// </summary>
    public string? FieldName { get; set; }

    /// <summary>
    /// The value the field currently holds before any edit, verbatim.
    /// </summary>
    public string? CurrentValue { get; set; }

    /// <summary>
    /// False where the field cannot be edited; <see cref="Error"/> says why.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// True where the edit is deferred until it is complete.
    /// </summary>
    public bool DeferUntilComplete { get; set; }

    /// <summary>
    /// The value this save writes to <see cref="FieldId"/>; differs from the posted value
    /// only where a field normalises what it is given.
    /// </summary>
    public string? NormalizedValue { get; set; }

    /// <summary>
    /// What failed, phrased for the author.
    /// </summary>
    public string? Error { get; set; }
}
