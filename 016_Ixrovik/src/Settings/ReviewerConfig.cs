namespace Ixrovik.Settings;

/// <summary>One person in a reviewer group.</summary>
public class ReviewerConfig
{
    public SettingsId Id { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
}
