/*
 * Presents a TYPO3 page scope as a filterable, paged table of its child pages. Serves decides
 * whether a scope qualifies, either as the pages root or as an item that reads back as a page.
 * TypesBelow and EntriesAsync call it first and return null when it fails. EntriesAsync reads up
 * to ScopeCap children, filters them, builds rows, then cuts out the requested window.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Content;
using Ixrovik.Extensions.Query;
using Ixrovik.Integrations.Kit;
using Ixrovik.Typo3.Protocol.Answers;
using System.Linq;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// Query one TYPO3 content scope as the generic page/item table.
/// </summary>
internal sealed class Typo3EntryQuery(Typo3StoreReads reads,
    MountReader reader) : IEntryQueryExtension
{
    /// <summary>Default rows for one window.</summary>
    public const int DefaultTake = 50;

    /// <summary>Rows returned by one window.</summary>
    public const int MaxTake = 200;

    /// <summary>Children scanned by one scope query.</summary>
    public const int ScopeCap = 1000;

    // ── surface ──────────────────────────────────────────────────────────────

    /// <inheritdoc />
    public bool Serves(Guid scopeId)
    {
        // An empty id, or a reader whose Reads is false, is never served.
        if (scopeId == Guid.Empty || !reader.Reads) return false;
        if (scopeId == reads.PagesRoot) return true;
        ContentPrefetch.Hold(reads.StoreId, scopeId);
        var item = reads.Point(reader, scopeId, 0, nameof(Serves));
        return item is { Kind: Typo3ItemKind.Page };
    }

    /// <inheritdoc />
    public ContentQueryTypesResult? TypesBelow(Guid scopeId) => !Serves(scopeId) ? null :
        new([.. reads.Types.All.Where(type => type.Table == "pages")
            .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .Select(type => new ContentQueryType(type.Key, type.Name))], truncated: false);

    /// <inheritdoc />
    public bool ListsPaths => true;

    /// <inheritdoc />
    public async Task<ContentQueryResult?> EntriesAsync(ContentQueryRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Returns null when the window pattern does not match, such as when Of returns null, or
        // when the scope is not served.
        if (EntryQueryWindow.Of(request, DefaultTake, MaxTake) is not var (scopeId, skip, take) ||
            !Serves(scopeId)) return null;
        // Blank filters become null, which means no filtering; otherwise they are trimmed.
        var text = string.IsNullOrWhiteSpace(request.Text) ? null : request.Text.Trim();
        var type = string.IsNullOrWhiteSpace(request.ContentTypeId) ? null : request.ContentTypeId.Trim();
        var children = await reads.ChildrenAsync(reader, scopeId, 0, 0, ScopeCap, cancellationToken)
            .ConfigureAwait(false);
        if (!children.HasValue) return null;
        var browse = new Typo3ContentBrowse(reads, reader);
        // Rows are filtered before skip/take, so rows.Count is the total of matches among the
        // scanned children, not of the whole scope.
        var rows = children.Value.Items.Where(Match).Select(page => Row(browse, page)).ToList();
        var paged = rows.Skip(skip).Take(take).ToList();
        // Only the rows in the returned window are handed to Hold.
        ContentPrefetch.Hold(reads.StoreId, paged.Select(row => row.Id));
        return ContentQueryPage.Offset(rows.Count, paged, skip, children.Value.More);

        // The type must equal the page's key exactly; the text is a case-insensitive substring, so
        // "news" matches "Latest News".
        bool Match(Typo3Item page) =>
            (type is null || string.Equals(KeyOf(page), type, StringComparison.Ordinal)) &&
            (text is null || browse.DisplayNameOf(page, 0).Contains(text, StringComparison.OrdinalIgnoreCase));
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    private string KeyOf(Typo3Item page)
    {
        // Prefers coordinate 0 and falls back to Any.
        var coordinate = page.Coordinate(0) ?? page.Any!;
        return reads.Types.TypeOf(coordinate.Table, coordinate.Type).Key;
    }

    private ContentQueryRow Row(Typo3ContentBrowse browse, Typo3Item page)
    {
        var coordinate = page.Coordinate(0) ?? page.Any!;
        var type = reads.Types.TypeOf(coordinate.Table, coordinate.Type);
        // A null chain is passed to PlaceOf as an empty array.
        return new(page.Id, browse.DisplayNameOf(page, 0), Typo3StoreReads.PlaceOf(reads.Chain(reader, page, 0) ?? [], page), type.Key, type.Name,
            updatedUtc: null, publication: Typo3ContentBrowse.PublicationOf(coordinate));
    }
}
