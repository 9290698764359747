/*
 * Records a component duplication: the source ids, the resulting ids, and an old-to-new id map
 * that Newtonsoft omits.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Operations;

public class DuplicateComponentsOperation : ComponentInsertOperation
{
	public List<string> SourceComponentIds { get; set; }

	[JsonIgnore]
	public Dictionary<string, string> IdMap { get; set; }

	public List<string> ComponentIds { get; set; }
}
