namespace Ixrovik.Contentful.Cma;

using System;
using System.Text.Json.Nodes;

/// <summary>
/// A full CMA entry with localized fields for one content type.
/// </summary>
/// <param name="Version">The Contentful entry version for optimistic concurrency.</param>
/// <param name="Fields">The localized-field object indexed as <c>field</c> &gt; <c>locale</c> &gt; value.</param>
/// <param name="UpdatedAt">The last update timestamp when returned by Contentful.</param>
public sealed record CmaEntry(int Version, JsonObject Fields, DateTimeOffset? UpdatedAt = null)
{
    /// <summary>
    /// Gets the lifecycle state Contentful reported for this version, or
    /// <see langword="null" /> when the version was not read from a document that reported one.
    /// </summary>
    public CmaSysState? SysState { get; init; }

    /// <summary>
    /// Gets the entry creation timestamp when returned by Contentful, or <see langword="null" /> otherwise.
    /// </summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>
    /// Gets the complete CMA document returned by Contentful, or <see langword="null" /> when the entry
    /// was assembled without a document.
    /// </summary>
    public JsonObject? SourceDocument { get; init; }
}
