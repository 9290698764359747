using System.Collections.Concurrent;

namespace Ixrovik.Umbraco.Contracts;

// The element values a reader actually saw, held so a save can be checked against them.
//
// Each entry is keyed by reader and document and carries the revision it was read at, so a
// save naming that revision can be matched against the item held here.
//
// Capped. Entries leave when forgotten; the cap is only there for the reads that never close,
// and reaching it clears the whole cache.
internal sealed class UmbracoEditingSnapshots
{
	public const int Capacity = 2048;

	private readonly ConcurrentDictionary<(string Reader, Guid Id), UmbracoItem> _kept = new();

	// The item read for the reader's own work, carrying the revision it came from. Kept only
	// when there is one to keep: with no revision there is nothing to verify a save against.
	public void Keep(string readerKey, UmbracoItem item)
	{
		// Only documents carrying a revision are kept; a media item or an unrevisioned read would
		// give a later save nothing to match.
		if (item.Snapshot?.Revision is null || item.Kind != UmbracoItemKind.Document) return;
		// Reaching the cap drops every entry, not just the oldest, so a pending save may then find
		// no snapshot and fail its check.
		if (_kept.Count >= Capacity) _kept.Clear();
		_kept[(readerKey, item.Id)] = item;
	}

	/// <summary>
	/// Null both when nothing is held and when the held revision differs, so a save against a stale
	/// revision matches nothing.
	/// </summary>
	public UmbracoItem? At(string readerKey, Guid documentId, long revision)
		=> _kept.TryGetValue((readerKey, documentId), out var item) && item.Snapshot?.Revision == revision
			? item
			: null;

	public long? RevisionOf(string readerKey, Guid documentId)
		=> _kept.TryGetValue((readerKey, documentId), out var item) ? item.Snapshot?.Revision : null;

	public void Forget(string readerKey, Guid documentId) => _kept.TryRemove((readerKey, documentId), out _);

	public void Forget(Guid documentId)
	{
		// Keys are copied to an array first so removal does not run inside the live enumeration.
		foreach (var key in _kept.Keys.Where(k => k.Id == documentId).ToArray())
			_kept.TryRemove(key, out _);
	}

	public bool Holds(Guid documentId) => _kept.Keys.Any(k => k.Id == documentId);

	public void ForgetReaders(Func<string, bool> readers)
	{
		ArgumentNullException.ThrowIfNull(readers);
		// The predicate sees only the reader key, never the document.
		foreach (var key in _kept.Keys.Where(k => readers(k.Reader)).ToArray())
			_kept.TryRemove(key, out _);
	}
}
