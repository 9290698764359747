/*
 * Request body pairing the user's query with its candidate list; Candidates starts empty rather
 * than null.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Ixrovik.Search;

public class AiSearchValidationRequest
{
	[JsonProperty("query")]
	public string Query { get; set; }

	[JsonProperty("candidates")]
	public List<AiSearchValidationCandidate> Candidates { get; set; } = new List<AiSearchValidationCandidate>();
}
