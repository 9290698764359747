/*
 * Holds one optional override per root setting, each wrapped in PatchValue so that it can be
 * specified or not. RootSettingsMerge.Overlay folds updates into it, and RootSettingsMerge.Apply
 * lays it over the shipped settings.
 */
using System.Text.Json.Serialization;

namespace Ixrovik.Settings;

/// <summary>
/// The administrator's root settings stored over the shipped ones. Each member is either specified or
/// unspecified; an unspecified member is left out when written and reads the shipped value.
/// </summary>
public class RootSettingsPatch
{
    /// <summary>
    /// WhenWritingDefault makes System.Text.Json skip a property equal to its type's default when
    /// serializing, so a member that was never assigned is not written; every member below repeats
    /// this.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<SettingsId?> DefaultChatModelId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<SettingsId?> DefaultImageModelId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<SettingsId?> ReviewerModelId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<SettingsId?> DefaultAgentProfileId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<SettingsId?> ValidationFixProfileId { get; set; }

    /// <summary>
    /// An int? Value of 0 still matches Apply's { } pattern, so a stored 0 replaces the shipped
    /// number.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> TriggerPromptLimit { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> TriggerPromptWindowSeconds { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> MaxRunningAgents { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> MaxConcurrentAgentOperations { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> AgentTaskboardLogRetentionDays { get; set; }

    /// <summary>
    /// A specified false is non-null as well, so it overrides a shipped true in Apply.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<bool?> EnableAgentTaskboardLogging { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<bool?> IsolateSessions { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<bool?> ShowMinimap { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<bool?> EnableWebSocketTransport { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<bool?> EnableSseFallbackTransport { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> MaxImportExportSizeKB { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<bool?> SetupCompleted { get; set; }

    /// <summary>
    /// The type argument here is plain string rather than a nullable value type; Apply still needs
    /// a non-null Value to replace the shipped text.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<string> EnvironmentColor { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<string> EnvironmentLabel { get; set; }
}
