using System.Linq;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful.ReadAuthority;

namespace Ixrovik.Contentful.Reader;

/// <summary>
/// Applies durable journal truth to a fresh upstream acquisition per
/// <c>ContentDeliveryInvalidation.md</c> §1.2: the journal is overlaid onto
/// the delivery, did not and does not pass through the tag index, and so is
/// not a coherence problem. This is BACK-1/BACK-2 in executable form.
/// </summary>
/// <remarks>
/// Only notes recorded after the acquisition instant are applied; earlier ones
/// are already reflected in the delivery.
/// <list type="bullet">
/// <item>A reserving note the reader is, by the substrate's verified
/// durability assertion, entitled to discharge — this reader's own handle of
/// that credential — overlays its document over a cached copy of a lower
/// version, or adds it when it belongs at this reader. An archived document
/// removes the cached copy. This is the only instance in which credential
/// coordinates reach the outcome, and only because the substrate established
/// the authority.</item>
/// <item>Any other reservation queues the entry for refetch past the cached
/// copy; an entry not yet cached is queued only when the note's document
/// belongs at this reader. This arm reads no credential coordinate (SEC-1).</item>
/// <item>A tombstone removes the cached copy by identity, whoever
/// tombstones.</item>
/// </list>
/// A note of a lower version never displaces a cached copy of a higher one.
/// </remarks>
internal static class ContentfulJournalOverlay
{
	/// <summary>
	/// Items is the delivery with this reader's own notes applied and tombstoned or archived
	/// entries removed; Queued holds entry ids to refetch, each once.
	/// </summary>
	internal sealed record Result(IReadOnlyList<JsonObject> Items, IReadOnlyList<string> Queued);

	/// <summary>
	/// True when the verified durability assertion applies to this reader: the
	/// note was performed by the same subject, under the credential this
	/// handle holds now (§1.2, <c>CommandEnforcement.md</c> §4). Notes whose
	/// writer carries a recorded credential enjoy exact identity equality;
	/// notes recorded before the credential was captured fall back to subject
	/// equality.
	/// </summary>
	internal static bool IsWriter(ContentfulJournalNote note, ContentfulReadCacheKey reader) =>
		note.Writer.Kind == ActingSubjectKind.User
		&& !string.IsNullOrWhiteSpace(note.Writer.SubjectId)
		&& string.Equals(note.Writer.SubjectId, reader.SubjectId, StringComparison.Ordinal)
		&& (note.WriterCredential is null
			|| string.Equals(note.WriterCredential, reader.CredentialIdentity, StringComparison.Ordinal));

	/// <summary>
	/// Notes are applied in list order, so a later note for the same entry sees the effect of an
	/// earlier one. A null belongs means no uncached entry is ever added or queued.
	/// </summary>
	internal static Result Apply(
		IReadOnlyList<JsonObject> items,
		IReadOnlyList<ContentfulJournalNote> notes,
		ContentfulReadCacheKey reader,
		DateTimeOffset asOf,
		Func<JsonObject, bool>? belongs)
	{
		// With no notes the caller's list is returned as is, not copied.
		if (notes.Count == 0)
		{
			return new Result(items, Array.Empty<string>());
		}

		var merged = items.ToList();
		var queued = new List<string>();

		foreach (var note in notes)
		{
			// A note at exactly the acquisition instant counts as already reflected in the
			// delivery and is skipped.
			if (note.NotedUtc <= asOf)
			{
				continue;
			}

			// Matches only the first cached row with this id; a row without a readable id never
			// matches.
			var index = merged.FindIndex(row => Id(row) == note.EntryId);

			// Tombstones are checked before the writer test, so a deletion by anyone removes the
			// cached copy.
			if (note.Deleted)
			{
				if (index >= 0)
				{
					merged.RemoveAt(index);
				}

				continue;
			}

			if (!IsWriter(note, reader))
			{
				// Another holder's reservation: the entry has moved on and must be
				// refetched past the cached copy. An entry not in the delivery is
				// queued only when the note's document belongs at this reader.
				if (index < 0)
				{
					var candidate = note.Document;

					if (candidate is null || belongs is null || !belongs.Invoke(candidate))
					{
						continue;
					}
				}

				// Queued even when the cached copy is already newer; duplicates are collapsed on
				// return.
				queued.Add(note.EntryId);

				continue;
			}

			var document = note.Document;

			// An own note without a document changes nothing and queues nothing.
			if (document is null)
			{
				continue;
			}

			if (IsArchived(document))
			{
				if (index >= 0)
				{
					merged.RemoveAt(index);
				}

				continue;
			}

			if (index >= 0)
			{
				// This reader's own reservation (SEC-1): the verified durability
				// assertion covers the document too, so it replaces a cached copy
				// of a lower version.
				if ((ContentfulPersonItemCache.VersionOf(merged[index]) ?? 0L) < note.Version)
				{
					// The note's document is cloned so the result never shares nodes with the
					// journal. An equal version keeps the cached copy; a missing cached version
					// counts as 0.
					merged[index] = (JsonObject)document.DeepClone();
				}
			}
			else if (belongs is not null && belongs.Invoke(document))
			{
				// Not yet in the delivery: the document joins only where it belongs
				// at this reader.
				merged.Add((JsonObject)document.DeepClone());
			}
		}

		// Ordinal distinct keeps the first occurrence, so queue order follows note order.
		return new Result(merged, queued.Distinct(StringComparer.Ordinal).ToArray());
	}

	private static string? Id(JsonObject row) =>
		(row["sys"]?["id"] as JsonValue) is { } value && value.TryGetValue<string>(out var id) ? id : null;

	private static bool IsArchived(JsonObject document) => document["sys"]?["archivedVersion"] is JsonValue;
}
