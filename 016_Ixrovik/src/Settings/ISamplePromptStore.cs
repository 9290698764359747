/*
 * Lists the sample prompt configurations; this interface offers no way to change them.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface ISamplePromptStore
{
	IReadOnlyList<SamplePromptConfig> GetAll();
}
