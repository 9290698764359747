namespace Ixrovik.Settings;

/// <summary>
/// A settings-owned content schema: the fields it adds and removes, the component types it embeds,
/// the page templates it allows, and how its fields resolve.
/// </summary>
public class ContentSchemaConfig
{
    /// <summary>
    /// Stable id of the schema.
    /// </summary>
    public SettingsId Id { get; set; }

    /// <summary>Schema name / dictionary key.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Field ids to add.
    /// </summary>
    public List<Guid> AddFieldIds { get; set; } = new();

    /// <summary>Field ids to remove.</summary>
    public List<Guid> RemoveFieldIds { get; set; } = new();

    /// <summary>Component-type ids to embed.</summary>
    public List<Guid> ComponentTypeIds { get; set; } = new();

    /// <summary>Page-template ids allowed for this schema.</summary>
    public List<Guid> ApplicablePageTemplateIds { get; set; } = new();

    /// <summary>
    /// How fields resolve; null when unset.
    /// </summary>
    public string? ResolutionMode { get; set; }

    /// <summary>Priority in field resolution; null when unset.</summary>
    public int? ResolutionPriority { get; set; }

    /// <summary>Comma-separated unbound-placeholder names to ignore.</summary>
    public string? IgnoredPlaceholders { get; set; }

    /// <summary>Deep copy including every list.</summary>
    public ContentSchemaConfig Clone()
    {
        // MemberwiseClone shares the four id lists; each is replaced with its own copy so edits to
        // the clone do not reach the original.
        var copy = (ContentSchemaConfig)MemberwiseClone();
        copy.AddFieldIds = new List<Guid>(AddFieldIds);
        copy.RemoveFieldIds = new List<Guid>(RemoveFieldIds);
        copy.ComponentTypeIds = new List<Guid>(ComponentTypeIds);
        copy.ApplicablePageTemplateIds = new List<Guid>(ApplicablePageTemplateIds);
        // ResolutionMode, ResolutionPriority and IgnoredPlaceholders are a string, a nullable int
        // and a string, so the shallow copy suffices for them.
        return copy;
    }
}
