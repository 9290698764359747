namespace Ixrovik.Umbraco.Management;

/// <summary>The URLs of one document; a document Umbraco routes nowhere has none.</summary>
public sealed record UmbracoDocumentUrls(Guid Id, IReadOnlyList<UmbracoUrlInfo> UrlInfos)
{
    /// <summary>True when Umbraco names at least one URL for the document.</summary>
    public bool HasUrl => UrlInfos?.Any(info => !string.IsNullOrWhiteSpace(info.Url)) == true;
}
