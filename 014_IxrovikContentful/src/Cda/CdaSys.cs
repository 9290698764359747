namespace Ixrovik.Contentful.Cda;

/// <summary>
/// The <c>sys</c> block of a Contentful resource or link: its id, its kind and, on a resource,
/// when it was made and last changed.
/// </summary>
public sealed class CdaSys
{
    public string Id { get; set; } = "";

    public string? Type { get; set; }

    public string? LinkType { get; set; }

    public int? Version { get; set; }

    public DateTimeOffset? CreatedAt { get; set; }

    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>On an entry, the link to its content type.</summary>
    public CdaLink? ContentType { get; set; }
}
