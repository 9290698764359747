/*
 * Shapes MCP access settings for the administration API. McpAccessSettingsDto.From copies a
 * McpAccessConfig and its static clients into one flat object. The controller then fills the
 * fields that depend on live state: SigningSecretFound, SuggestedPublicBaseUrl and Options.
 * McpStaticClientDto is both the body SaveStaticClient binds and each entry of StaticClients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Settings;
using Ixrovik.Users;

namespace Ixrovik.Mcp.Server;

/// <summary>
/// MCP access settings as the administration page and its API read them,
/// together with the client registrations.
/// </summary>
[PreserveNames]
public sealed class McpAccessSettingsDto
{
	public bool Enabled { get; set; }

	public string PublicBaseUrl { get; set; }

	public string Instructions { get; set; }

	public List<string> AllowedOrigins { get; set; }

	public List<string> AllowedRoles { get; set; }

	public bool ExcludePreviewAndDemoUsers { get; set; }

	public List<Guid> ToolSelectionIds { get; set; }

	public List<Guid> ReadOnlyToolSelectionIds { get; set; }

	public List<Guid> AllowedSkillIds { get; set; }

	public bool WriteScopeEnabled { get; set; }

	public bool AgentsScopeEnabled { get; set; }

	public bool ReadChecked { get; set; }

	public bool WriteChecked { get; set; }

	public bool AgentsChecked { get; set; }

	public bool AskBeforeWritesDefault { get; set; }

	public decimal MaxAgentCostLimit { get; set; }

	public int RequestsPerMinutePerGrant { get; set; }

	public int StatusPollsPerMinutePerGrant { get; set; }

	public int GlobalAnonymousRequestsPerMinute { get; set; }

	public int MaxDynamicClients { get; set; }

	public bool CimdEnabled { get; set; }

	public bool DcrEnabled { get; set; }

	public int AccessTokenLifetimeMinutes { get; set; }

	public int RefreshTokenLifetimeDays { get; set; }

	public string SigningSecretConnectionStringName { get; set; }

	/// <summary>
	/// Not set by From; the controller fills it from the settings provider.
	/// </summary>
	public bool SigningSecretFound { get; set; }

	/// <summary>
	/// Not set by From; derived per request from the request's scheme, host and port, and null when
	/// that cannot be resolved.
	/// </summary>
	public string SuggestedPublicBaseUrl { get; set; }

	/// <summary>
	/// Not set by From; filled from the tool and skill stores, tool folders and role names.
	/// </summary>
	public McpAccessSettingsOptions Options { get; set; }

	public List<McpStaticClientDto> StaticClients { get; set; }

	public static McpAccessSettingsDto From( McpAccessConfig config, IReadOnlyList<McpStaticClientConfig> clients )
	{
		// A null config throws, but a null client list is accepted and becomes an empty
		// StaticClients list.
		if ( config == null )
		{
			throw new ArgumentNullException( nameof( config ) );
		}

		// Null strings become empty strings and null lists become new empty lists. Present lists
		// are copied with ToList, so changes to the object do not reach the config's lists.
		return new McpAccessSettingsDto
		{
			Enabled = config.Enabled,
			PublicBaseUrl = config.PublicBaseUrl ?? string.Empty,
			Instructions = config.Instructions ?? string.Empty,
			AllowedOrigins = (config.AllowedOrigins ?? new List<string>()).ToList(),
			AllowedRoles = (config.AllowedRoles ?? new List<string>()).ToList(),
			ExcludePreviewAndDemoUsers = config.ExcludePreviewAndDemoUsers,
			ToolSelectionIds = (config.ToolSelectionIds ?? new List<Guid>()).ToList(),
			ReadOnlyToolSelectionIds = (config.ReadOnlyToolSelectionIds ?? new List<Guid>()).ToList(),
			AllowedSkillIds = (config.AllowedSkillIds ?? new List<Guid>()).ToList(),
			WriteScopeEnabled = config.WriteScopeEnabled,
			AgentsScopeEnabled = config.AgentsScopeEnabled,
			ReadChecked = config.ReadChecked,
			WriteChecked = config.WriteChecked,
			AgentsChecked = config.AgentsChecked,
			AskBeforeWritesDefault = config.AskBeforeWritesDefault,
			MaxAgentCostLimit = config.MaxAgentCostLimit,
			RequestsPerMinutePerGrant = config.RequestsPerMinutePerGrant,
			StatusPollsPerMinutePerGrant = config.StatusPollsPerMinutePerGrant,
			GlobalAnonymousRequestsPerMinute = config.GlobalAnonymousRequestsPerMinute,
			MaxDynamicClients = config.MaxDynamicClients,
			CimdEnabled = config.CimdEnabled,
			DcrEnabled = config.DcrEnabled,
			AccessTokenLifetimeMinutes = config.AccessTokenLifetimeMinutes,
			RefreshTokenLifetimeDays = config.RefreshTokenLifetimeDays,
			SigningSecretConnectionStringName = config.SigningSecretConnectionStringName ?? string.Empty,
			StaticClients = (clients ?? Array.Empty<McpStaticClientConfig>()).Select( McpStaticClientDto.From ).ToList()
		};
	}
}

/// <summary>A preconfigured client, in the request and the answer alike.</summary>
[PreserveNames]
public sealed class McpStaticClientDto
{
	/// <summary>
	/// Nullable so a request can leave it out; null or an empty Guid tells SaveStaticClient to
	/// create a new client.
	/// </summary>
	[JsonProperty( "id" )]
	public Guid? Id { get; set; }

	[JsonProperty( "clientId" )]
	public string ClientId { get; set; }

	[JsonProperty( "clientName" )]
	public string ClientName { get; set; }

	/// <summary>
	/// May be null in a request; SaveStaticClient treats null as an empty list.
	/// </summary>
	[JsonProperty( "redirectUris" )]
	public List<string> RedirectUris { get; set; }

	[JsonProperty( "confidential" )]
	public bool Confidential { get; set; }

	[JsonProperty( "clientSecretConnectionStringName" )]
	public string ClientSecretConnectionStringName { get; set; }

	/// <summary>
	/// Always sets Id from the stored client. The client name and the connection string name are
	/// copied exactly as stored, without replacing null values.
	/// </summary>
	public static McpStaticClientDto From( McpStaticClientConfig client )
	{
		return new McpStaticClientDto
		{
			Id = client.Id.Value,
			ClientId = client.ClientId,
			ClientName = client.ClientName,
			RedirectUris = (client.RedirectUris ?? new List<string>()).ToList(),
			Confidential = client.Confidential,
			ClientSecretConnectionStringName = client.ClientSecretConnectionStringName
		};
	}
}
