using System.Collections.Generic;
using Newtonsoft.Json;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// The answer when a component needs its datasource prepared first: the intent to pass back
    /// when adding the component, the fields the new datasource can take, and what to do next.
    /// </summary>
    [PreserveNames]
    public class ComponentDatasourceIntentResult
    {
        [JsonProperty("datasourceIntent")]
        public Dictionary<string, object> DatasourceIntent { get; set; }

        [JsonProperty("writableFields")]
        public IReadOnlyList<CompositionContentField> WritableFields { get; set; }

        [JsonProperty("instruction")]
        public string Instruction { get; set; }
    }
}
