/*
 * One search hit sent for AI validation, serialized by Newtonsoft under lower-camel JSON names; Id
 * is what approval replies quote back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Ixrovik.Search;

public class AiSearchValidationCandidate
{
	[JsonProperty("id")]
	public string Id { get; set; }

	[JsonProperty("name")]
	public string Name { get; set; }

	[JsonProperty("path")]
	public string Path { get; set; }

	[JsonProperty("templateName")]
	public string TemplateName { get; set; }

	[JsonProperty("text")]
	public string Text { get; set; }
}
