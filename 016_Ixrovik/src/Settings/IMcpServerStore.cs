/*
 * Create, read, update and delete for MCP server configurations, each addressed by its SettingsId.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IMcpServerStore
{
	IReadOnlyList<McpServerConfig> GetAll();
	McpServerConfig Get(SettingsId id);
	SettingsId Create(McpServerConfig config);
	void Update(McpServerConfig config);
	void Delete(SettingsId id);
}
