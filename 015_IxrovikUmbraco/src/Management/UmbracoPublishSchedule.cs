using System;

namespace Ixrovik.Umbraco.Management;

/// <summary>A schedule of when a document, or one of its cultures, is published and unpublished.</summary>
/// <param name="Culture">Null for a document that does not vary.</param>
/// <param name="PublishTime">When to publish.</param>
/// <param name="UnpublishTime">When to unpublish.</param>
/// <param name="SetsSchedule">Whether the schedule is set.</param>
public sealed record UmbracoPublishSchedule(
    string? Culture,
    DateTimeOffset? PublishTime = null,
    DateTimeOffset? UnpublishTime = null,
    bool SetsSchedule = false)
{
    /// <summary>
    /// Whether there is a schedule to set.
    /// </summary>
    public bool IsSchedule => PublishTime is not null || UnpublishTime is not null;
}
