/*
 * Record for one culture variant that maps its raw state string to a publish state and an
 * existence flag.
 */
using Ixrovik.Content;
using System;

namespace Ixrovik.Umbraco.Contracts;

internal sealed record UmbracoVariantInfo(
    string Culture,
    string Name,
    string State,
    DateTimeOffset? Created,
    DateTimeOffset? Updated)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so any unlisted state, including NotCreated, maps to
    /// Unknown.
    /// </summary>
    public ContentPublishState Publication => State switch
    {
        "Draft" => ContentPublishState.Draft,
        "Published" => ContentPublishState.Published,
        "PublishedPendingChanges" => ContentPublishState.Changed,
        _ => ContentPublishState.Unknown
    };

    /// <summary>
    /// Only the exact NotCreated string gives false; null or other casing counts as existing.
    /// </summary>
    public bool Exists => !string.Equals(State, "NotCreated", StringComparison.Ordinal);
}
