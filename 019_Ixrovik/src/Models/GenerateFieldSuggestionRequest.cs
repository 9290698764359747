/*
 * Carries the same inputs as the field action request, plus the field's current text in
 * FieldValue.
 */
using System.Collections.Generic;

namespace Ixrovik.Models
{
  public class GenerateFieldSuggestionRequest
  {
    public Operations.ItemDescriptor Item { get; set; }
    public string PageItem { get; set; }
    public string FieldId { get; set; }
    public string FieldValue { get; set; }
    public string Action { get; set; }
    public string SelectedText { get; set; }
    public Dictionary<string, string> Parameters { get; set; }
  }
}
