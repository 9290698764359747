namespace Ixrovik.Settings;

/// <summary>
/// How MCP clients may reach this installation: whether the endpoint is on, who may sign in, which
/// tools and skills they see, the scopes offered, the request limits and the token lifetimes.
/// </summary>
public class McpAccessConfig
{
    public bool Enabled { get; set; }

    /// <summary>The origin clients reach this host at, without a path; empty uses the request's own.</summary>
    public string PublicBaseUrl { get; set; } = string.Empty;

    /// <summary>Text handed to clients when they connect.</summary>
    public string Instructions { get; set; } = string.Empty;

    public List<string> AllowedOrigins { get; set; } = new();
    public List<string> AllowedRoles { get; set; } = new();
    public bool ExcludePreviewAndDemoUsers { get; set; }
    public List<Guid> ToolSelectionIds { get; set; } = new();
    public List<Guid> ReadOnlyToolSelectionIds { get; set; } = new();
    public List<Guid> AllowedSkillIds { get; set; } = new();
    public bool WriteScopeEnabled { get; set; }
    public bool AgentsScopeEnabled { get; set; }

    /// <summary>The scopes ticked when the consent page opens.</summary>
    public bool ReadChecked { get; set; }
    public bool WriteChecked { get; set; }
    public bool AgentsChecked { get; set; }

    public bool AskBeforeWritesDefault { get; set; }
    public decimal MaxAgentCostLimit { get; set; }
    public int RequestsPerMinutePerGrant { get; set; }
    public int StatusPollsPerMinutePerGrant { get; set; }
    public int GlobalAnonymousRequestsPerMinute { get; set; }
    public int MaxDynamicClients { get; set; }

    /// <summary>Client ID metadata documents and dynamic client registration.</summary>
    public bool CimdEnabled { get; set; }
    public bool DcrEnabled { get; set; }

    public int AccessTokenLifetimeMinutes { get; set; }
    public int RefreshTokenLifetimeDays { get; set; }

    /// <summary>Connection string that holds the token signing secret.</summary>
    public string SigningSecretConnectionStringName { get; set; } = string.Empty;

    /// <summary>Copy including every list.</summary>
    public McpAccessConfig Clone()
    {
        var copy = (McpAccessConfig)MemberwiseClone();
        copy.AllowedOrigins = new List<string>(AllowedOrigins ?? new List<string>());
        copy.AllowedRoles = new List<string>(AllowedRoles ?? new List<string>());
        copy.ToolSelectionIds = new List<Guid>(ToolSelectionIds ?? new List<Guid>());
        copy.ReadOnlyToolSelectionIds = new List<Guid>(ReadOnlyToolSelectionIds ?? new List<Guid>());
        copy.AllowedSkillIds = new List<Guid>(AllowedSkillIds ?? new List<Guid>());
        return copy;
    }
}
