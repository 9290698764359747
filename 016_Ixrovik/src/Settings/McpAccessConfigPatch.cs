/*
 * Every MCP access setting of McpAccessConfig appears here as a nullable member, and null means
 * the patch leaves that setting alone. System.Text.Json drops each null member when writing, and a
 * property that is absent on read stays null, so a stored patch round-trips with its unset members
 * still unset. McpAccessConfigMerge.Overlay folds later updates into a stored patch.
 */
using System.Text.Json.Serialization;

namespace Ixrovik.Settings;

/// <summary>
/// The administrator's MCP access settings stored over the shipped ones. A null member is not part of
/// the patch and is left out when written, so the shipped value shows through; an empty list is a
/// value and clears the shipped list.
/// </summary>
public class McpAccessConfigPatch
{
    /// <summary>
    /// WhenWritingNull affects only serialization; false is a value and is written, so an explicit
    /// false is kept as a setting.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Enabled { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PublicBaseUrl { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Instructions { get; set; }

    /// <summary>
    /// An empty list is not null, so it is written as [] and stays part of the patch.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? AllowedOrigins { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? AllowedRoles { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ExcludePreviewAndDemoUsers { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Guid>? ToolSelectionIds { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Guid>? ReadOnlyToolSelectionIds { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Guid>? AllowedSkillIds { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WriteScopeEnabled { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? AgentsScopeEnabled { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ReadChecked { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WriteChecked { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? AgentsChecked { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? AskBeforeWritesDefault { get; set; }

    /// <summary>
    /// Zero is a value here and is written; only null leaves the limit out.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? MaxAgentCostLimit { get; set; }

    /// <summary>
    /// The same holds for the rate limits below: 0 is stored as a setting and is never read as
    /// unset.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RequestsPerMinutePerGrant { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StatusPollsPerMinutePerGrant { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? GlobalAnonymousRequestsPerMinute { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxDynamicClients { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? CimdEnabled { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DcrEnabled { get; set; }

    /// <summary>
    /// The token lifetimes follow the same rule: only null lets the member drop out of the written
    /// JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? AccessTokenLifetimeMinutes { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RefreshTokenLifetimeDays { get; set; }

    /// <summary>
    /// An empty string is written and kept as this member's value; only null leaves it out.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SigningSecretConnectionStringName { get; set; }
}
