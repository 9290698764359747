namespace Ixrovik.Settings;

/// <summary>
/// A home-screen quick-action tile, rendered as a card that runs a command.
/// </summary>
public class HomeQuickActionConfig
{
    /// <summary>Database id of the action.</summary>
    public SettingsId Id { get; set; }

    /// <summary>Stable identity of the action.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Card heading.</summary>
    public string? Title { get; set; }

    /// <summary>Card subtitle text, optional.</summary>
    public string? Description { get; set; }

    /// <summary>The card's icon, raw SVG markup.</summary>
    public string? SvgIcon { get; set; }

    /// <summary>
    /// Which kind of command the card runs.
    /// </summary>
    public string? CommandType { get; set; }

    /// <summary>Orders the cards on the home screen.</summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// The command's parameters as JSON.
    /// </summary>
    public string? CommandParametersJson { get; set; }

    /// <summary>Shallow copy; every field is a value or an immutable string, so no list needs its own copy.</summary>
    public HomeQuickActionConfig Clone() => (HomeQuickActionConfig)MemberwiseClone();
}
