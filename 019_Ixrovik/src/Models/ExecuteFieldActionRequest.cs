/*
 * Request body for ExecuteFieldAction. The controller passes each value unchanged to the edit
 * service.
 */
namespace Ixrovik.Models
{
  public class ExecuteFieldActionRequest
  {
    public Ixrovik.Operations.ItemDescriptor Item { get; set; }
    public string PageItem { get; set; }
    public string FieldId { get; set; }
    public string Action { get; set; }
    public string SelectedText { get; set; }
    public System.Collections.Generic.Dictionary<string, string> Parameters { get; set; }
  }
}
