/*
 * Lists the workspace configurations; this interface offers no way to change them.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IWorkspaceStore
{
	IReadOnlyList<WorkspaceConfig> GetAll();
}
