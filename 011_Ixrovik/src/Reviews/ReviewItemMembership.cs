using System;

namespace Ixrovik.Reviews;

/// <summary>A requested item and language, before the review's content coordinates are resolved.</summary>
public sealed class ReviewItemMembership
{
    /// <summary>
    /// Language may be "*" for every present localization, as in the coordinate resolution.
    /// </summary>
    public Guid ItemId { get; set; }
    public string Language { get; set; }
}
