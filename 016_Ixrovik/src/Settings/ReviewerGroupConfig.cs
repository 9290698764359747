namespace Ixrovik.Settings;

/// <summary>
/// A named set of reviewers and review agent profiles that content mappings point at. The default
/// group applies to content no mapping covers.
/// </summary>
public class ReviewerGroupConfig
{
    public SettingsId Id { get; set; }

    /// <summary>The group's name, unique among the groups ignoring case; empty for the default group.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Set from where the group was read, never from stored data.</summary>
    public bool IsDefault { get; set; }

    public List<ReviewerConfig> Reviewers { get; set; } = new();

    /// <summary>The agent profiles that review content of this group.</summary>
    public List<Guid> ReviewAgentProfileIds { get; set; } = new();
}
