using System.Collections.Generic;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Changes;

/// <summary>
/// How the items a judgment showed read now, against how they read then: the items that changed, and of how many the
/// comparison could be made; or why it could not.
/// </summary>
public sealed class ShownItemsCheck
{
    /// <summary>
    /// Judged is how many items could be compared. It may exceed Changes.Count, since unchanged
    /// items are judged but not listed. A non-null refusal means no judgment was made.
    /// </summary>
    public ShownItemsCheck(IReadOnlyList<ShownItemChange> changes, int judged, string refusal = null)
    {
        Changes = changes ?? throw new System.ArgumentNullException(nameof(changes));
        Judged = judged;
        Refusal = refusal;
    }

    public IReadOnlyList<ShownItemChange> Changes { get; }

    public int Judged { get; }

    /// <summary>
    /// Set when the store could not judge, with the store's reason.
    /// </summary>
    public string Refusal { get; }

    /// <summary>
    /// Shared empty result: no changes, nothing judged, no refusal.
    /// </summary>
    public static ShownItemsCheck Nothing { get; } = new(System.Array.Empty<ShownItemChange>(), 0);
}

/// <summary>One showing item whose values read differently now.</summary>
public sealed class ShownItemChange
{
    public ShownItemChange(ContentRef item, ShownItemChangeKind kind)
    {
        Item = item ?? throw new System.ArgumentNullException(nameof(item));
        Kind = kind;
    }

    public ContentRef Item { get; }

    public ShownItemChangeKind Kind { get; }
}
