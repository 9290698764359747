using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Codecs;
using Ixrovik.Magnolia.Protocol;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// A Magnolia item's values as an export, read as the acting person's own linked Magnolia user:
/// each field's canonical value in the scope it is kept in (an unlocalized field in the shared
/// scope, a localized one in each locale the site declares), and each value the codecs cannot
/// read faithfully as a refusal, never a guess.
/// </summary>
/// <remarks>Magnolia keeps no archive of an item's own root, so <see cref="ArchiveRootAsync"/> refuses.</remarks>
internal sealed class MagnoliaContentExport : IContentExport
{
    /// <summary>Why Magnolia archives no item's own root.</summary>
    internal const string ArchiveRootUnsupportedReason =
        "Magnolia keeps no archive of an item's own root: its delete exports the whole subtree, which the deletion's undo imports back. Nothing was read.";

    private readonly MagnoliaStoreReads _reads;
    private readonly MountReader _reader;

    internal MagnoliaContentExport(MagnoliaStoreReads reads, MountReader reader)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
    }

    public Task<ContentRootBackup> ArchiveRootAsync(ContentRef reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        throw new ContentWriteUnavailableException(ArchiveRootUnsupportedReason);
    }

    public async Task<ContentExportItem> ExportAsync(ContentRef reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Another store's coordinate, a workspace root, or an item the reader cannot read is no
        // item of this export: it answers nothing.
        if (!StringComparer.Ordinal.Equals(reference.StoreId, _reads.StoreId) || _reads.Roots.IsRoot(reference.ItemId))
            return null!;
        var node = await _reads.ItemAsync(_reader, reference.ItemId, reference.Locale, cancellationToken).ConfigureAwait(false);
        if (node is null)
            return null!;

        var schema = _reads.Schema;
        var type = _reads.Types.TypeOf(node);
        var shared = new List<ContentExportField>();
        var perLocale = schema.Locales.ToDictionary(locale => locale, _ => new List<ContentExportField>(), StringComparer.OrdinalIgnoreCase);
        var refusals = new List<ContentExportRefusal>();

        foreach (var field in MagnoliaFieldProjection.DefinitionsOf(node, type, schema))
        {
            foreach (var locale in field.Localized ? schema.Locales : [schema.DefaultLocale])
            {
                var read = field.File is not null
                    ? MagnoliaUploadFields.Read(node, field, schema, locale, _reads.StoreId, _reads.Identities.Known)
                    : MagnoliaValueCodec.Read(field, node.Property(field.PropertyIn(schema, locale)), _reads.StoreId, _reads.Identities.Known);
                if (!read.IsCovered)
                {
                    refusals.Add(new ContentExportRefusal(field.Name, read.Refusal!, field.Localized ? locale : null));
                    continue;
                }
                // A field that holds nothing is absent from the export, not an empty value.
                if (read.Canonical is null)
                    continue;

                var cell = new ContentExportField(field.FieldId, field.Name, read.Canonical, field.ConnectorKind);
                if (field.Localized)
                    perLocale[locale].Add(cell);
                else
                    shared.Add(cell);
            }
        }

        var parent = node.Record.Parent is { } parentUuid && Guid.TryParseExact(parentUuid, "D", out var parentId)
            && _reads.Identities.Known(NodeAddress.Of(node.Workspace, parentId)) is { } parentItem
                ? new ContentItemAddress(_reads.StoreId, parentItem)
                : null;
        return new ContentExportItem(
            new ContentItemAddress(_reads.StoreId, reference.ItemId),
            node.Name,
            type.Key,
            parent,
            shared,
            perLocale.Select(scope => new ContentExportLocale(scope.Key, scope.Value, [])).ToArray(),
            refused: refusals);
    }
}
