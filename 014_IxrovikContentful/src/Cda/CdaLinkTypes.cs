namespace Ixrovik.Contentful.Cda;

/// <summary>The resource kinds a Contentful link names (<c>linkType</c>).</summary>
public static class CdaLinkTypes
{
    public const string Entry = "Entry";
    public const string Asset = "Asset";
}
