#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// The editor settings the client loads at start: item naming rules, environment marking, the
/// profiles of the built-in AI actions and the transport switches.
/// </summary>
[PreserveNames]
public class IxrovikSettingsDto
{
    public string ItemNameValidation { get; set; }
    public string InvalidItemNameChars { get; set; }
    public int MaxItemNameLength { get; set; }
    public string DefaultComponentsFolderName { get; set; }
    public string EnvironmentLabel { get; set; }
    public string EnvironmentColor { get; set; }
    public string AiTextEditProfileId { get; set; }
    public string CommentResolveProfileId { get; set; }
    public string CommentResolveProfileName { get; set; }
    public string ValidationFixProfileId { get; set; }
    public string ValidationFixProfileName { get; set; }
    public bool ShowMinimap { get; set; }
    public bool ItemCloningEnabled { get; set; }
    public bool EnableWebSocketTransport { get; set; }
    public bool EnableSseFallback { get; set; }

    /// <summary>"static", "development", or null when no frontend serving is registered.</summary>
    public string FrontendServingMode { get; set; }
}
