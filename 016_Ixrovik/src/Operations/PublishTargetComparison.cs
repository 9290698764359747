namespace Ixrovik.Operations;

/// <summary>
/// How one item edition compares with what one publish target holds. The versions are null where the
/// comparison does not state them.
/// </summary>
public sealed class PublishTargetComparison
{
    public string TargetName { get; set; }
    public string TargetKey { get; set; }

    /// <summary>Whether the comparison was read through a store's publishing contract.</summary>
    public bool IsSpiRoute { get; set; }
    public PublishComparisonStatus Status { get; set; }
    public int? PublishedVersion { get; set; }
    public int? CurrentVersion { get; set; }
    public int? ValidVersion { get; set; }
    public string PublishedName { get; set; }

    /// <summary>The store's own words about a status no other field states.</summary>
    public string SpiDetail { get; set; }
}
