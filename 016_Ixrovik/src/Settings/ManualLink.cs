namespace Ixrovik.Settings;

/// <summary>A reference to another manual section by id and title.</summary>
public class ManualLink
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
}
