using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.ReadAuthority;

internal sealed partial class ContentfulScopedPersonReads
{
	/// <summary>
	/// One page of the picker.
	///
	/// The listing is the concatenation of one query per model the scope
	/// asked for. Every query that is not yet read to its end takes part in
	/// the page, and the rows are merged by their picker key. A query whose
	/// keep refuses what it returns is read on a limited number of times
	/// until it has a row to place.
	///
	/// The cursor carries the modification of the last placed row and the
	/// rows already shown at that modification.
	/// </summary>
	internal async Task<ContentfulListingAnswer> PickerPageAsync(ContentfulPickerListing listing, int size, string? continuation,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(listing);

		await ReadyAsync(cancellationToken).ConfigureAwait(false);
		var model = _model!;

		var segments = PickerQueries(model, listing);
		var state = PickerState.Read(continuation, PickerDigest(segments), segments.Count);
		// The cursor is checked against the digest before the empty case returns, so a cursor for
		// other queries is refused even when nothing is listed.
		if (segments.Count == 0)
			return new ContentfulListingAnswer(Array.Empty<ContentfulListedItem>(), 0, null, false, _time.GetUtcNow());

		// The page size is clamped into 1 through the reader's page limit, so a zero or negative
		// size still reads one row.
		var limit = Math.Clamp(size, 1, _reader.Options.ContentPageLimit);

		var reads = new PickerRead[segments.Count];

		// The first page of every branch is requested together, before
		// any of them is awaited: they are independent requests.
		var first = new Task<PickerRead>[segments.Count];
		for (var i = 0; i < segments.Count; i++)
		{
			if (!state.Done[i])
				first[i] = ReadPickerAsync(segments[i], state.Bound, limit, cancellationToken);
		}

		for (var i = 0; i < segments.Count; i++)
		{
			if (first[i] is { } task)
				reads[i] = await task.ConfigureAwait(false);
		}

		var taken = new List<PickerRow>();
		PickerRead? frontier = null;

		while (taken.Count < limit)
		{
			// A query with more raw rows but nothing kept is read on until
			// it has a row to place the next one by.
			foreach (var read in reads)
			{
				// Read-on is capped at four extra pages per branch, so a keep that refuses
				// everything cannot stall the page; such a branch is left with RawMore set and
				// becomes a frontier.
				while (read is { Kept.Count: 0, RawMore: true, ReadsOn: < 4 })
					await ReadOnAsync(read, limit, cancellationToken).ConfigureAwait(false);
			}

			// The least kept row across the branches.
			PickerRead? best = null;
			foreach (var read in reads)
			{
				if (read is { Kept.Count: > 0 }
					&& (best is null || read.Kept.Peek().Key.CompareTo(best.Kept.Peek().Key) < 0))
				{
					best = read;
				}
			}

			if (best is null)
				break;

			// A branch that still has unread rows but nothing kept, and
			// whose last raw position orders before the best row, stops
			// the page: an unread row of it could order before the best.
			frontier = reads
				.Where(read => read is { Kept.Count: 0, RawMore: true, LastRaw: { } last }
					&& last.CompareTo(best.Kept.Peek().Key) < 0)
				.OrderBy(read => read.LastRaw!)
				.FirstOrDefault();
			// Placing the best row while a frontier exists could skip an unread row of that branch
			// that orders earlier, so the page stops short instead.
			if (frontier is not null)
				break;

			// The merged page keeps the picker-key order, since only the least row across all
			// branches is taken each turn.
			taken.Add(best.Kept.Dequeue());
		}

		// A kept query with more raw rows but nothing kept is read on
		// before deciding whether the branch is done.
		foreach (var read in reads)
		{
			// Only branches with a keep can have raw rows but nothing kept after the loop ends on
			// a full page; reading them on here lets a branch whose remaining rows are all refused
			// be marked done instead of carried forward.
			while (read is { Segment.Keep: not null, Kept.Count: 0, RawMore: true, ReadsOn: < 4 })
				await ReadOnAsync(read, limit, cancellationToken).ConfigureAwait(false);
		}

		var items = new List<ContentfulListedItem>(taken.Count);
		foreach (var row in taken)
		{
			// Rows are offered to the held set first; a row the person may not see is dropped from
			// the items, so a page can hold fewer items than rows taken while the cursor still
			// advances past them.
			Take(ContentfulResourceKind.Entry, row.Key.Id, row.Document, row.ReadUtc, false);

			var entryId = ContentfulIds.Entry(row.Key.Id);
			lock (_gate)
			{
				if (!_held.ContainsKey(entryId))
					continue;
			}

			items.Add(new ContentfulListedItem(ContentfulResourceKind.Entry, row.Key.Id, entryId, row.Document));
		}

		// A branch absent from this page keeps the done flag its cursor carried; a read branch is
		// done only when nothing kept remains and the service reports no more raw rows.
		var done = reads.Select((read, i) => read is null ? state.Done[i] : read is { Kept.Count: 0, RawMore: false }).ToArray();

		// The cursor names a single position for every branch: the later
		// of the last taken row and the frontier's last raw position.
		string? next = null;
		var least = taken.Count > 0 ? taken[^1].Key : null;
		var firstLeast = frontier?.LastRaw;
		// When the frontier's last raw position orders after the last taken row, the cursor starts
		// there, so the next page does not reread what the frontier already passed over.
		if (firstLeast is not null && (least is null || firstLeast.CompareTo(least) > 0))
			least = firstLeast;

		// No cursor is written when every branch is done or nothing was placed, which ends the
		// listing.
		if (least is not null && done.Any(segmentDone => !segmentDone))
		{
			// The rows already shown at the cursor's modification.
			var shown = new HashSet<string>(StringComparer.Ordinal);

			// Shown ids from the incoming cursor carry over only while the modification is
			// unchanged; once the cursor moves to a new modification they no longer bound
			// anything.
			if (state.Bound is not null && state.Bound.UpdatedAt == least.UpdatedAt)
				shown.UnionWith(state.Bound.Shown);

			foreach (var row in taken)
			{
				// Every taken row at the cursor's instant is recorded, not just the last, since
				// the bounded query resumes at that instant and would otherwise return them again.
				if (row.Key.Instant == least.Instant)
					shown.Add(row.Key.Id);
			}

			// What the frontier has read at the cursor's instant counts as
			// shown too.
			var holdings = frontier?.LastRaw;
			if (holdings is not null && holdings.Instant == least.Instant)
				shown.UnionWith(frontier!.ReadAt(holdings.Instant));

			next = PickerState.Write(PickerDigest(segments),
				done, new PickerBound(least.UpdatedAt, least.Instant, shown.ToArray()));
		}

		// The answer reports the oldest read time across the branches, falling back to now when no
		// branch was read.
		var observed = reads.Select(r => r?.AsOf).OfType<DateTimeOffset>().DefaultIfEmpty(_time.GetUtcNow()).Min();
		return new ContentfulListingAnswer(items, null, next, false, observed);
	}

	/// <summary>
	/// The queries the picker asks of the models the listing's types
	/// resolve to, each with the keep that filters what it returns. The
	/// owner link filters are read under the model's default locale.
	/// </summary>
	private IReadOnlyList<PickerSegment> PickerQueries(ContentfulModel model, ContentfulPickerListing listing)
	{
		var typeIds = listing.Types?
			.Select(model.Type).OfType<ContentfulModelType>().DistinctBy(type => type.Id).ToList();
		var types = typeIds ?? model.Types.ToList();
		var default_ = model.DefaultLocale;

		var segments = new List<PickerSegment>();

		switch (listing.Kind)
		{
			case ContentLookupScopeKind.All:
				// Null types means the listing named none, so every entry is read; a named list
				// that resolves to no model types yields no query at all.
				if (typeIds is null)
					segments.Add(new PickerSegment(ContentfulQuery.Entries().AsListPage(), null));
				else if (typeIds.Count > 0)
					segments.Add(new PickerSegment(EntriesOfTypesQuery(typeIds), null));
				break;

			case ContentLookupScopeKind.OwnedBy:
				if (listing.PageSysId is { } pageId)
				{
					// A single model is filtered by its owner link directly;
					// several are read by what links to the page and kept by
					// their owner field.
					var linked = types.Where(type => type.Id != _projection.ParentModelId).ToList();
					// A single linked model can be filtered on its own owner field; several models
					// share no field to filter on, so the query is by inbound link and the keep
					// checks the owner field afterwards.
					if (linked.Count == 1)
					{
						segments.Add(new PickerSegment(
							ContentfulQuery.Entries(linked[0].Id)
								.Where(ContentfulFieldFilter.Link(OwnerLinkOf(linked[0])!.Id, default_, pageId)),
							null));
					}
					else if (linked.Count > 1)
					{
						segments.Add(new PickerSegment(
							EntriesOfTypesQuery(linked)
								.LinkingToEntry(pageId),
							new PickerKeep(_projection.OwnerField, default_, pageId)));
					}
				}
				break;

			case ContentLookupScopeKind.Shared:
				// A model with an owner link holds its roots where that
				// link is absent.
				foreach (var type in types)
				{
					var link = OwnerLinkOf(type);

					if (link is not null)
					{
						segments.Add(new PickerSegment(
							ContentfulQuery.Entries(type.Id).Where(ContentfulFieldFilter.Absent(link.Id, default_)),
							null));
					}
				}

				var roots = types.Where(type => type.Id != _projection.ParentModelId).ToList();
				if (roots.Count > 0)
					segments.Add(new PickerSegment(EntriesOfTypesQuery(roots), null));
				break;
		}

		return segments;
	}

	/// <summary>
	/// The owner field of a model, when it is a link to an entry.
	/// </summary>
	private ContentfulModelField? OwnerLinkOf(ContentfulModelType type)
	{
		if (string.IsNullOrWhiteSpace(_projection.OwnerField))
			return null;

		var field = type.Field(_projection.OwnerField!);
		return field is { Type: "Link", LinkType: "Entry" } ? field : null;
	}

	/// <summary>
	/// A short digest of the queries a listing is over, so a cursor
	/// written for other queries is not taken for this one.
	/// </summary>
	private static string PickerDigest(IReadOnlyList<PickerSegment> segments)
	{
		// The digest hashes each query at page one, offset zero, so it ignores paging and changes
		// only when the queries themselves change.
		var material = "picker|" + string.Join('|', segments.Select(segment => segment.Query.Page(1, 0).ToString()));
		var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material));
		// Only the first six bytes are kept, giving twelve lowercase hex characters.
		return Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
	}

	/// <summary>
	/// Reads the first page of one branch.
	/// </summary>
	private async Task<PickerRead> ReadPickerAsync(PickerSegment segment, PickerBound bound, int limit,
		CancellationToken cancellationToken)
	{
		var read = new PickerRead(segment);
		await ReadPickerPageAsync(read, bound, limit, cancellationToken).ConfigureAwait(false);
		return read;
	}

	/// <summary>
	/// Reads the next page of a branch, bounded at its last raw position
	/// and past the rows it has read at that instant.
	/// </summary>
	private Task ReadOnAsync(PickerRead read, int limit, CancellationToken cancellationToken)
	{
		read.ReadsOn++;

		var last = read.LastRaw!;
		// The next page is bounded at the last raw row, skipping every row this branch has already
		// read at that instant, so rows sharing a timestamp are neither repeated nor lost.
		return ReadPickerPageAsync(read, new PickerBound(last.UpdatedAt, last.Instant, [.. read.ReadAt(last.Instant)]), limit, cancellationToken);
	}

	private async Task ReadPickerPageAsync(PickerRead read, PickerBound? bound, int limit,
		CancellationToken cancellationToken)
	{
		var query = (bound is null
			? read.Segment.Query
			: read.Segment.Query.UpdatedNoLaterThan(bound.UpdatedAt, bound.Shown)).Page(limit, 0);
		var question = "page|" + query;

		var fetched = await PageOnceAsync(query, ContentfulListingPaging.Offset,
				new Position(0, 0, null), question, cancellationToken)
			.ConfigureAwait(false);

		var rows = new List<PickerRow>(fetched.Items.Count);
		foreach (var (value, readUtc) in fetched.Items)
		{
			var key = PickerKey.Of(value);
			if (key is not null)
				rows.Add(new PickerRow(key, value, readUtc));
		}

		// The rows are ordered by the picker's own key.
		rows.Sort((left, right) => left.Key.CompareTo(right.Key));

		foreach (var row in rows)
		{
			// Every row is recorded as seen, including ones the keep refuses, so read-on can skip
			// past them.
			read.Seen.Add(row.Key);

			if (read.Segment.Keep is not { } keep || keep.Admits(row.Document))
			{
				if (Representable(ContentfulResourceKind.Entry, row.Document))
					read.Kept.Enqueue(row);
			}
		}

		// On the branch's first page, the rows the bound already showed
		// count as shown.
		if (bound is not null && read.LastRaw is null)
			read.Shown.UnionWith(bound.Shown.Select(id => (bound.Instant, id)));

		if (rows.Count > 0)
			read.LastRaw = rows[^1].Key;

		// With a total, more remains while it exceeds what was read;
		// without one, while the page was full.
		read.RawMore = fetched.Total is { } total ? total > fetched.IndexCount : fetched.IndexCount >= limit;

		// AsOf keeps the earliest read time across all pages of the branch.
		read.AsOf = read.AsOf is { } earlier && earlier < fetched.AsOf ? earlier : fetched.AsOf;
	}

	/// <summary>
	/// The projection settings the reads are specialised to.
	/// </summary>
	internal ContentfulAuthorizedContentProjectionOptions Options => _projection;

	/// <summary>
	/// What the reads learned of whether an item has children. Null when
	/// nothing is held for it.
	/// </summary>
	internal ContentHasChildren? ChildrenAnswerOf(Guid itemId)
	{
		lock (_gate)
			return _childrenAnswers.TryGetValue(itemId, out var answer) ? answer : null;
	}

	/// <summary>
	/// Whether any model can place a child at all. False until the model
	/// is read.
	/// </summary>
	internal bool AnyChildType
	{
		get
		{
			var model = Volatile.Read(ref _model);
			return model is not null && ChildTypes(model).Count > 0;
		}
	}

	/// <summary>
	/// One page of content held at the root, listed over the page types.
	/// </summary>
	internal async Task<TreePage?> RootChildrenPageAsync(ContentPageRequest page,
		string? listingLocale, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(page);

		await ReadyAsync(cancellationToken).ConfigureAwait(false);

		return await ListAsync(PageTypes(_model!), null, page,
			true, listingLocale, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// One page of the children of an item: the child types linked to
	/// the item, when the item is a page entry. Null when the item is not
	/// held or is not an entry; empty when its type is not a page type.
	/// </summary>
	internal async Task<TreePage?> ChildrenPageAsync(Guid parentId, ContentPageRequest page,
		string? listingLocale, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(page);

		await EnsureAsync([parentId], cancellationToken).ConfigureAwait(false);

		// What the person holds for the parent, and whether its chain is
		// complete, taken under the gate.
		Held? parent;
		bool chainComplete;
		lock (_gate)
		{
			_held.TryGetValue(parentId, out parent);
			// The chain check is taken under the same lock as the lookup, so both describe the
			// same held state.
			chainComplete = parent is not null && ChainDone(parentId);
		}

		if (parent is null || parent.Kind is not ContentfulResourceKind.Entry)
			return null;

		var model = _model!;
		var typeName = TypeOf(parent.Document);
		var type = typeName is null ? null : model.Type(typeName);

		if (type is not null && IsPageType(type))
		{
			return await ListAsync(ChildTypes(model), parent.SysId, page, chainComplete,
				listingLocale, cancellationToken).ConfigureAwait(false);
		}

		// A non-page parent has no children, but a continuation passed for it is still validated.
		ValidateEmptyContinuation(page);
		return new TreePage(Array.Empty<Guid>(), null, 0);
	}
}
