/*
 * Lists the home quick action configurations; this interface offers no way to change them.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IHomeQuickActionStore
{
	IReadOnlyList<HomeQuickActionConfig> GetAll();
}
