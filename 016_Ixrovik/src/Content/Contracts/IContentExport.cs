using System.Text.Json;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// Self-contained export. <see cref="ExportAsync"/> returns a detached
    /// snapshot of one item — current fields, interior tree, and *internal*
    /// references rebased to the export's own root — plus the type metadata
    /// needed to re-create it. <see cref="ArchiveRootAsync"/> bundles that
    /// subtree with its own descendants for standalone restore. Internal only
    /// and **thin**: no migrations, settings schema, display packaging, or
    /// wire/HTTP mapping (downstream interfaces, see design/content-export.md).
    /// </summary>
    public interface IContentExport
    {
        /// <summary>
        /// Returns a detached snapshot whose internal references point at the export's own root,
        /// not at the live item.
        /// </summary>
        Task<ContentExportItem> ExportAsync(
            ContentRef reference,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Unlike ExportAsync, this bundles the subtree with its descendants.
        /// </summary>
        Task<ContentRootBackup> ArchiveRootAsync(
            ContentRef reference,
            CancellationToken cancellationToken = default);
    }
}
