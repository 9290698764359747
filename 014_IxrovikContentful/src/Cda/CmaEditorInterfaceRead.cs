using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful.Cda;

/// <summary>
/// The editor interfaces a credential read, or the reason none were read: not read is distinct
/// from an empty set that was read.
/// </summary>
public sealed class CmaEditorInterfaceRead
{
    private CmaEditorInterfaceRead(IReadOnlyList<CmaEditorInterface>? items, string? reason)
    {
        Items = items;
        Reason = reason;
    }

    /// <summary>The interfaces read; null when none could be read.</summary>
    public IReadOnlyList<CmaEditorInterface>? Items { get; }

    /// <summary>Why no interfaces were read; null when they were.</summary>
    public string? Reason { get; }

    public static CmaEditorInterfaceRead Read(IReadOnlyList<CmaEditorInterface> items)
        => new(items ?? throw new ArgumentNullException(nameof(items)), null);

    public static CmaEditorInterfaceRead NotRead(string reason)
        => new(null, reason);

    /// <summary>
    /// Gives each content type the interface read for it; types without one, and every type when
    /// nothing was read, carry none.
    /// </summary>
    public void AttachTo(IEnumerable<CdaContentType> contentTypes)
    {
        var byType = Items?.ToDictionary(item => item.ContentTypeId, StringComparer.Ordinal);
        foreach (var type in contentTypes)
            type.EditorInterface = byType is not null && byType.TryGetValue(type.Sys.Id, out var editor) ? editor : null;
    }
}
