using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Represents an operation to import items from Sitecore YAML.
  /// </summary>
  public class ImportItemsOperation : EditOperation
  {
    /// <summary>
    /// Gets or sets the target parent item where items will be imported.
    /// </summary>
    public ItemDescriptor TargetItem { get; set; }

    /// <summary>
    /// Gets or sets the original Sitecore YAML content.
    /// </summary>
    public string Yaml { get; set; }

    /// <summary>
    /// Gets or sets whether items should be restored to their original parents
    /// as stored in the YAML (true) or created as children of the target item (false).
    /// </summary>
    public bool RestoreToOriginalParents { get; set; }

    /// <summary>
    /// Gets or sets the list of item IDs that were created during the import.
    /// </summary>
    public List<Guid> CreatedItemIds { get; set; }

    /// <summary>
    /// Gets or sets the count of successfully imported items.
    /// </summary>
    public int SuccessCount { get; set; }

    /// <summary>
    /// Gets or sets the count of failed item imports.
    /// </summary>
    public int FailureCount { get; set; }

    /// <summary>
    /// Gets or sets detailed results for each item import attempt.
    /// </summary>
    [DbIgnore]
    public List<ImportItemResult> Results { get; set; }

    /// <summary>
    /// Gets or sets a summary description of the operation.
    /// </summary>
    [DbIgnore]
    public string Summary { get; set; }

    /// <summary>
    /// Result and summary fields are marked DbIgnore, so after reload only the counts and created
    /// ids remain.
    /// </summary>
    public ImportItemsOperation()
      : base()
    {
    }
  }

  /// <summary>
  /// Represents the result of importing a single item.
  /// </summary>
  public class ImportItemResult
  {
    /// <summary>
    /// Gets or sets the original item ID from the YAML.
    /// </summary>
    public string ItemId { get; set; }

    /// <summary>
    /// Gets or sets the original item name from the YAML.
    /// </summary>
    public string ItemName { get; set; }

    /// <summary>
    /// Gets or sets the original item path from the YAML.
    /// </summary>
    public string ItemPath { get; set; }

    /// <summary>
    /// Gets or sets whether the import was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Gets or sets the created item descriptor if successful.
    /// </summary>
    public ItemDescriptor CreatedItem { get; set; }

    /// <summary>
    /// Gets or sets the error message if the import failed.
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Parameterless constructor for deserialization.
    /// </summary>
    public ImportItemResult()
    {
    }
  }
}
