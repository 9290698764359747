/*
 * Holds the two steps that turn stored root overrides into settings in force. Overlay folds one
 * update patch into the stored patch member by member, and Apply lays a patch over a clone of the
 * shipped defaults. Both methods walk the same nineteen members by hand, so a member added to
 * RootSettingsPatch takes part only once it has a line in each. Neither method changes its inputs;
 * each builds and returns a new object.
 */
namespace Ixrovik.Settings;

/// <summary>Builds the root settings in force from the shipped values and the stored patch.</summary>
public static class RootSettingsMerge
{
    /// <summary>
    /// The shipped values with the patch's set members over them; a member without a value keeps the
    /// shipped one. The defaults object is never changed.
    /// </summary>
    public static RootSettings Apply(RootSettings defaults, RootSettingsPatch? overrides)
    {
        // Every assignment below targets this clone, which keeps defaults unchanged; a null
        // defaults throws here because Clone is called on it.
        var settings = defaults.Clone();
        // With nothing stored, the result is the clone alone, carrying the shipped values.
        if (overrides == null)
        {
            return settings;
        }

        // Each line touches one member and is independent of the others; the { } pattern matches
        // only a non-null Value, so a member whose Value is null keeps the shipped value.
        if (overrides.DefaultChatModelId.Value is { } setDefaultChatModelId) settings.DefaultChatModelId = setDefaultChatModelId;
        if (overrides.DefaultImageModelId.Value is { } setDefaultImageModelId) settings.DefaultImageModelId = setDefaultImageModelId;
        if (overrides.ReviewerModelId.Value is { } setReviewerModelId) settings.ReviewerModelId = setReviewerModelId;
        if (overrides.DefaultAgentProfileId.Value is { } setDefaultAgentProfileId) settings.DefaultAgentProfileId = setDefaultAgentProfileId;
        if (overrides.ValidationFixProfileId.Value is { } setValidationFixProfileId) settings.ValidationFixProfileId = setValidationFixProfileId;
        // Traced: a TriggerPromptLimit Value of 20 gives 20 whatever was shipped, a Value of 0
        // still matches and gives 0, and a null Value keeps the shipped number.
        if (overrides.TriggerPromptLimit.Value is { } setTriggerPromptLimit) settings.TriggerPromptLimit = setTriggerPromptLimit;
        if (overrides.TriggerPromptWindowSeconds.Value is { } setTriggerPromptWindowSeconds) settings.TriggerPromptWindowSeconds = setTriggerPromptWindowSeconds;
        if (overrides.MaxRunningAgents.Value is { } setMaxRunningAgents) settings.MaxRunningAgents = setMaxRunningAgents;
        if (overrides.MaxConcurrentAgentOperations.Value is { } setMaxConcurrentAgentOperations) settings.MaxConcurrentAgentOperations = setMaxConcurrentAgentOperations;
        if (overrides.AgentTaskboardLogRetentionDays.Value is { } setAgentTaskboardLogRetentionDays) settings.AgentTaskboardLogRetentionDays = setAgentTaskboardLogRetentionDays;
        if (overrides.EnableAgentTaskboardLogging.Value is { } setEnableAgentTaskboardLogging) settings.EnableAgentTaskboardLogging = setEnableAgentTaskboardLogging;
        if (overrides.IsolateSessions.Value is { } setIsolateSessions) settings.IsolateSessions = setIsolateSessions;
        if (overrides.ShowMinimap.Value is { } setShowMinimap) settings.ShowMinimap = setShowMinimap;
        if (overrides.EnableWebSocketTransport.Value is { } setEnableWebSocketTransport) settings.EnableWebSocketTransport = setEnableWebSocketTransport;
        if (overrides.EnableSseFallbackTransport.Value is { } setEnableSseFallbackTransport) settings.EnableSseFallbackTransport = setEnableSseFallbackTransport;
        if (overrides.MaxImportExportSizeKB.Value is { } setMaxImportExportSizeKB) settings.MaxImportExportSizeKB = setMaxImportExportSizeKB;
        if (overrides.SetupCompleted.Value is { } setSetupCompleted) settings.SetupCompleted = setSetupCompleted;
        // String members follow the same rule: a null Value keeps the shipped text, while an empty
        // string is non-null and replaces it.
        if (overrides.EnvironmentColor.Value is { } setEnvironmentColor) settings.EnvironmentColor = setEnvironmentColor;
        if (overrides.EnvironmentLabel.Value is { } setEnvironmentLabel) settings.EnvironmentLabel = setEnvironmentLabel;
        return settings;
    }

    /// <summary>
    /// The patch the store keeps after applying one update to what is stored: an unspecified member
    /// keeps the stored value, a cleared one becomes unspecified, and any other replaces it.
    /// </summary>
    public static RootSettingsPatch Overlay(RootSettingsPatch? stored, RootSettingsPatch update)
    {
        // A missing stored patch is treated as a fresh empty one; update must not be null, because
        // its members are read directly below.
        var current = stored ?? new RootSettingsPatch();
        // A new patch is built instead of stored being changed, so a caller still holding stored
        // sees its old values.
        return new RootSettingsPatch
        {
            DefaultChatModelId = Fold(current.DefaultChatModelId, update.DefaultChatModelId),
            DefaultImageModelId = Fold(current.DefaultImageModelId, update.DefaultImageModelId),
            ReviewerModelId = Fold(current.ReviewerModelId, update.ReviewerModelId),
            DefaultAgentProfileId = Fold(current.DefaultAgentProfileId, update.DefaultAgentProfileId),
            ValidationFixProfileId = Fold(current.ValidationFixProfileId, update.ValidationFixProfileId),
            TriggerPromptLimit = Fold(current.TriggerPromptLimit, update.TriggerPromptLimit),
            TriggerPromptWindowSeconds = Fold(current.TriggerPromptWindowSeconds, update.TriggerPromptWindowSeconds),
            MaxRunningAgents = Fold(current.MaxRunningAgents, update.MaxRunningAgents),
            MaxConcurrentAgentOperations = Fold(current.MaxConcurrentAgentOperations, update.MaxConcurrentAgentOperations),
            AgentTaskboardLogRetentionDays = Fold(current.AgentTaskboardLogRetentionDays, update.AgentTaskboardLogRetentionDays),
            EnableAgentTaskboardLogging = Fold(current.EnableAgentTaskboardLogging, update.EnableAgentTaskboardLogging),
            IsolateSessions = Fold(current.IsolateSessions, update.IsolateSessions),
            ShowMinimap = Fold(current.ShowMinimap, update.ShowMinimap),
            EnableWebSocketTransport = Fold(current.EnableWebSocketTransport, update.EnableWebSocketTransport),
            EnableSseFallbackTransport = Fold(current.EnableSseFallbackTransport, update.EnableSseFallbackTransport),
            MaxImportExportSizeKB = Fold(current.MaxImportExportSizeKB, update.MaxImportExportSizeKB),
            SetupCompleted = Fold(current.SetupCompleted, update.SetupCompleted),
            EnvironmentColor = Fold(current.EnvironmentColor, update.EnvironmentColor),
            EnvironmentLabel = Fold(current.EnvironmentLabel, update.EnvironmentLabel),
        };
    }

    /// <summary>
    /// Decides one member. Traced for MaxRunningAgents stored as 4: an unspecified update gives 4,
    /// an update of 8 gives 8, and a clearing update gives Unspecified.
    /// </summary>
    private static PatchValue<T> Fold<T>(PatchValue<T> stored, PatchValue<T> update)
    {
        if (!update.IsSpecified)
        {
            return stored;
        }

        // A clear yields Unspecified rather than the clear itself, so the resulting patch keeps no
        // clear marker.
        return update.IsClear ? PatchValue<T>.Unspecified : update;
    }
}
