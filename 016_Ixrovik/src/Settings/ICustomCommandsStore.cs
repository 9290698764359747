/*
 * Two layers of custom command settings. One overall configuration is read with Get and changed
 * through a patch, and individual commands have their own create, read, update and delete by
 * SettingsId.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface ICustomCommandsStore
{
	CustomCommandsConfig Get();
	void Update(CustomCommandsConfigPatch patch);
	IReadOnlyList<CustomCommandConfig> GetCommands();
	CustomCommandConfig GetCommand(SettingsId id);
	SettingsId CreateCommand(CustomCommandConfig config);
	void UpdateCommand(CustomCommandConfig config);
	void DeleteCommand(SettingsId id);
}
