namespace Ixrovik.Contentful.Cda;

/// <summary>A Contentful link: a <c>sys</c> block naming the linked resource.</summary>
public sealed class CdaLink
{
    public CdaSys Sys { get; set; } = new();
}
