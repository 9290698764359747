using System.Collections.Generic;

namespace Ixrovik.Settings;

/// <summary>
/// Store for the MCP-client-facing authorization settings and the static-client directory.
/// </summary>
public interface IMcpAccessSettingsStore
{
	/// <summary>
	/// Returns the single access configuration; static clients are managed one by one.
	/// </summary>
	McpAccessConfig Get();

	void Update(McpAccessConfigPatch patch);

	IReadOnlyList<McpStaticClientConfig> GetStaticClients();

	SettingsId CreateStaticClient(McpStaticClientConfig client);

	void UpdateStaticClient(McpStaticClientConfig client);

	void DeleteStaticClient(SettingsId id);
}
