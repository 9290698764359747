/*
 * Two staging enumerations: whether to overwrite or skip an import, and the state a staged row is
 * in.
 */
namespace Ixrovik.Settings.Cutover;

public enum SettingsImportDecision
{
	Overwrite,
	Skip
}

public enum SettingsImportRowState
{
	Staged,
	Adopted,
	Promoted,
	Superseded,
	Reverted
}
