/*
 * Returns a settings item snapshot from Read, along with a text description of the source.
 */
namespace Ixrovik.Settings.Cutover;

public interface ISettingsItemSnapshotSource
{
	string Description { get; }

	SettingsItemSnapshot Read();
}
