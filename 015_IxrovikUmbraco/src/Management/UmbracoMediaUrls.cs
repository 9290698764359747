namespace Ixrovik.Umbraco.Management;

/// <summary>The URLs of one media item, or of one of its resized renditions.</summary>
public sealed record UmbracoMediaUrls(Guid Id, IReadOnlyList<UmbracoUrlInfo> UrlInfos);
