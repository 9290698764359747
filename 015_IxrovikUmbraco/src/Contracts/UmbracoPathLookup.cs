namespace Ixrovik.Umbraco.Contracts;

using Ixrovik.Content.Contracts;

/// <summary>
/// The outcome of resolving a path: the Umbraco item behind it,
/// or the refusal that stands in its place.
/// </summary>
internal sealed record UmbracoPathLookup(UmbracoItem? Item, ContentPathRefusal? Refusal);
