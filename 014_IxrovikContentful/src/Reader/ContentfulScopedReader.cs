/*
 * Reads Contentful content through an injected CMA transport for a session, and keeps
 * per-cache-key stores of items and content models. Point reads, id batches, index pages, cursors,
 * traversals and target resolution send their calls through Guarded, so an unauthorized answer
 * drops the key's cached items and model before the exception propagates. Found documents are
 * deep-cloned out of the answer, overlaid with the optional write journal when they are entries,
 * and their ids handed to the optional issued-id store. Queries that touch fields are checked
 * against the content model, which is loaded through the model cache, while page, batch and
 * traversal calls keep the URI length, id count, depth and skip bounds from Options.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.ReadAuthority;

namespace Ixrovik.Contentful.Reader;

/// <summary>
/// The read behaviour <br/>
/// reads through an injected CMA read member, caches per person, overlays the write journal, and issues engine ids <br/>
/// </summary>
internal sealed class ContentfulScopedReader
{
  private readonly IContentfulScopedReadTransport _transport;
  private readonly ContentfulPersonItemCache _items;
  private readonly ContentfulModelCache _models;
  /// <summary>
  /// Optional; when null, Issue does nothing and ResolveIdAsync goes straight to a point read.
  /// </summary>
  private readonly ContentfulIssuedIds? _ids;
  /// <summary>
  /// Optional; when null, no overlay is applied and no moved-past or gone notes are recorded.
  /// </summary>
  private readonly ContentfulLocalWrites? _journal;
  /// <summary>
  /// Clock for every read stamp; asOf values are this time minus the search index lag allowance.
  /// </summary>
  private readonly TimeProvider _time;

  internal ContentfulScopedReader(IContentfulScopedReadTransport transport, ContentfulPersonItemCache items, ContentfulModelCache models, ContentfulIssuedIds? ids = null, ContentfulLocalWrites? journal = null, ContentfulScopedReaderOptions? options = null, TimeProvider? time = null)
  {
    // Transport, item cache and model cache are required; ids, journal, options and time fall back
    // to null, defaults and the system clock.
    _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    _items = items ?? throw new ArgumentNullException(nameof(items));
    _models = models ?? throw new ArgumentNullException(nameof(models));
    _ids = ids;
    _journal = journal;
    Options = options ?? new ContentfulScopedReaderOptions();
    _time = time ?? TimeProvider.System;
  }

  internal ContentfulScopedReaderOptions Options { get; }
  internal ContentfulPersonItemCache ItemCache => _items;

  /// <summary>the content models, loaded once per cache key and reused by every find <br/></summary>
  internal Task<ContentfulModel> ModelAsync(ContentfulReadSession session, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(session);
    // The read is handed to the model cache as a factory, and Guarded wraps it so an unauthorized
    // answer clears both the item cache and the model cache for this key.
    return _models.GetAsync(session.CacheKey, () => Guarded(session, () => ReadModelAsync(Context(session), cancellationToken)));
  }

  /// <summary>
  /// The three collections are read in order, each fully paged, and Parse is stamped with the time
  /// the last one finished.
  /// </summary>
  private async Task<ContentfulModel> ReadModelAsync(CmaReadCallContext context, CancellationToken cancellationToken)
  {
    IReadOnlyList<JsonObject>? types = await ReadModelCollectionAsync(context, "content_types", required: true, cancellationToken).ConfigureAwait(false);
    IReadOnlyList<JsonObject>? locales = await ReadModelCollectionAsync(context, "locales", required: true, cancellationToken).ConfigureAwait(false);
    // Editor interfaces are optional, so this can be null when the CMA answers NotFound or
    // Forbidden, and Parse receives that null.
    IReadOnlyList<JsonObject>? editors = await ReadModelCollectionAsync(context, "editor_interfaces", required: false, cancellationToken).ConfigureAwait(false);
    return ContentfulModel.Parse(types, locales, editors, _time.GetUtcNow());
  }

  /// <summary>
  /// Pages a whole model collection with limit 1000, setting skip to the number of items gathered
  /// so far. Example: total 2300 reads skip 0, 1000 and 2000, and after the third page brings 300
  /// items the count reaches 2300 and the list is returned.
  /// </summary>
  private async Task<IReadOnlyList<JsonObject>?> ReadModelCollectionAsync(CmaReadCallContext context, string collection, bool required, CancellationToken cancellationToken)
  {
    var items = new List<JsonObject>();
    int skip = 0;
    while (true)
    {
      List<KeyValuePair<string, string>> parameters = [new("limit", "1000")];
      // The first page carries no skip parameter at all.
      if (skip > 0) parameters.Add(new("skip", skip.ToString(System.Globalization.CultureInfo.InvariantCulture)));
      var answer = await _transport.ReadAsync(context, _transport.Address(context, collection, null, parameters), cancellationToken).ConfigureAwait(false);
      if (answer.Status != ContentfulReadStatus.Found)
      {
        // Only an optional collection tolerates NotFound or Forbidden; any other non-Found status,
        // and any failure on a required collection, throws.
        if (!required && answer.Status is ContentfulReadStatus.NotFound or ContentfulReadStatus.Forbidden) return null;
        throw new HttpRequestException($"The CMA answered {answer.Status} for the model's {collection}.");
      }
      IReadOnlyList<JsonObject> page = Items(answer.Document);
      items.AddRange(page);
      // When total is missing or not an int, the gathered count stands in, so the loop ends after
      // this page.
      int total = Int(answer.Document["total"]) ?? items.Count;
      // An empty page also ends the loop, so a total larger than what the CMA actually returns
      // cannot keep it spinning.
      if (page.Count == 0 || items.Count >= total) return items;
      skip = items.Count;
    }
  }

  /// <summary>
  /// one entry or one asset <br/>
  /// serves a person-item cache hit without a call; a call happens for a miss and for every bypass
  /// a 404 is a normal answer, remembered as absent <br/>
  /// </summary>
  internal async Task<ContentfulPointAnswer> OneAsync(ContentfulReadSession session, ContentfulResourceKind kind, string id, bool fresh = false, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(session);
    ArgumentException.ThrowIfNullOrWhiteSpace(id);
    // With fresh set the cache is not consulted, but the answer below is still written to it.
    if (!fresh)
    {
      var cached = _items.TryGet(session.CacheKey, kind, id);
      // A cached document is deep-cloned so the caller cannot change the stored copy; a remembered
      // absence comes back with a null document and Found false.
      if (cached != null) return new ContentfulPointAnswer(kind, id, cached.Found, (cached.Document?.DeepClone()) as JsonObject, cached.ReadUtc, FromCache: true);
    }
    var context = Context(session);
    var answer = await Guarded(session, () => _transport.ReadAsync(context, _transport.Address(context, Collection(kind), id, []), cancellationToken)).ConfigureAwait(false);
    DateTimeOffset read = _time.GetUtcNow();
    // An answer counts as found only when its sys.id equals the id asked for.
    if (answer.Status == ContentfulReadStatus.Found && answer.Document != null && Text(answer.Document["sys"]?["id"]) == id)
    {
      // Ids are issued and, for entries, the journal told that the space has reached this version
      // before the document is cached.
      Issue(session, kind, answer.Document);
      if (kind == ContentfulResourceKind.Entry) _journal?.NoteSpaceMovedPast(id, ContentfulPersonItemCache.VersionOf(answer.Document));
      _items.Put(session.CacheKey, new ContentfulCachedItem(kind, id, true, answer.Document, ContentfulPersonItemCache.VersionOf(answer.Document), read));
      // The caller gets a clone, while the cache keeps the answer's own document.
      return new ContentfulPointAnswer(kind, id, true, (JsonObject)answer.Document.DeepClone(), read, FromCache: false);
    }
    // A Found answer with a null document or another sys.id is refused rather than cached under
    // the wrong id.
    if (answer.Status == ContentfulReadStatus.Found) throw new HttpRequestException("The CMA answered another resource than the one read.");
    // Only an entry's NotFound is reported to the journal as gone for this key; any other
    // non-Found status is still cached below as absent.
    if (kind == ContentfulResourceKind.Entry && answer.Status == ContentfulReadStatus.NotFound) _journal?.NoteGoneFor(id, session.CacheKey);
    _items.Put(session.CacheKey, new ContentfulCachedItem(kind, id, false, null, null, read));
    return new ContentfulPointAnswer(kind, id, false, null, read, FromCache: false);
  }

  /// <summary>
  /// id_in batches in chunks bound by count and URI length <br/>
  /// carried by bound, URI and overlay; a hit served from the cache and a miss can both come back <br/>
  /// </summary>
  internal async Task<ContentfulBatchAnswer> BatchAsync(ContentfulReadSession session, ContentfulResourceKind kind, IEnumerable<string> ids, IReadOnlyList<string>? select = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(session);
    ArgumentNullException.ThrowIfNull(ids);
    // Blank ids are dropped and duplicates collapsed by ordinal comparison before any cache lookup
    // or call.
    var distinct = ids.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
    var found = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
    var missing = new List<string>();
    var toRead = new List<string>();
    // A projected read returns partial documents, so it neither reads from nor writes to the item
    // cache.
    bool projected = select != null && select.Count > 0;
    foreach (string id in distinct)
    {
      if (!projected)
      {
        var cached = _items.TryGet(session.CacheKey, kind, id);
        if (cached != null)
        {
          // A cached absence goes to missing without a call, and a cached document is cloned into
          // found.
          if (cached.Found) found[id] = (JsonObject)cached.Document!.DeepClone();
          else missing.Add(id);
          continue;
        }
      }
      toRead.Add(id);
    }
    // These stamps are used only when everything came from the cache; they are taken again after
    // the calls.
    DateTimeOffset read = _time.GetUtcNow(), asOf = read - Options.SearchIndexLagAllowance;
    var queued = new List<string>();
    // Nothing left to read means no transport call and an empty queued list.
    if (toRead.Count == 0) return new ContentfulBatchAnswer(found, missing, read, asOf, queued);
    var context = Context(session);
    var read1 = new List<JsonObject>();
    // Chunks are read one after another; each chunk may be split in two by ReadBatchAsync if its
    // page is too large.
    foreach (var chunk in Chunks(context, kind, toRead, select)) read1.AddRange(await ReadBatchAsync(session, context, kind, chunk, select, halved: false, cancellationToken).ConfigureAwait(false));
    read = _time.GetUtcNow();
    asOf = read - Options.SearchIndexLagAllowance;
    // The match query covers every id that was read, so the overlay can keep or add journal
    // documents matching any of them.
    ContentfulQuery query = BatchQuery(kind, toRead, select);
    var overlay = Overlay(session, kind, read1, asOf, document => ContentfulQueryMatch.Matches(document, query));
    queued.AddRange(overlay.Queued);
    var returned = new HashSet<string>(StringComparer.Ordinal);
    foreach (var document in overlay.Items)
    {
      string? id = Text(document["sys"]?["id"]);
      // Documents whose sys.id was not asked for are ignored, even when the overlay supplies them.
      if (id == null || !toRead.Contains(id)) continue;
      returned.Add(id);
      found[id] = document;
      Issue(session, kind, document);
      // Documents the overlay queued are returned but not cached, and nothing is cached for a
      // projected read.
      if (!projected && !queued.Contains(id, StringComparer.Ordinal)) _items.Put(session.CacheKey, new ContentfulCachedItem(kind, id, true, document, ContentfulPersonItemCache.VersionOf(document), read));
    }
    // Missing holds every read id that did not come back, including ids the overlay removed.
    missing.AddRange(toRead.Where(id => !returned.Contains(id)));
    return new ContentfulBatchAnswer(found, missing, read, asOf, queued);
  }

  /// <summary>
  /// a batch page past 7 MB is halved once and answered <br/>
  /// a halved page still too large is refused: nothing half-read <br/>
  /// </summary>
  private async Task<IReadOnlyList<JsonObject>> ReadBatchAsync(ContentfulReadSession session, CmaReadCallContext context, ContentfulResourceKind kind, IReadOnlyList<string> chunk, IReadOnlyList<string>? select, bool halved, CancellationToken cancellationToken)
  {
    ContentfulQuery query = BatchQuery(kind, chunk, select);
    var answer = await Guarded(session, () => _transport.ReadAsync(context, _transport.Address(context, query.CollectionName, null, query.Parameters()), cancellationToken)).ConfigureAwait(false);
    switch (answer.Status)
    {
      case ContentfulReadStatus.Found:
        return Items(answer.Document);
      // A too-large page is split only on the first attempt and only with more than one id.
      // Example: 9 ids split into 4 and 5, each read with halved set, so a half that is still too
      // large throws instead of splitting again.
      case ContentfulReadStatus.TooLarge when !halved && chunk.Count > 1:
        int half = chunk.Count / 2;
        IReadOnlyList<JsonObject>? first = await ReadBatchAsync(session, context, kind, [.. chunk.Take(half)], select, halved: true, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<JsonObject>? second = await ReadBatchAsync(session, context, kind, [.. chunk.Skip(half)], select, halved: true, cancellationToken).ConfigureAwait(false);
        // The halves are joined in order, first half then second.
        return [.. first, .. second];
      case ContentfulReadStatus.TooLarge:
        throw new ContentfulResponseTooLargeException($"Contentful refused a batch of {chunk.Count} {query.CollectionName} as over 7 MB after halving it.");
      default:
        throw new HttpRequestException($"The CMA answered {answer.Status} for a {query.CollectionName} batch.");
    }
  }

  private ContentfulQuery BatchQuery(ContentfulResourceKind kind, IReadOnlyCollection<string> ids, IReadOnlyList<string>? select)
  {
    // The page limit equals the id count, so one page can hold every id in the chunk.
    ContentfulQuery query = (kind == ContentfulResourceKind.Entry ? ContentfulQuery.Entries() : ContentfulQuery.Assets()).WithIds(ids).Page(ids.Count, 0);
    return select == null || select.Count <= 0 ? query : query.Selecting(WithSysId(select));
  }

  /// <summary>
  /// Greedy chunking: each id is added, and when the chunk passes MaximumIds or its URI no longer
  /// fits, that id is taken back out, the chunk is emitted and a new chunk starts with it. Example
  /// with MaximumIds 3: a, b, c fit; adding d makes 4, so [a, b, c] is emitted and [d] begins.
  /// </summary>
  private IEnumerable<IReadOnlyList<string>> Chunks(CmaReadCallContext context, ContentfulResourceKind kind, IReadOnlyList<string> ids, IReadOnlyList<string>? select)
  {
    var chunk = new List<string>();
    foreach (string id in ids)
    {
      chunk.Add(id);
      if (chunk.Count > Options.MaximumIds || !Fits(context, BatchQuery(kind, chunk, select)))
      {
        chunk.RemoveAt(chunk.Count - 1);
        // An id that alone overflows the URI bound cannot be read by batch, so the whole read is
        // refused.
        if (chunk.Count == 0) throw new ContentfulQueryRefusedException($"Contentful query refused: the id '{id}' alone passes the URI bound.");
        yield return chunk;
        // A new list is created rather than cleared, so the chunk already yielded is not changed.
        chunk = [id];
      }
    }
    if (chunk.Count > 0) yield return chunk;
  }

  /// <summary>
  /// Measures the full absolute URI the transport would build for the query, parameters included.
  /// </summary>
  private bool Fits(CmaReadCallContext context, ContentfulQuery query)
    => _transport.Address(context, query.CollectionName, null, query.Parameters()).AbsoluteUri.Length <= Options.MaximumUriLength;

  /// <summary>
  /// a page of a content type or an asset, every call carrying the model check <br/>
  /// a URI past the bound is refused before any call; a 7 MB page is halved to a lower limit and tried once <br/>
  /// </summary>
  internal async Task<ContentfulIndexPage> PageAsync(ContentfulReadSession session, ContentfulQuery query, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(session);
    ArgumentNullException.ThrowIfNull(query);
    // The model check runs before any call, and may itself load the model.
    await CheckAsync(session, query, cancellationToken).ConfigureAwait(false);
    var context = Context(session);
    Uri address = _transport.Address(context, query.CollectionName, null, query.Parameters());
    // The URI bound is checked before the first call, so an oversized query costs no request.
    if (address.AbsoluteUri.Length > Options.MaximumUriLength) throw new ContentfulQueryRefusedException("Contentful query refused: the request URI passes 7 600 characters.");
    var answer = await Guarded(session, () => _transport.ReadAsync(context, address, cancellationToken)).ConfigureAwait(false);
    int limit = query.Limit;
    // One retry with the limit halved, e.g. 100 becomes 50; a limit of 1 or 0 is not retried.
    if (answer.Status == ContentfulReadStatus.TooLarge && query.Limit > 1)
    {
      limit = query.Limit / 2;
      // The retry uses the same query with only the limit overridden in its parameters.
      answer = await Guarded(session, () => _transport.ReadAsync(context, _transport.Address(context, query.CollectionName, null, query.Parameters(limit)), cancellationToken)).ConfigureAwait(false);
    }
    if (answer.Status == ContentfulReadStatus.TooLarge) throw new ContentfulResponseTooLargeException($"Contentful refused a page of {query.CollectionName} as over 7 MB after halving it to {limit} rows.");
    if (answer.Status != ContentfulReadStatus.Found) throw new HttpRequestException($"The CMA answered {answer.Status} for a {query.CollectionName} page.");
    // The effective limit is passed on as the fallback for the page's returned limit.
    return IndexPage(session, query, answer.Document, limit);
  }

  /// <summary>
  /// a count: the index carries a total beside the rows requested <br/>
  /// </summary>
  internal async Task<ContentfulCountAnswer> CountAsync(ContentfulReadSession session, ContentfulQuery query, CancellationToken cancellationToken = default)
  {
    // Limit 0 with no select or order asks the index only for its total; a missing total is
    // reported as 0.
    ContentfulIndexPage page = await PageAsync(session, query with { Limit = 0, Skip = 0, Select = [], Order = [] }, cancellationToken).ConfigureAwait(false);
    return new ContentfulCountAnswer(page.Total ?? 0, page.ReadUtc, page.AsOf);
  }

  /// <summary>
  /// the entries that link a target <br/>
  /// </summary>
  internal Task<ContentfulIndexPage> LinksAsync(ContentfulReadSession session, ContentfulResourceKind targetKind, string targetId, int limit = 100, int skip = 0, IReadOnlyList<string>? select = null, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(targetId);
    // The query is always on entries; the target kind only chooses whether the filter links to an
    // entry or to an asset.
    ContentfulQuery query = (targetKind == ContentfulResourceKind.Entry ? ContentfulQuery.Entries().LinkingToEntry(targetId) : ContentfulQuery.Entries().LinkingToAsset(targetId)).Page(limit, skip);
    // A non-empty select gets sys.id added before the page goes through PageAsync's checks.
    return PageAsync(session, select == null || select.Count <= 0 ? query : query.Selecting(WithSysId(select)), cancellationToken);
  }

  /// <summary>
  /// the free-text search <br/>
  /// </summary>
  internal Task<ContentfulIndexPage> SearchAsync(ContentfulReadSession session, ContentfulQuery query, string text, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(text);
    // The text is added to the query, which then goes through the same model check, URI bound and
    // halving as any page.
    return PageAsync(session, query.Matching(text), cancellationToken);
  }

  /// <summary>
  /// a cursor page, carrying the next location the answer offers <br/>
  /// </summary>
  internal async Task<ContentfulIndexPage> CursorAsync(ContentfulReadSession session, ContentfulQuery query, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(query);
    // The check runs on a copy with Skip 0, so a skip on the query does not enter the model check.
    await CheckAsync(session, query with { Skip = 0 }, cancellationToken).ConfigureAwait(false);
    var context = Context(session);
    // The cursor address is built from CursorParameters rather than the skip-based Parameters.
    Uri address = _transport.Address(context, query.CollectionName, null, query.CursorParameters());
    if (address.AbsoluteUri.Length > Options.MaximumUriLength) throw new ContentfulQueryRefusedException("Contentful query refused: the request URI passes 7 600 characters.");
    var answer = await Guarded(session, () => _transport.ReadAsync(context, address, cancellationToken)).ConfigureAwait(false);
    if (answer.Status != ContentfulReadStatus.Found) throw new HttpRequestException($"The CMA answered {answer.Status} for a {query.CollectionName} cursor page.");
    // The next location is read from pages.next and is null when the answer carries none.
    return IndexPage(session, query, answer.Document, query.Limit, next: Text(answer.Document["pages"]?["next"]));
  }

  /// <summary>
  /// continue a cursor from the next location a previous page carried <br/>
  /// </summary>
  internal async Task<ContentfulIndexPage> ContinueAsync(ContentfulReadSession session, ContentfulQuery query, string next, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(query);
    var context = Context(session);
    // The address comes from the transport's Continuation of an earlier next location, so no model
    // check runs here.
    Uri address = _transport.Continuation(context, next);
    var answer = await Guarded(session, () => _transport.ReadAsync(context, address, cancellationToken)).ConfigureAwait(false);
    if (answer.Status != ContentfulReadStatus.Found) throw new HttpRequestException($"The CMA answered {answer.Status} for a {query.CollectionName} cursor page.");
    return IndexPage(session, query, answer.Document, query.Limit, next: Text(answer.Document["pages"]?["next"]));
  }

  /// <summary>
  /// a CMA collection answer turned into an index page, with the journal overlaid and its ids issued <br/>
  /// </summary>
  private ContentfulIndexPage IndexPage(ContentfulReadSession session, ContentfulQuery query, JsonObject collection, int limit, string? next = null)
  {
    // The asOf stamp passed to the overlay is the read time minus the search index lag allowance.
    DateTimeOffset read = _time.GetUtcNow(), asOf = read - Options.SearchIndexLagAllowance;
    IReadOnlyList<JsonObject> rows = Items(collection);
    // The overlay is given the query's collection kind, so only entry pages are overlaid with the
    // journal.
    ContentfulJournalOverlay.Result overlay = Overlay(session, query.Collection, rows, asOf, document => ContentfulQueryMatch.Matches(document, query));
    foreach (JsonObject document in overlay.Items) Issue(session, query.Collection, document);
    IReadOnlyList<JsonObject> indexed = overlay.Items;
    // Total stays null when the answer has none, and callers such as TraverseAsync treat that as
    // unknown.
    int? total = Int(collection["total"]);
    // Skip and limit fall back to the query's skip and the given limit when the answer omits them.
    int skip = Int(collection["skip"]) ?? query.Skip;
    int returned = Int(collection["limit"]) ?? limit;
    // rows.Count is the count before the overlay, passed beside the overlaid items.
    return new ContentfulIndexPage(indexed, total, skip, returned, rows.Count, next, read, asOf, overlay.Queued);
  }

  /// <summary>
  /// breadth-first, one level at a time, each level searched page by page with its parent ids in chunks <br/>
  /// the walk stops once the subtree passes the cap, the depth bound or the skip bound <br/>
  /// </summary>
  internal async Task<ContentfulTraversalAnswer> TraverseAsync(ContentfulReadSession session, ContentfulTraversalPlan plan, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(session);
    ArgumentNullException.ThrowIfNull(plan);
    // A cap of 0 is allowed, in which case any child found ends the walk as over the cap.
    ArgumentOutOfRangeException.ThrowIfLessThan(plan.Cap, 0);
    var nodes = new List<ContentfulTraversalNode>();
    // Roots start as visited, so they never appear as nodes and a link back to a root is skipped.
    var visited = new HashSet<string>(plan.RootIds, StringComparer.Ordinal);
    var level = plan.RootIds.Distinct(StringComparer.Ordinal).ToList();
    // Starts at now and is lowered to the earliest page read, so the answer's asOf reflects the
    // oldest data used.
    DateTimeOffset oldest = _time.GetUtcNow();
    var context = Context(session);
    // Depth 1 holds the children of the roots; each pass turns the ids found into the next level's
    // parents.
    for (int depth = 1; level.Count > 0; depth++)
    {
      // Exceeding the depth bound while parents remain returns an incomplete answer with the nodes
      // gathered so far.
      if (depth > Options.MaximumDepth) return new ContentfulTraversalAnswer(false, plan.Cap, nodes, null, $"the subtree is deeper than {Options.MaximumDepth}", oldest - Options.SearchIndexLagAllowance);
      var next = new List<string>();
      foreach (ContentfulTraversalType type in plan.Types)
      {
        foreach (System.Collections.Generic.IReadOnlyList<string> chunk in Chunks(context, level, type))
        {
          ContentfulQuery query = TraversalQuery(type, chunk);
          // The check runs once per chunk query before its pages, so a query the model refuses
          // throws before any page is read.
          await CheckAsync(session, query, cancellationToken).ConfigureAwait(false);
          int skip = 0;
          while (true)
          {
            // Passing the skip bound returns an incomplete answer instead of reading further
            // pages.
            if (skip > Options.MaximumSkip) return new ContentfulTraversalAnswer(false, plan.Cap, nodes, null, "a level passes the skip bound", oldest - Options.SearchIndexLagAllowance);
            ContentfulIndexPage page = await PageAsync(session, query.Page(query.Limit, skip), cancellationToken).ConfigureAwait(false);
            if (page.ReadUtc < oldest) oldest = page.ReadUtc;
            int remaining = plan.Cap - nodes.Count;
            // Ends early when the matches left at this skip exceed the remaining capacity.
            // Example: cap 50 with 45 nodes leaves 5; a total of 20 at skip 0 returns incomplete
            // with a count of 45 + 20 = 65.
            if (page.Total is { } matches && matches - skip > remaining) return new ContentfulTraversalAnswer(false, plan.Cap, nodes, nodes.Count + matches - skip, $"the subtree holds more than {plan.Cap} entries", oldest - Options.SearchIndexLagAllowance);
            foreach (JsonObject document in page.Items)
            {
              string? id = Text(document["sys"]?["id"]);
              // Rows without sys.id and ids already seen are skipped, so a cycle or a shared child
              // yields one node.
              if (id == null || !visited.Add(id)) continue;
              // The parent is an empty string when the child's parent field has no link id in the
              // plan's locale.
              nodes.Add(new ContentfulTraversalNode(id, ParentOf(document, type) ?? string.Empty, depth, document));
              next.Add(id);
            }
            // Catches the cap being passed when the page has no total to check in advance.
            if (nodes.Count > plan.Cap) return new ContentfulTraversalAnswer(false, plan.Cap, nodes, nodes.Count, $"the subtree holds more than {plan.Cap} entries", oldest - Options.SearchIndexLagAllowance);
            // Skip advances by the page's IndexCount, and an empty page, an unknown total or
            // reaching the total ends this chunk.
            skip += page.IndexCount;
            if (page.IndexCount == 0 || page.Total is not { } reported || skip >= reported) break;
          }
        }
      }
      level = next;
    }
    return new ContentfulTraversalAnswer(true, plan.Cap, nodes, null, null, oldest - Options.SearchIndexLagAllowance);
  }

  /// <summary>
  /// one level of one type, its parent ids in chunks bound by count and URI length <br/>
  /// </summary>
  private System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<string>> Chunks(CmaReadCallContext context, System.Collections.Generic.IReadOnlyList<string> parents, ContentfulTraversalType type)
  {
    // Same greedy rule as the id-batch chunker, measured with the traversal query for this type.
    var chunk = new List<string>();
    foreach (string id in parents)
    {
      chunk.Add(id);
      if (chunk.Count > Options.MaximumIds || !Fits(context, TraversalQuery(type, chunk)))
      {
        chunk.RemoveAt(chunk.Count - 1);
        yield return chunk;
        chunk = [id];
      }
    }
    if (chunk.Count > 0) yield return chunk;
  }

  /// <summary>
  /// Entries of the type whose parent field links any of the parents in the locale, selecting
  /// sys.id and the parent field so ParentOf can read it, paged at IdPageLimit.
  /// </summary>
  private ContentfulQuery TraversalQuery(ContentfulTraversalType type, System.Collections.Generic.IReadOnlyCollection<string> parents)
    => ContentfulQuery.Entries(type.ContentType)
      .Where(ContentfulFieldFilter.LinkAny(type.ParentField, type.Locale, parents))
      .Selecting([.. WithSysId(type.Select), $"fields.{type.ParentField}"])
      .Page(Options.IdPageLimit, 0);

  /// <summary>
  /// which parent a child's own field points at in its locale <br/>
  /// </summary>
  private static string? ParentOf(JsonObject row, ContentfulTraversalType type)
    => Text(row["fields"]?[type.ParentField]?[type.Locale]?["sys"]?["id"]);

  /// <summary>
  /// a related entry or a linked asset, resolved from the cache, a batch read or a point read <br/>
  /// </summary>
  internal async Task<IReadOnlyDictionary<string, ContentfulTargetResolution>> ResolveTargetsAsync(ContentfulReadSession session, ContentfulResourceKind kind, IEnumerable<string> ids, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(session);
    var answers = new Dictionary<string, ContentfulTargetResolution>(StringComparer.Ordinal);
    var ask = new List<string>();
    foreach (string id in ids.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal))
    {
      // A cached resolution answers without any read.
      ContentfulTargetResolution? cached = _items.TryGetResolution(session.CacheKey, kind, id);
      if (cached != null) answers[id] = cached; else ask.Add(id);
    }
    if (ask.Count == 0) return answers;
    var context = Context(session);
    var found = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
    // Unprojected batch reads for the ids left, keyed by the sys.id of each returned document.
    foreach (var chunk in Chunks(context, kind, ask, null)) foreach (JsonObject document in await ReadBatchAsync(session, context, kind, chunk, null, halved: false, cancellationToken).ConfigureAwait(false)) if (Text(document["sys"]?["id"]) is { } id) found[id] = document;
    // a target the batch did not return is checked again with a fresh point read
    foreach (string id in ask)
    {
      ContentfulTargetResolution resolution;
      if (found.TryGetValue(id, out JsonObject? document))
      {
        Issue(session, kind, document);
        // A batch hit is stamped with the current time, not the batch's read time.
        resolution = new ContentfulTargetResolution(kind, id, true, document, _time.GetUtcNow());
      }
      else
      {
        // A point read with fresh set bypasses the item cache and writes its result into it.
        ContentfulPointAnswer point = await OneAsync(session, kind, id, fresh: true, cancellationToken).ConfigureAwait(false);
        resolution = new ContentfulTargetResolution(kind, id, point.Found, point.Document, point.ReadUtc);
      }
      // Every resolution, found or not, is stored for this key so the next call for it needs no
      // read.
      _items.Resolve(session.CacheKey, resolution);
      answers[id] = resolution;
    }
    return answers;
  }

  /// <summary>
  /// an engine id for a connection resolving an action <br/>
  /// a remembered id of the same kind is the same id again; otherwise an entry or asset is read by the id's N form <br/>
  /// </summary>
  internal async Task<ContentfulIdResolution> ResolveIdAsync(ContentfulReadSession session, Guid itemId, ContentfulIssuedIdKind kind, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(session);
    ContentfulIssuedId local = default;
    if (_ids != null)
    {
      // The issued-id store is looked up by the mount's store id; a hit only counts when its kind
      // matches the one asked for.
      local = await _ids.FindAsync(session.Mount.StoreId, itemId, cancellationToken).ConfigureAwait(false);
      if (local != null && local.Kind == kind) return new ContentfulIdResolution(itemId, kind, local.SysId);
    }
    // A blob id can only come from the store, so without a match it is reported unknown without
    // any read.
    if (kind == ContentfulIssuedIdKind.Blob) return new ContentfulIdResolution(itemId, kind, null, "unknown Contentful id");
    // The N form is the 32 hex digits of the Guid with no hyphens, used as the sys.id to read.
    string n = itemId.ToString("N");
    // This point read may be served from the item cache.
    var entry = await OneAsync(session, kind == ContentfulIssuedIdKind.Entry ? ContentfulResourceKind.Entry : ContentfulResourceKind.Asset, n, cancellationToken: cancellationToken).ConfigureAwait(false);
    return entry.Found ? new ContentfulIdResolution(itemId, kind, n) : new ContentfulIdResolution(itemId, kind, null, "unknown Contentful id");
  }

  /// <summary>
  /// what the session's own write settles for its key, evicting what it changed <br/>
  /// </summary>
  internal void NoteWritten(ContentfulReadSession session, ContentfulResourceKind kind, string id, JsonObject? written)
  {
    ArgumentNullException.ThrowIfNull(session);
    // Caching and eviction for the write are left to the item cache; ids are issued only when the
    // written document is given.
    _items.NoteWritten(session.CacheKey, session.Mount, kind, id, written);
    if (written != null) Issue(session, kind, written);
  }

  /// <summary>
  /// the content model's own check, the model loaded only when the query touches content types, filters or fields paths <br/>
  /// </summary>
  private async Task CheckAsync(ContentfulReadSession session, ContentfulQuery query, CancellationToken cancellationToken)
  {
    // The model is needed when the query names content types, carries filters, or orders or
    // selects by a fields path.
    bool needsModel = query.ContentType != null || !query.ContentTypes.IsDefaultOrEmpty || !query.Filters.IsDefaultOrEmpty
      || query.Order.Any(order => order.Path.StartsWith("fields.", StringComparison.Ordinal))
      || query.Select.Any(path => path.StartsWith("fields.", StringComparison.Ordinal));
    // Otherwise EmptyModel stands in, so the page, skip and id bounds are still checked without
    // loading anything.
    ContentfulModel model = needsModel ? await ModelAsync(session, cancellationToken).ConfigureAwait(false) : EmptyModel;
    model.Check(query, Options.ContentPageLimit, Options.IdPageLimit, Options.MaximumSkip, Options.MaximumIds);
  }

  /// <summary>
  /// the journal overlay, only entries and only when a journal exists <br/>
  /// </summary>
  private ContentfulJournalOverlay.Result Overlay(ContentfulReadSession session, ContentfulResourceKind kind, IReadOnlyList<JsonObject> rows, DateTimeOffset asOf, Func<JsonObject, bool> belongs)
  {
    // Without a journal, or for assets, rows pass through unchanged with nothing queued.
    if (_journal == null || kind != ContentfulResourceKind.Entry) return new ContentfulJournalOverlay.Result(rows, []);
    return ContentfulJournalOverlay.Apply(rows, _journal.Notes(), session.CacheKey, asOf, belongs);
  }

  /// <summary>
  /// an id an answer carried to the engine, its sys.id and an asset's file addresses <br/>
  /// </summary>
  private void Issue(ContentfulReadSession session, ContentfulResourceKind kind, JsonObject document)
  {
    if (_ids is null) return;
    if (Text(document["sys"]?["id"]) is not { } sysId) return;
    string mount = session.Mount.StoreId;
    // An entry issues one entry id; an asset issues its asset id plus one blob id for each locale
    // that has a file url.
    if (kind == ContentfulResourceKind.Entry) { _ids.Issue(mount, ContentfulIssuedIdKind.Entry, sysId, null); return; }
    _ids.Issue(mount, ContentfulIssuedIdKind.Asset, sysId, null);
    if (document["fields"]?["file"] is not JsonObject locales) return;
    foreach (var (_, value) in locales)
      if (Text(value?["url"]) is { } link)
        _ids.Issue(mount, ContentfulIssuedIdKind.Blob, sysId, link);
  }

  /// <summary>
  /// a refusal forgets what was held for this session's cache key before it propagates <br/>
  /// </summary>
  private async Task<T> Guarded<T>(ContentfulReadSession session, Func<Task<T>> read)
  {
    try { return await read().ConfigureAwait(false); }
    catch (CmaUnauthorizedException)
    {
      _items.Forget(session.CacheKey);
      _models.Forget(session.CacheKey);
      throw;
    }
  }

  /// <summary>
  /// A new call context is built for each call from the session.
  /// </summary>
  private static CmaReadCallContext Context(ContentfulReadSession session) => new(session);

  private static string Collection(ContentfulResourceKind kind) => kind == ContentfulResourceKind.Entry ? "entries" : "assets";

  /// <summary>
  /// an explicit select always carries sys.id, an answer's identity is never something a projection takes away <br/>
  /// </summary>
  private static string[] WithSysId(IReadOnlyList<string> select)
    => select.Contains("sys.id", StringComparer.Ordinal) ? [.. select] : ["sys.id", .. select];

  private static IReadOnlyList<JsonObject> Items(JsonObject collection)
  {
    // An answer without an items array is treated as a failed read.
    if (collection["items"] is not JsonArray array) throw new HttpRequestException("The CMA collection answer has no items.");
    // Non-object items are dropped and each kept item is deep-cloned, so the rows are detached
    // from the answer document.
    return array.OfType<JsonObject>().Select(item => (JsonObject)item.DeepClone()).ToArray();
  }

  /// <summary>
  /// Null for anything that is not a JSON value readable as an int.
  /// </summary>
  private static int? Int(JsonNode? node) => node is JsonValue value && value.TryGetValue<int>(out int number) ? number : null;

  /// <summary>
  /// Null for anything that is not a JSON value readable as a string.
  /// </summary>
  private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;

  /// <summary>a model without types, for queries that touch no fields paths: the bounds checked with no I/O</summary>
  private static readonly ContentfulModel EmptyModel = new([], ["*"], "*", null, DateTimeOffset.MinValue, null);
}
