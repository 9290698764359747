using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Layout;

/// <summary>
/// Names what a component duplication copies from and what it was read as.
/// </summary>
/// <remarks>
/// The copy is a working-state edit, so it names its source page's revision: a put carries
/// it to the store, which refuses the whole edit as a conflict if that page has moved since
/// the copy was read. A route layer maps a conflict to its status code; this type makes no
/// statement about any transport.
/// </remarks>
public sealed class ComponentDuplication
{
    public ComponentDuplication(ContentRef page, RevisionToken expectedRevision, string instanceKey, string? layer = null)
    {
        Page = page ?? throw new ArgumentNullException(nameof(page));
        // A moving reference could resolve to a later revision than the one read, and the conflict
        // check against ExpectedRevision would then mean nothing.
        if (page.IsMoving) throw new ArgumentException("A duplicate names the exact page it was read from.", nameof(page));
        ExpectedRevision = expectedRevision ?? throw new ArgumentNullException(nameof(expectedRevision));
        if (string.IsNullOrWhiteSpace(instanceKey)) throw new ArgumentException("A duplicate names the placement it copies.", nameof(instanceKey));
        // Null names the default layer; a blank string is refused so that two spellings of the
        // default cannot yield two different keys.
        if (layer is not null && string.IsNullOrWhiteSpace(layer)) throw new ArgumentException("A layer cannot be blank; omit it instead.", nameof(layer));
        InstanceKey = instanceKey;
        Layer = layer;
    }

    /// <summary>The page the copy was read from and will be written back to.</summary>
    public ContentRef Page { get; }

    /// <summary>The page's revision at the moment the copy was read.</summary>
    public RevisionToken ExpectedRevision { get; }

    /// <summary>The component to copy, presented as the placement it occupies.</summary>
    public string InstanceKey { get; }

    /// <summary>
    /// The layer the page read it from; null is the default layer. Together they determine
    /// which key its copy joins, and so which placement a retry can recognise as its own —
    /// the same component can be placed twice, once per layer.
    /// </summary>
    public string? Layer { get; }
}
