using System;
using Newtonsoft.Json;
using Ixrovik.ComponentProviders;
using Ixrovik.Serialization;

namespace Ixrovik.Operations;

/// <summary>
/// Request to add a component of one type to a page's placeholder. An add that also creates the
/// component's datasource carries the server-built creation intent and, once dispatched, the
/// provider's receipts (or the partial evidence of an uncertain outcome) its undo rests on.
/// </summary>
public class AddComponentOperation : ComponentInsertOperation
{
    public Guid ComponentTypeId { get; set; }

    public string ComponentName { get; set; }

    /// <summary>The added component's id, known once the add has landed.</summary>
    public string ComponentId { get; set; }

    /// <summary>Adds to the page's shared layout rather than its final layout.</summary>
    public bool AddToSharedLayout { get; set; }

    public string ComponentPath { get; set; }

    public string DataSource { get; set; }

    [ServerHistoryOnly]
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonIgnore]
    public ComponentDatasourceCreateParticipant DatasourceCreationIntent { get; set; }

    /// <summary>
    /// Set before the provider is asked, so an outcome that never came back is still known to
    /// have possibly reached the store.
    /// </summary>
    [ServerHistoryOnly]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool DatasourceAddDispatchAttempted { get; set; }

    [ServerHistoryOnly]
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonIgnore]
    public ComponentDatasourceLayoutReceipt DatasourceAddLayoutReceipt { get; set; }

    [ServerHistoryOnly]
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonIgnore]
    public ComponentDatasourceCreationReceipt DatasourceAddCreationReceipt { get; set; }

    [ServerHistoryOnly]
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonIgnore]
    public ComponentDatasourceAddPartialEvidence DatasourceAddPartialEvidence { get; set; }

    [ServerHistoryOnly]
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonIgnore]
    public Ixrovik.Content.ContentConditionalWriteReceipt DatasourceAddUndoReceipt { get; set; }

    /// <summary>
    /// The history listing's projection of whether the stored operation carries a creation
    /// intent, for a row read without its payload. Never stored or serialized.
    /// </summary>
    [DbIgnore, JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public bool DatasourceCreationIntentProjection { get; set; }

    /// <summary>Whether the add also creates the component's datasource.</summary>
    [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public bool HasDatasourceCreationIntent => DatasourceCreationIntent != null || DatasourceCreationIntentProjection;
}
