namespace Ixrovik.Settings;

/// <summary>
/// The installation's root settings: default models and agent profiles, agent limits, transport and display switches,
/// and the environment label and color.
/// </summary>
public class RootSettings
{
    public SettingsId? DefaultChatModelId { get; set; }
    public SettingsId? DefaultImageModelId { get; set; }
    public SettingsId? ReviewerModelId { get; set; }
    public SettingsId? DefaultAgentProfileId { get; set; }

    /// <summary>The agent profile the validation fix agent starts with.</summary>
    public SettingsId? ValidationFixProfileId { get; set; }

    /// <summary>
    /// The default limit is 10 prompts per 60-second window.
    /// </summary>
    public int TriggerPromptLimit { get; set; } = 10;
    public int TriggerPromptWindowSeconds { get; set; } = 60;
    public int MaxRunningAgents { get; set; }
    public int MaxConcurrentAgentOperations { get; set; }
    public int AgentTaskboardLogRetentionDays { get; set; }
    public bool EnableAgentTaskboardLogging { get; set; }
    public bool IsolateSessions { get; set; }
    public bool ShowMinimap { get; set; }
    public bool EnableWebSocketTransport { get; set; }
    public bool EnableSseFallbackTransport { get; set; }
    /// <summary>
    /// Size is in kilobytes: 1024 means 1 MB.
    /// </summary>
    public int MaxImportExportSizeKB { get; set; }
    public bool SetupCompleted { get; set; }
    public string DefaultComponentsFolderName { get; set; } = string.Empty;

    /// <summary>The installation's environment color and label.</summary>
    public string EnvironmentColor { get; set; } = string.Empty;
    public string EnvironmentLabel { get; set; } = string.Empty;

    /// <summary>Makes a shallow copy of the value.</summary>
    public RootSettings Clone() => (RootSettings)this.MemberwiseClone();
}
