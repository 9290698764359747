/*
 * Overlay merges an update onto the stored patch member by member with the null-coalescing
 * operator and returns a new patch. Only null leaves a member alone: false, zero, an empty string
 * or an empty list in the update all count as set and replace what is stored. The update must not
 * be null, since each of its members is read directly.
 */
namespace Ixrovik.Settings;

/// <summary>Folds MCP access settings writes into what is stored.</summary>
public static class McpAccessConfigMerge
{
    /// <summary>
    /// The patch the store keeps after one update: each member the update sets replaces the stored
    /// one, and each it leaves null keeps what is stored. Neither argument is changed.
    /// </summary>
    public static McpAccessConfigPatch Overlay(McpAccessConfigPatch? stored, McpAccessConfigPatch update)
    {
        // A missing stored patch acts as one with every member null, so the result holds only what
        // the update sets; for example, update Enabled=true over null gives Enabled=true and every
        // other member null.
        var current = stored ?? new McpAccessConfigPatch();
        // The result is a new object, but its lists are the same List instances the update or
        // stored patch held, so changing a list in the result changes that argument's list too.
        // Example: stored RequestsPerMinutePerGrant 60 with an update of null keeps 60, while an
        // update of 0 gives 0.
        return new McpAccessConfigPatch
        {
            Enabled = update.Enabled ?? current.Enabled,
            PublicBaseUrl = update.PublicBaseUrl ?? current.PublicBaseUrl,
            Instructions = update.Instructions ?? current.Instructions,
            AllowedOrigins = update.AllowedOrigins ?? current.AllowedOrigins,
            AllowedRoles = update.AllowedRoles ?? current.AllowedRoles,
            ExcludePreviewAndDemoUsers = update.ExcludePreviewAndDemoUsers ?? current.ExcludePreviewAndDemoUsers,
            ToolSelectionIds = update.ToolSelectionIds ?? current.ToolSelectionIds,
            ReadOnlyToolSelectionIds = update.ReadOnlyToolSelectionIds ?? current.ReadOnlyToolSelectionIds,
            AllowedSkillIds = update.AllowedSkillIds ?? current.AllowedSkillIds,
            WriteScopeEnabled = update.WriteScopeEnabled ?? current.WriteScopeEnabled,
            AgentsScopeEnabled = update.AgentsScopeEnabled ?? current.AgentsScopeEnabled,
            ReadChecked = update.ReadChecked ?? current.ReadChecked,
            WriteChecked = update.WriteChecked ?? current.WriteChecked,
            AgentsChecked = update.AgentsChecked ?? current.AgentsChecked,
            AskBeforeWritesDefault = update.AskBeforeWritesDefault ?? current.AskBeforeWritesDefault,
            MaxAgentCostLimit = update.MaxAgentCostLimit ?? current.MaxAgentCostLimit,
            RequestsPerMinutePerGrant = update.RequestsPerMinutePerGrant ?? current.RequestsPerMinutePerGrant,
            StatusPollsPerMinutePerGrant = update.StatusPollsPerMinutePerGrant ?? current.StatusPollsPerMinutePerGrant,
            GlobalAnonymousRequestsPerMinute = update.GlobalAnonymousRequestsPerMinute ?? current.GlobalAnonymousRequestsPerMinute,
            MaxDynamicClients = update.MaxDynamicClients ?? current.MaxDynamicClients,
            CimdEnabled = update.CimdEnabled ?? current.CimdEnabled,
            DcrEnabled = update.DcrEnabled ?? current.DcrEnabled,
            AccessTokenLifetimeMinutes = update.AccessTokenLifetimeMinutes ?? current.AccessTokenLifetimeMinutes,
            RefreshTokenLifetimeDays = update.RefreshTokenLifetimeDays ?? current.RefreshTokenLifetimeDays,
            SigningSecretConnectionStringName = update.SigningSecretConnectionStringName ?? current.SigningSecretConnectionStringName,
        };
    }
}
