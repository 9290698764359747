/*
 * Shapes for the operation impact check. The response combines the count and users of external
 * changes with a summary sentence and some sample operations.
 */
using System;

namespace Ixrovik.Models
{
  public class OperationImpactRequest
  {
    public string OperationId { get; set; }
    /// <summary>
    /// Compared case-insensitively with "undo". Null or any other text is treated as redo.
    /// </summary>
    public string Action { get; set; }  // "undo" or "redo"
  }

  public class OperationImpactResponse
  {
    public bool HasExternalChanges { get; set; }
    public int ExternalChangesCount { get; set; }
    public string[] ExternalUsers { get; set; }
    public string AffectedSummary { get; set; }
    /// <summary>
    /// Sample operations trimmed to what the client needs to display them.
    /// </summary>
    public System.Collections.Generic.List<OperationSummary> SampleOperations { get; set; }
  }

  public class OperationSummary
  {
    public string Id { get; set; }
    public string Type { get; set; }
    public string Title { get; set; }
    public string Username { get; set; }
    public DateTime Date { get; set; }
  }
}
