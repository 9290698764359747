using System;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Moves a component from a page's inline renderings into the shared renderings
  /// of a folder.
  /// </summary>
  public class ConvertToSharedOperation : EditOperation
  {
    /// <summary>The inline component to convert.</summary>
    public string ComponentId { get; set; }

    /// <summary>The folder that receives the component.</summary>
    public string TargetFolderId { get; set; }

    /// <summary>Where the component belongs if the conversion is undone.</summary>
    public Guid OriginalParentId { get; set; }

    /// <summary>Datasource item the conversion moved; <c>Guid.Empty</c> when it had none.</summary>
    public Guid DatasourceItemId { get; set; }

    /// <summary>Datasource item name before conversion.</summary>
    public string OriginalDatasourceName { get; set; }
  }
}
