namespace Ixrovik.Contentful.Cda;

/// <summary>
/// A Contentful content type as the delivery and management APIs return it: its id, its name,
/// the field shown as an entry's title and its fields in order.
/// </summary>
public sealed class CdaContentType
{
    public CdaSys Sys { get; set; } = new();

    public string Name { get; set; } = "";

    public string? DisplayField { get; set; }

    public List<CdaContentTypeField> Fields { get; set; } = [];

    /// <summary>The editor interface read for the type, where one was read.</summary>
    public Cma.CmaEditorInterface? EditorInterface { get; set; }
}
