namespace Ixrovik.Export;

/// <summary>
/// Platform/provider extension point: optional per-item export filtering.
/// Injection must happen before the FileProvider snapshot is built.
/// </summary>
public interface IItemExportFilter
{
    /// <summary>
    /// Returns true to leave the item out of the export; register before the snapshot is built.
    /// </summary>
    bool ShouldSkipItem(ExportItemCoordinate item);
}
