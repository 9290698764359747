/*
 * Holds what an edit operation keeps for removed components: their ids, restore data keyed by
 * string, and the datasource deletions expected. It also holds a history of those deletions, which
 * is kept only on the server.
 */
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Ixrovik.Serialization;
using Ixrovik.Content;
using Ixrovik.ComponentProviders;

namespace Ixrovik.Operations
{
  // Removes components from a composition (layout).

  public class RemoveComponentsOperation : EditOperation
  {
    public IList<string> ComponentIds { get; set; }
    public Dictionary<string, RestoreComponentData> RestoreData { get; set; }
    // Component datasource identities captured before removing components.
    public IList<ComponentDatasourceDeleteExpectation> DatasourceDeletes { get; set; }
    /// <summary>
    /// Carries ServerHistoryOnly. Newtonsoft skips it when null, and System.Text.Json ignores it
    /// entirely.
    /// </summary>
    [ServerHistoryOnly][JsonProperty(NullValueHandling = NullValueHandling.Ignore)][System.Text.Json.Serialization.JsonIgnore]
    public IList<ComponentDatasourceDeleteHistory> DatasourceDeleteHistory { get; set; }
    public bool DeleteSharedDatasources { get; set; } = false;

    [DbIgnore]
    public CompositionBase CompositionBase { get; set; }
  }

  /// <summary>
  /// Records one component's datasource delete: the revision expected before deletion, the delete
  /// receipt, a root backup and a restore receipt.
  /// </summary>
  public sealed class ComponentDatasourceDeleteHistory
  {
    public string ComponentId { get; set; }
    public ContentEditCoordinate Coordinate { get; set; }
    public string OriginalExpectedRevision { get; set; }
    public ContentConditionalWriteReceipt DeleteReceipt { get; set; }
    public ContentRootBackup RootBackup { get; set; }
    public ContentConditionalWriteReceipt RestoreReceipt { get; set; }
  }
}
