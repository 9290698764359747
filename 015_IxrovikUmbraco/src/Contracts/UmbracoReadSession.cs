namespace Ixrovik.Umbraco.Contracts;

using System.Collections.Concurrent;
using Ixrovik.Umbraco.Http;

/// <summary>
/// The session-scoped read index kept per call over the handle's
/// store. The index is demand-filled: items are held as reads
/// answer them, and ids that resolved to nothing are remembered
/// as <c>Missing</c>.
/// </summary>
/// <remarks>
/// Concurrent dictionaries rather than a cache service: one call's
/// items, dropped with the call; nothing is memoised beyond the
/// request.
/// </remarks>
internal sealed class UmbracoReadSession
{
	/// <summary>Items held under their Umbraco key.</summary>
	public ConcurrentDictionary<Guid, UmbracoItem> Items { get; } = new();

	/// <summary>
	/// Ids this session resolved to no item, so one participant's
	/// answer is never re-asked from the server.
	/// </summary>
	public ConcurrentDictionary<Guid, byte> Missing { get; } = new();

	/// <summary>
	/// Ids a presence read answered whose item is not held under
	/// identity. Cleared when this session holds the item.
	/// </summary>
	public ConcurrentDictionary<Guid, byte> AbsentForPresence { get; } = new();

	/// <summary>Ids whose content is still pending in this session.</summary>
	public ConcurrentDictionary<Guid, byte> PendingContent { get; } = new();

	/// <summary>How many start-path reads this session has made.</summary>
	public int StartPathsRead;

	/// <summary>The credential refusal a read in this session has seen, if any.</summary>
	public UmbracoRefusedException? CredentialRefusal { get; set; }

	/// <summary>
	/// Holds <paramref name="item"/> under its key, withdrawing its
	/// <see cref="Missing"/> and <see cref="AbsentForPresence"/>
	/// status. An existing entry is merged with the new read rather
	/// than replaced.
	/// </summary>
	public UmbracoItem Put(UmbracoItem item)
	{
		// Clearing both absence markers before storing matters: a later Find would return the
		// item, but a reader that checks Missing or AbsentForPresence first would otherwise skip a
		// key this session now holds.
		byte absent;
		this.Missing.TryRemove(item.Id, out absent);
		this.AbsentForPresence.TryRemove(item.Id, out absent);
		// AddOrUpdate may run the merge delegate more than once under contention, so Merge must
		// not depend on being called exactly once; the returned value is the item actually stored,
		// which after a merge differs from the argument passed in.
		return this.Items.AddOrUpdate(
			item.Id,
			item,
			(_, held) => held.Merge(item));
	}

	/// <summary>The held item under <paramref name="id"/>, if any.</summary>
	public UmbracoItem? Find(Guid id) =>
		this.Items.TryGetValue(id, out var item) ? item : null;
}
