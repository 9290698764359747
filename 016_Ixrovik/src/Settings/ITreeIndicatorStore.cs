/*
 * Lists the tree indicator configurations; this interface offers no way to change them.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface ITreeIndicatorStore
{
	IReadOnlyList<TreeIndicatorConfig> GetAll();
}
