/*
 * Returns the id of the active rendering rule, under the JSON name activeRuleId.
 */
using Newtonsoft.Json;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class SetActiveRenderingRuleResponse
    {
        [JsonProperty("activeRuleId")]
        public string? ActiveRuleId { get; set; }
    }
}
