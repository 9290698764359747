using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// One entry of a <see cref="LookupSourcesResponse"/>.
/// </summary>
[PreserveNames]
public class LookupItemDto
{
    /// <summary>
    /// Every field is a plain string except Updated, Owner and Thumbnail.
    /// </summary>
    public string Id { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public string Label { get; set; }
    public string TypeKey { get; set; }
    public string TypeName { get; set; }

    public string Status { get; set; }

    /// <summary>
    /// Null when no update time is known.
    /// </summary>
    public System.DateTime? Updated { get; set; }

    /// <summary>
    /// May be null for items without an owner.
    /// </summary>
    public LookupOwnerDto Owner { get; set; }

    public string Thumbnail { get; set; }
}

/// <summary>Owner of a <see cref="LookupItemDto"/>.</summary>
[PreserveNames]
public class LookupOwnerDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// True when the owner is the page being edited.
    /// </summary>
    public bool IsThisPage { get; set; }
}

/// <summary>Referrer counts table for the "in use by N" dialog.</summary>
[PreserveNames]
public class ReferrerCountsResponse
{
    /// <summary>
    /// One row per item asked about.
    /// </summary>
    public List<ReferrerCountDto> Items { get; set; }
}

/// <summary>
/// One row of the referrer-count table.
/// </summary>
[PreserveNames]
public class ReferrerCountDto
{
    public string Id { get; set; }
    /// <summary>
    /// Others is null when no count is known; AtLeast marks the count as a lower bound.
    /// </summary>
    public long? Others { get; set; }
    public bool AtLeast { get; set; }
}

/// <summary>
/// Shared response of the lookup endpoints: the items plus trailing
/// metadata.
/// </summary>
[PreserveNames]
public class LookupSourcesResponse
{
    /// <summary>
    /// The items of this result page.
    /// </summary>
    public List<LookupItemDto> Items { get; set; }

    /// <summary>
    /// Database subsequent requests must query.
    /// </summary>
    public string Database { get; set; }

    /// <summary>
    /// Whether an empty result means "no selection" rather than "nothing
    /// found".
    /// </summary>
    public bool AllowsEmpty { get; set; }

    /// <summary>
    /// Continuation token for the next page of results.
    /// </summary>
    public string Continuation { get; set; }

    /// <summary>Total candidate count when known.</summary>
    public long? Total { get; set; }
}
