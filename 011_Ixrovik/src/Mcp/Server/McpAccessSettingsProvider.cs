/*
 * Builds the effective MCP access settings by reading a tenant config and static client list from
 * the store, normalizing and clamping every value, and looking up secrets through a
 * connection-string lookup. Get is the entry point and supplies the host's connection strings and
 * kill switch to the static Resolve, which is also callable with injected inputs. Resolve does not
 * fail on bad configuration. It records each issue as a readable entry in Problems and leaves the
 * server disabled where needed. Get turns any exception into a disabled result, so callers always
 * receive a settings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Hosting;
using Ixrovik.Settings;

namespace Ixrovik.Mcp.Server
{
	/// <summary>
	/// Resolved, connection-bound MCP access configuration: tenant <see cref="McpAccessSettings"/> plus
	/// the signing secret read from the referenced connection string and the host kill switch.
	/// </summary>
	public class McpAccessSettingsProvider
	{
		/// <summary>
		/// Host boolean setting read by Get with a default of true, so the server can only be
		/// switched off by setting it explicitly to false.
		/// </summary>
		public const string KillSwitchSettingName = "Ixrovik.Mcp.Enabled";

		private readonly IMcpAccessSettingsStore _store;
		private readonly ITraceLog _traceLog;

		public McpAccessSettingsProvider(IMcpAccessSettingsStore store, ITraceLog traceLog)
		{
			_store = store ?? throw new ArgumentNullException(nameof(store));
			// The trace log may be null; Get guards each use with a null-conditional call.
			_traceLog = traceLog;
		}

		/// <summary>
		/// Reads the settings for the current Ixrovik instance. Failures never throw: the provider
		/// returns a settings object with <see cref="McpAccessSettings.Enabled"/> false and explains why.
		/// </summary>
		public McpAccessSettings Get()
		{
			try
			{
				// A null config from the store makes Resolve throw ArgumentNullException, which
				// the catch below turns into a disabled result.
				return Resolve(_store.Get(), _store.GetStaticClients(), HostSettings.GetConnectionString,
					HostSettings.GetBoolSetting(KillSwitchSettingName, true));
			}
			catch (Exception exception)
			{
				_traceLog?.Error<McpAccessSettingsProvider>("Reading the MCP access settings failed; the MCP server stays disabled.", exception);
				return new McpAccessSettings { Enabled = false, Problems = { "The MCP access settings could not be read: " + exception.Message } };
			}
		}

		/// <summary>
		/// Pure mapping from raw config to settings: the same inputs give the same result, with
		/// problems appended in the order the checks run.
		/// </summary>
		public static McpAccessSettings Resolve(McpAccessConfig config, IReadOnlyList<McpStaticClientConfig> staticClients,
			Func<string, string> connectionString, bool killSwitchOn)
		{
			if (config == null) throw new ArgumentNullException(nameof(config));

			McpAccessSettings settings = new McpAccessSettings
			{
				Enabled = config.Enabled,
				PublicBaseUrl = Blank(config.PublicBaseUrl),
				AllowedOrigins = Distinct(config.AllowedOrigins),
				AllowedRoles = Distinct(config.AllowedRoles),
				ExcludePreviewAndDemoUsers = config.ExcludePreviewAndDemoUsers,
				ToolSelectionIds = (config.ToolSelectionIds ?? new List<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList(),
				ReadOnlyToolSelectionIds = (config.ReadOnlyToolSelectionIds ?? new List<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList(),
				AllowedSkillIds = (config.AllowedSkillIds ?? new List<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList(),
				WriteScopeEnabled = config.WriteScopeEnabled,
				AgentsScopeEnabled = config.AgentsScopeEnabled,
				ReadChecked = config.ReadChecked,
				WriteChecked = config.WriteChecked,
				AgentsChecked = config.AgentsChecked,
				AskBeforeWritesDefault = config.AskBeforeWritesDefault,
				MaxAgentCostLimit = Math.Max(0m, Math.Min(1000m, config.MaxAgentCostLimit)),
				RequestsPerMinutePerGrant = Clamp(config.RequestsPerMinutePerGrant, 1, 6000),
				StatusPollsPerMinutePerGrant = Clamp(config.StatusPollsPerMinutePerGrant, 1, 600),
				GlobalAnonymousRequestsPerMinute = Clamp(config.GlobalAnonymousRequestsPerMinute, 1, 60000),
				MaxDynamicClients = Clamp(config.MaxDynamicClients, 0, 100000),
				CimdEnabled = config.CimdEnabled,
				DcrEnabled = config.DcrEnabled,
				AccessTokenLifetimeMinutes = Clamp(config.AccessTokenLifetimeMinutes, 5, 24 * 60),
				RefreshTokenLifetimeDays = Clamp(config.RefreshTokenLifetimeDays, 1, 365)
			};

			string instructions = Blank(config.Instructions);
			// The cap counts characters, not bytes, so 5000 characters are cut to exactly 4096.
			if (instructions != null && instructions.Length > 4096)
			{
				instructions = instructions.Substring(0, 4096);
				settings.Problems.Add("Instructions are longer than 4 KB and were cut off.");
			}
			settings.Instructions = instructions;

			string secretConnectionStringName = Blank(config.SigningSecretConnectionStringName);
			// A blank name keeps whatever default name the settings object already carries, and
			// that name is then used for the lookup and in the problem text.
			if (secretConnectionStringName != null)
			{
				settings.SigningSecretConnectionStringName = secretConnectionStringName;
			}
			settings.SigningSecret = ResolveSecret(connectionString, settings.SigningSecretConnectionStringName);
			if (!settings.HasSecret)
			{
				settings.Problems.Add("The connection string \"" + settings.SigningSecretConnectionStringName + "\" with a secret of at least 16 characters is missing, so the MCP server stays disabled.");
			}
			if (!settings.AllowedRoles.Any())
			{
				settings.Problems.Add("No role is listed under Allowed Roles, so only administrators can connect.");
			}
			if (!settings.ToolSelectionIds.Any())
			{
				settings.Problems.Add("No tools are selected, so MCP clients see no tools.");
			}

			foreach (McpStaticClientConfig clientConfig in staticClients ?? Array.Empty<McpStaticClientConfig>())
			{
				string clientId = Blank(clientConfig?.ClientId);
				if (clientId == null) continue;
				// The first entry with a given client id wins, and later duplicates are reported
				// and skipped.
				if (settings.FindStaticClient(clientId) != null)
				{
					settings.Problems.Add("Static client id \"" + clientId + "\" is configured twice; the second entry is ignored.");
					continue;
				}

				McpStaticClient client = new McpStaticClient
				{
					Id = clientConfig.Id.Value,
					ClientId = clientId,
					ClientName = Blank(clientConfig.ClientName) ?? clientId,
					RedirectUris = Distinct(clientConfig.RedirectUris),
					Confidential = clientConfig.Confidential
				};
				if (client.Confidential)
				{
					client.ClientSecret = ResolveSecret(connectionString, clientConfig.ClientSecretConnectionStringName);
					// A confidential client with no resolvable secret is dropped entirely rather
					// than added without a secret.
					if (string.IsNullOrEmpty(client.ClientSecret))
					{
						settings.Problems.Add("Static client \"" + clientId + "\" is confidential but its secret connection string is missing; it is ignored.");
						continue;
					}
				}
				settings.StaticClients.Add(client);
			}

			// Applied last so the kill switch overrides config.Enabled while the earlier problems
			// stay listed.
			if (!killSwitchOn)
			{
				settings.Enabled = false;
				settings.Problems.Add("The MCP server is switched off by the host setting " + KillSwitchSettingName + ".");
			}
			return settings;
		}

		/// <summary>
		/// Resolves the OAuth signing secret: reads the named connection string through
		/// <see cref="HostSettings.GetConnectionString"/> and accepts either a plain secret value or a
		/// SQL connection string fragment with a <c>Secret</c>/<c>Key</c> part.
		/// </summary>
		public static string ResolveSecret(Func<string, string> connectionString, string connectionStringName)
		{
			if (connectionString == null || string.IsNullOrWhiteSpace(connectionStringName)) return null;
			string raw = connectionString(connectionStringName.Trim());
			if (string.IsNullOrWhiteSpace(raw)) return null;

			raw = raw.Trim();
			// A value with no '=' is taken as the secret itself, for example "abc123" returns
			// "abc123".
			if (!raw.Contains("="))
			{
				return raw;
			}
			// For "Server=db;Secret= s3cr3t ", the second segment matches and " s3cr3t " is
			// trimmed to "s3cr3t". The first Secret or Key segment found wins.
			foreach (string segment in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int separator = segment.IndexOf('=');
				// Skips segments with no '=' or with an empty key, such as "=value".
				if (separator <= 0) continue;
				string key = segment.Substring(0, separator).Trim();
				if (string.Equals(key, "Secret", StringComparison.OrdinalIgnoreCase) || string.Equals(key, "Key", StringComparison.OrdinalIgnoreCase))
				{
					return segment.Substring(separator + 1).Trim();
				}
			}
			// If no Secret or Key part exists, the whole trimmed string is used as the secret.
			return raw;
		}

		/// <summary>
		/// Maps null, empty and whitespace-only values to null and trims the rest, so later checks
		/// only need a null test.
		/// </summary>
		private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

		/// <summary>
		/// Trims before deduplicating case-insensitively, so " A" and "a" collapse to the first one
		/// seen, "A". A null input gives an empty list.
		/// </summary>
		private static List<string> Distinct(IEnumerable<string> values)
			=> (values ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

		private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
	}
}
