/*
 * The two kinds a settings prune action can take: delete or update.
 */
namespace Ixrovik.Settings.Codecs;

public enum SettingsPruneActionKind
{
	Delete,

	Update
}
