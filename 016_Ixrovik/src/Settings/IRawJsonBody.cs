/*
 * Returns a raw JSON body as a Newtonsoft JToken through its Read method.
 */
using Newtonsoft.Json.Linq;

namespace Ixrovik.Settings;

public interface IRawJsonBody
{
	JToken Read();
}
