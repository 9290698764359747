/*
 * Read-only view of the settings backend during cutover: backend kind, phase and epoch, plus
 * fencing, ambiguity and reachability flags. It also carries a reason, the floor, the marker read
 * result, and readiness, checksum and guard values.
 */
namespace Ixrovik.Settings.Cutover;

public interface ISettingsBackendState
{
	SettingsBackendKind Kind { get; }

	SettingsBackendCutoverPhase Phase { get; }

	long Epoch { get; }

	bool Fenced { get; }

	bool Ambiguous { get; }

	bool Unreachable { get; }

	string Reason { get; }

	SettingsBackendFloor Floor { get; }

	SettingsBackendMarkerReadKind Marker { get; }

	int FenceProtocol { get; }

	string CutoverReady { get; }

	string DefaultsChecksum { get; }

	bool GuardArmed { get; }
}
