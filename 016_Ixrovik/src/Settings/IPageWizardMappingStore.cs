/*
 * Lists the page wizard mappings; this interface offers no way to change them.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IPageWizardMappingStore
{
	IReadOnlyList<PageWizardMappingConfig> GetMappings();
}
