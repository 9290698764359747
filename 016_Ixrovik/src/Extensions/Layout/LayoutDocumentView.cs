namespace Ixrovik.Extensions.Layout;

/// <summary>
/// One layout document a store holds, as the store reports it.
/// </summary>
/// <remarks>
/// Either a body or a refusal that says why the store refused the document.
/// </remarks>
public sealed class LayoutDocumentView
{
    private LayoutDocumentView(string name, string? json, string? refusal)
    {
        // Checked here once for both factories, so a body and a refusal carry the same name rule.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A layout document is named by its store.", nameof(name));
        Name = name.Trim();
        Json = json;
        Refusal = refusal;
    }

    /// <summary>The document's name, as its store reports it.</summary>
    public string Name { get; }

    /// <summary>The document, exactly as stored; null where the store refused it.</summary>
    public string? Json { get; }

    /// <summary>Why the store refused it; null where it did not.</summary>
    public string? Refusal { get; }

    /// <summary>
    /// The only way to build a view with a body; Json is never null here, and Refusal always is.
    /// </summary>
    public static LayoutDocumentView Of(string name, string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("A layout document has a body.", nameof(json));
        return new LayoutDocumentView(name, json, null);
    }

    /// <summary>
    /// The only way to build a refusal; its Json is always null, so exactly one of the two is set.
    /// </summary>
    public static LayoutDocumentView Refused(string name, string reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("A refusal says why.", nameof(reason));
        return new LayoutDocumentView(name, null, reason.Trim());
    }
}
