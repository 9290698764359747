/*
 * Answers entry queries over the content tree for one reader, either by listing a scope's children
 * or by running a text search through the management gateway. Each query first passes Serves,
 * which accepts the content root, rejects an empty id and the media root, and otherwise loads the
 * scope item and requires a document that is not trashed and is readable or navigable. Listings
 * drop refused children and apply the type filter locally, while search prefetches its hits and
 * keeps only held readable ones. Both build offset continuations from the raw page size, so
 * dropped rows never shift the next offset.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Query;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

internal sealed class UmbracoEntryQuery(UmbracoStoreReads reads, UmbracoReader reader) : IEntryQueryExtension, IContentExtension
{
	public const int DefaultTake = 50;
	public const int MaxTake = 200;

	private readonly UmbracoStoreReads _reads = reads ?? throw new ArgumentNullException(nameof(reads));
	// The reader this instance serves, so one shared registry runs on behalf of whoever asked.
	private readonly UmbracoReader _reader = reader ?? throw new ArgumentNullException(nameof(reader));

	public bool Serves(Guid scopeId)
	{
		if (scopeId == Guid.Empty) return false;
		var r = _reader;
		if (scopeId == UmbracoStoreIds.ContentRoot) return true;
		if (scopeId == UmbracoStoreIds.MediaRoot) return false;
		ContentPrefetch.Hold(_reads.StoreId, scopeId);
		var item = _reads.Point(r, scopeId, "Serves", content: false);
		return item is not null && item.Kind == UmbracoItemKind.Document && !item.IsTrashed && (item.Decision == UmbracoReadDecision.Readable || item.Navigable);
	}

	public ContentQueryTypesResult? TypesBelow(Guid scopeId)
	{
		if (!Serves(scopeId)) return null;
		var names = _reads.Types.Held.Where(t => !t.IsElement && !t.IsMedia).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).Select(t => new ContentQueryType(t.Key, t.Name)).ToList();
		return new ContentQueryTypesResult(names, truncated: false);
	}

	public bool ListsPaths => false;

	public async Task<ContentQueryResult?> EntriesAsync(ContentQueryRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		cancellationToken.ThrowIfCancellationRequested();
		var window = EntryQueryWindow.Of(request, DefaultTake, MaxTake);
		// A window that cannot be formed, or a scope that is not served, yields null rather than
		// an empty page.
		if (window is null || !Serves(window.Scope)) return null;
		var r = _reader;
		Guid? typeFilter = Guid.TryParse(request.ContentTypeId, out var typeId) ? typeId : null;
		// A type id that is given but is not a Guid can match nothing, so an empty page is
		// returned instead of an unfiltered listing.
		if (!string.IsNullOrWhiteSpace(request.ContentTypeId) && typeFilter is null) return ContentQueryPage.Empty(false);

		if (string.IsNullOrWhiteSpace(request.Text))
		{
			var page = await _reads.ChildrenAsync(r, window.Scope, window.Skip, window.Take, cancellationToken).ConfigureAwait(false);
			if (page is null) return null;
			var rows = page.Value.Items.Where(i => i.Decision != UmbracoReadDecision.Refused && (typeFilter is null || i.TypeId == typeFilter)).Select(Row).ToList();
			ContentPrefetch.Hold(_reads.StoreId, rows.Select(row => row.Id));
			// The offset advances by the items the store returned, not by the rows kept: skip 50
			// with 50 items of a total of 120 continues at 100, and an empty page or reaching the
			// total ends paging.
			var advanced = window.Skip + page.Value.Items.Count;
			// A total is reported only for unfiltered listings read by a service reader, because
			// local type filtering makes the store's total overcount the rows.
			return new ContentQueryResult(typeFilter is null && r.IsService ? (int)page.Value.Total : null, rows, false, page.Value.Items.Count > 0 && advanced < page.Value.Total ? ContentQueryContinuation.Offset(advanced) : null);
		}

		// The content root searches with no parent scope, and a type filter travels as a
		// one-element list.
		var search = await r.Gateways.Management.SearchDocumentsAsync(request.Text.Trim(), window.Scope == UmbracoStoreIds.ContentRoot ? null : window.Scope, typeFilter is { } t ? [t] : null, window.Skip, window.Take, cancellationToken).ConfigureAwait(false);

		var hits = search.Items.Where(i => !i.IsTrashed).ToArray();
		var results = new List<ContentQueryRow>();
		if (hits.Length > 0)
		{
			// Hits are prefetched in one call so that Held can look each one up; hits that are not
			// held afterwards are skipped.
			await _reads.PrefetchAsync(r, [.. hits.Select(i => i.Id)], cancellationToken).ConfigureAwait(false);
			foreach (var id in hits.Select(i => i.Id))
			{
				var item = _reads.Held(r, id);
				if (item is not null && item.Decision == UmbracoReadDecision.Readable && !item.IsTrashed) results.Add(Row(item));
			}
		}

		var next = window.Skip + search.Items.Count;
		return new ContentQueryResult(null, results, false, search.Items.Count > 0 && next < search.Total ? ContentQueryContinuation.Offset(next) : null);
	}

	private ContentQueryRow Row(UmbracoItem item)
	{
		var type = _reads.Types.Find(item.TypeId);
		var variant = item.VariantFor(_reads.DefaultLocale);
		// Name and variant both use the store's default locale, and the type label falls back to
		// "Document" when the type is not found.
		var name = item.NameFor(_reads.DefaultLocale, _reads.DefaultLocale);
		return new ContentQueryRow(item.Id, name, null, item.TypeId.ToString("D"), type?.Name ?? "Document", variant?.Updated);
	}
}
