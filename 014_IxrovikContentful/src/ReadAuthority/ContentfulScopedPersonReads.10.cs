using System.Text.Json.Nodes;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.ReadAuthority;

internal sealed partial class ContentfulScopedPersonReads
{
    /// <summary>
    /// Reads one kind's ids of a level in one batch and files each as held or withheld. An id the
    /// batch queued, or an entry it returned without its type, gets an exact single read; an id
    /// the batch did not find is withheld. Ids read only for presence are held for presence.
    /// </summary>
    private async Task ReadKindAsync(
        ContentfulResourceKind kind,
        IReadOnlyList<string> ids,
        bool named,
        IReadOnlySet<Guid>? presenceOnly,
        CancellationToken cancellationToken)
    {
        if (ids.Count == 0)
        {
            return;
        }

        var batch = await _reader.BatchAsync(_keyed, kind, ids, null, cancellationToken).ConfigureAwait(false);
        foreach (var id in ids)
        {
            if (batch.Queued.Contains(id, StringComparer.Ordinal)
                || (batch.Found.TryGetValue(id, out var found) && IsUntypedEntry(kind, found)))
            {
                await OneAsync(kind, id, true, cancellationToken).ConfigureAwait(false);
            }
            else if (batch.Found.TryGetValue(id, out var document))
            {
                var itemId = kind == ContentfulResourceKind.Asset ? ContentfulIds.Asset(id) : ContentfulIds.Entry(id);
                Take(kind, id, document, batch.ReadUtc, presenceOnly?.Contains(itemId) == true);
            }
            else
            {
                Withhold(kind, id);
            }
        }
    }

    /// <summary>The kind and sys id of an item this copy holds; null when it holds none.</summary>
    private (ContentfulResourceKind Kind, string SysId)? ScopedTargetOf(Guid itemId)
    {
        lock (_gate)
        {
            return _held.TryGetValue(itemId, out var held) ? (held.Kind, held.SysId) : null;
        }
    }

    /// <summary>
    /// Reads one page of the entries that link to the item and takes them into this copy; the
    /// read is remembered as done, and as cut when the space holds more linkers than the page.
    /// Answers whether the read was cut.
    /// </summary>
    private async Task<bool> EnsureLinkersAsync(
        (ContentfulResourceKind Kind, string SysId) target, CancellationToken cancellationToken)
    {
        var itemId = target.Kind == ContentfulResourceKind.Asset ? ContentfulIds.Asset(target.SysId) : ContentfulIds.Entry(target.SysId);
        var page = await _reader.LinksAsync(_keyed, target.Kind, target.SysId, LinkerPageLimit, 0, null, cancellationToken)
            .ConfigureAwait(false);
        foreach (var linker in page.Items)
        {
            if ((linker["sys"] as JsonObject)?["id"] is JsonValue value && value.TryGetValue<string>(out var linkerId))
            {
                Take(ContentfulResourceKind.Entry, linkerId, linker, page.ReadUtc);
            }
        }

        var cut = page.Total is { } total && total > page.Items.Count;
        lock (_gate)
        {
            _linkersRead.Add(itemId);
            if (cut)
            {
                _linkersCut.Add(itemId);
            }
        }

        return cut;
    }

    /// <summary>One list page of the entries of every given model.</summary>
    private static ContentfulQuery EntriesOfTypesQuery(IEnumerable<ContentfulModelType> types) =>
        ContentfulQuery.Entries().OfTypes(types.Select(type => type.Id)).AsListPage();
}
