namespace Ixrovik.Settings;

/// <summary>Connects a content item and everything below it in one store to a reviewer group.</summary>
public class ReviewerMappingConfig
{
    public SettingsId Id { get; set; }

    /// <summary>The content store the item is in.</summary>
    public string TargetStore { get; set; } = string.Empty;

    /// <summary>The item whose subtree the group reviews.</summary>
    public Guid TargetSubtreeId { get; set; }

    public Guid ReviewerGroupId { get; set; }
}
