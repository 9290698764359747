namespace Ixrovik.Umbraco.Management;

/// <summary>One URL of an item, in the culture it is served in (null for an invariant item).</summary>
public sealed record UmbracoUrlInfo(string? Culture, string? Url);
