/*
 * Reads root settings whole and updates them by patch; GetOverrides also returns a patch, and
 * UnsupportedMembers lists names.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IRootSettingsStore
{
	RootSettings Get();
	void Update(RootSettingsPatch patch);
	RootSettingsPatch GetOverrides();
	IReadOnlyCollection<string> UnsupportedMembers { get; }
}
