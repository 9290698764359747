/*
 * Enumerations for the settings backend cutover: which backend is in use, the cutover phase, the
 * floor, how a marker read turned out, and the quorum kinds.
 */
namespace Ixrovik.Settings.Cutover;

public enum SettingsBackendKind
{
	Items,
	Sql
}

public enum SettingsBackendCutoverPhase
{
	ItemBacked,
	Imported,
	Verified,
	Guarded,
	CutoverPending,
	SqlActive,
	Finalized,
	RollbackPending,
	RolledBack,
	Writable,
	RetainedFenced
}

public enum SettingsBackendFloor
{
	Items,
	Sql
}

public enum SettingsBackendMarkerReadKind
{
	Absent,
	Valid,
	Ambiguous
}

public enum SettingsCutoverQuorumKind
{
	Guarded,
	SqlCompletion,
	RollbackStart,
	ItemsCompletion
}
