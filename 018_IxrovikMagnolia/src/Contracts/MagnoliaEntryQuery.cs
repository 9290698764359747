using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Query;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Entry queries below a Magnolia scope through the <see cref="IEntryQueryExtension"/> contract.
/// Only the website workspace and page nodes serve; default take 50, capped at 200.
/// </summary>
internal sealed class MagnoliaEntryQuery : IEntryQueryExtension
{
    public const int DefaultTake = 50;
    public const int MaxTake = 200;

    /// <summary>Number of rows a filtered query reads from a scope.</summary>
    public const int ScopeCap = 1000;

    private readonly MagnoliaStoreReads _reads;
    private readonly MountReader _reader;

    public MagnoliaEntryQuery(MagnoliaStoreReads reads, MountReader reader)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
    }

    /// <inheritdoc />
    public bool Serves(Guid scopeId)
    {
        // Empty ids and a reader that cannot read answer false before any store access.
        if (scopeId == Guid.Empty || !_reader.Reads)
        {
            return false;
        }
        // A workspace root: only the website workspace serves.
        var workspace = _reads.Roots.WorkspaceOf(scopeId);
        if (workspace is not null)
        {
            // Any other workspace root answers false here without a node read.
            return workspace == "website";
        }
        // A non-workspace root never serves and is not read.
        if (_reads.Roots.IsRoot(scopeId))
        {
            return false;
        }
        // Held before the point read, so the scope node itself is marked for prefetching even when
        // it turns out not to be a page.
        ContentPrefetch.Hold(_reads.StoreId, scopeId);
        var node = _reads.Point(_reader, scopeId, nameof(Serves));
        return node is not null && node.Kind == MagnoliaNodeKind.Page;
    }

    /// <inheritdoc />
    public ContentQueryTypesResult? TypesBelow(Guid scopeId)
    {
        if (!Serves(scopeId))
        {
            return null;
        }
        // The store's template set, narrowed to pages, ordered by name.
        var types = _reads.Types.All
            .Where(type => type.Template is { Type: "page" })
            .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .Select(type => new ContentQueryType(type.Key, type.Name))
            .ToList();
        // The types list all page templates of the store, not only those present below the scope,
        // hence not authoritative.
        return new ContentQueryTypesResult(types, truncated: false);
    }

    /// <inheritdoc />
    public bool ListsPaths => true;

    /// <inheritdoc />
    public async Task<ContentQueryResult?> EntriesAsync(
        ContentQueryRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        var window = EntryQueryWindow.Of(request, DefaultTake, MaxTake);
        if (window is null || !Serves(window.ScopeId))
        {
            return null;
        }
        var (scope, skip, take) = window;
        // Whitespace-only text or type means no filter; trimming lets padded input still match.
        var text = string.IsNullOrWhiteSpace(request.Text) ? null : request.Text.Trim();
        // ContentTypeId is the template KEY on this store (the same id the type picker and rows carry).
        var type = string.IsNullOrWhiteSpace(request.ContentTypeId) ? null : request.ContentTypeId.Trim();

        // Unfiltered: the store's own windowing plus the reader's total — one round-trip.
        if (text is null && type is null)
        {
            var direct = await _reads.ChildrenAsync(_reader, scope, skip, take, cancellationToken).ConfigureAwait(false);
            // A null result means the scope node no longer exists; the query then answers null
            // rather than an empty page.
            if (direct is not var (nodes, total))
            {
                return null; // node gone
            }
            var rows = nodes.Select(Row).ToList();
            ContentPrefetch.Hold(_reads.StoreId, rows.Select(row => row.Id));
            return ContentQueryPage.Offset(total, rows, skip); // the page is server-shaped
        }

        // Filtered: the scope's rows, filtered client-side (exact type key; case-insensitive
        // name/title substring), bounded by the scope cap.
        var scanned = await _reads.ChildrenAsync(_reader, scope, 0, ScopeCap, cancellationToken).ConfigureAwait(false);
        if (scanned is not var (fetched, fetchedTotal))
        {
            return null;
        }
        var matching = fetched.Where(Matches).Select(Row).ToList();
        // Paging applies after filtering, so skip and take count matching rows, not scope rows.
        // Example: skip 50, take 50 over 120 matches returns matches 51 to 100.
        var page = matching.Skip(skip).Take(take).ToList();
        ContentPrefetch.Hold(_reads.StoreId, page.Select(row => row.Id));
        // Total is the match count within the first ScopeCap rows, so matches beyond the cap are
        // never counted or returned; the last argument marks the result as truncated when the
        // scope holds more rows than that.
        return ContentQueryPage.Offset(matching.Count, page, skip, fetchedTotal > ScopeCap);

        bool Matches(MagnoliaNode node) =>
            (type is null || string.Equals(_reads.Types.KeyOf(node), type, StringComparison.Ordinal)) &&
            (text is null || Contains(node.Name, text) || Contains(Title(node), text));
    }

    /// <summary>A row addressed by the node's workspace place prefix plus its path.</summary>
    private ContentQueryRow Row(MagnoliaNode node)
    {
        var type = _reads.Types.TypeOf(node);
        return new ContentQueryRow(
            node.Id,
            Title(node) ?? node.Name,
            MagnoliaRoots.PlacePrefixOf(node.Workspace) + node.Path, // the page's place (prefix + path)
            type.Key,
            type.Name,
            node.DateOf("mgnl:lastModified"),
            null, // Magnolia pages are component trees; no body file
            null,
            MagnoliaContentBrowse.PublicationOf(node));
    }

    /// <summary>
    /// Only a non-empty string title counts; empty or non-string values fall back to null, and Row
    /// then shows the node name.
    /// </summary>
    private string? Title(MagnoliaNode node) =>
        node.Property("title") is { Value: { ValueKind: System.Text.Json.JsonValueKind.String } title }
            ? title.GetString() is { Length: > 0 } text ? text : null
            : null;

    private static bool Contains(string? value, string text) =>
        value is not null && value.Contains(text, StringComparison.OrdinalIgnoreCase);
}
