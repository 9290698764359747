/*
 * Builds a record of which Contentful entries the Content Delivery API should now serve after a
 * set of writes, then checks that record against what the API actually returns. ExpectAsync
 * matches writes made through the module to journal notes and resolves writes made elsewhere
 * through the current-entries reader. It then follows entry links outward and returns a list of
 * Expected records as the expectation's state. CheckAsync needs that state: it fetches every
 * listed id in one delivery call and judges each entry. A deleted entry must be absent, while a
 * written one must be present and either presence-only, equal in fields after canonical
 * comparison, or updated after its save time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Content;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Extensions.Canvas;

namespace Ixrovik.Contentful.Preview;

/// <summary>
/// The Contentful surface's ask of the site. It remembers what was written
/// through it and asks the Content Delivery API whether that exact set is what
/// it now serves. Fields are compared using the Content Delivery projection.
/// </summary>
internal sealed class ContentfulRenderSource : IRenderSourceExtension
{
    /// <summary>
    /// Upper bound on expected entries, and also on the size of an outside batch; anything larger
    /// is refused as not comparable rather than checked.
    /// </summary>
    internal const int MaxEntries = 100;

    /// <summary>
    /// How many levels of entry links are followed from the written entries.
    /// </summary>
    private const int LinkDepth = 3;

    private readonly ContentfulLocalWrites _journal;
    /// <summary>
    /// Delivery API gateway; CheckAsync reads the served entries from it.
    /// </summary>
    private readonly ICdaGateway _source;
    /// <summary>
    /// Optional content-type lookup; when it is null, or it returns null for a type, fields are
    /// compared whole with nothing dropped.
    /// </summary>
    private readonly Func<string, CdaContentType?>? _contentType;
    /// <summary>
    /// Optional reader for writes made outside the module; without it, any outside write makes
    /// ExpectAsync refuse.
    /// </summary>
    private readonly IContentfulCurrentEntries? _current;

    internal ContentfulRenderSource(ContentfulLocalWrites journal, ICdaGateway source,
        Func<string, CdaContentType?>? contentType = null, IContentfulCurrentEntries? current = null)
    {
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _contentType = contentType;
        _current = current;
    }

    /// <summary>
    /// The delivery API can lag behind writes, so an entry that is not served yet is reported as
    /// NotYet instead of as a failure.
    /// </summary>
    public RenderSourceConsistency Consistency => RenderSourceConsistency.Eventual;

    public async Task<RenderSourceExpectation> ExpectAsync(
        IReadOnlyList<RenderSourceWrite> writes, ActingSubject person, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(writes);
        cancellationToken.ThrowIfCancellationRequested();
        var notes = _journal.Notes();
        // The journal names each entry both by the item id it maps to and by
        // its own entry id.
        var byItem = new Dictionary<Guid, ContentfulJournalNote>();
        var byEntry = new Dictionary<string, ContentfulJournalNote>(StringComparer.Ordinal);
        foreach (var note in notes)
        {
            // A later note with the same entry id replaces an earlier one in both maps.
            byItem[ContentfulIds.Entry(note.EntryId)] = note;
            byEntry[note.EntryId] = note;
        }
        var expected = new Dictionary<string, Expected>(StringComparer.Ordinal);
        var frontier = new List<string>();
        // Writes made outside the module are resolved in one batch through the
        // current-entries reader.
        var outside = writes.Where(write => write.Outside).ToList();
        // Entry ids deleted outside the module; their null fields are allowed past the final
        // refusal test.
        var goneOutside = new HashSet<string>(StringComparer.Ordinal);
        if (outside.Count > 0)
        {
            if (_current is null) return RenderSourceExpectation.Refused("render-source-write-unknown");
            var refusal = await ExpectOutsideAsync(outside, person, expected, goneOutside,
                cancellationToken).ConfigureAwait(false);
            if (refusal is not null) return RenderSourceExpectation.Refused(refusal);
        }
        foreach (var write in writes.Where(write => !write.Outside))
        {
            if (!byItem.TryGetValue(write.Item.ItemId, out var note))
                return RenderSourceExpectation.Refused("render-source-write-unknown");
            // Written entries are compared by their fields, not just their presence; only entries
            // newly added here seed the link walk.
            if (Add(expected, note, false)) frontier.Add(note.EntryId);
        }
        // Breadth-first walk: each pass follows links only from entries added in the previous
        // pass. With LinkDepth 3, entries up to three links away from a written entry can be
        // added.
        for (var depth = 0; depth < LinkDepth && frontier.Count > 0; depth++)
        {
            var next = new List<string>();
            foreach (var id in frontier)
            {
                var fields = expected[id].Fields;
                // Deleted entries carry no fields, so they have no links to follow.
                if (fields is null) continue;
                foreach (var linked in LinkedEntries(fields))
                {
                    if (expected.ContainsKey(linked)) continue;
                    // Only links to entries the journal holds, and has not
                    // deleted, are followed.
                    if (!byEntry.TryGetValue(linked, out var note) || note.Deleted) continue;
                    // Linked entries only need to be served; their fields are not compared.
                    if (Add(expected, note, true)) next.Add(linked);
                }
            }
            frontier = next;
        }
        // With outside writes, every entry linked from any entry that has fields is added as
        // presence-only with an empty field set. This step is a single level and is not walked
        // further, and TryAdd leaves entries already expected untouched.
        if (outside.Count > 0)
        {
            foreach (var entry in expected.Values.Where(entry => entry.Fields is not null).ToList())
            {
                foreach (var linked in LinkedEntries(entry.Fields!))
                    expected.TryAdd(linked, new Expected(linked, new JsonObject(), true, null));
            }
        }
        // A non-deleted entry recorded without fields has nothing to compare, so the whole check
        // is refused. This happens when its note has neither Fields nor a document with a fields
        // object.
        if (expected.Count > MaxEntries || expected.Values.Any(entry =>
                entry.Fields is null && !IsDeleted(byEntry, entry.EntryId) &&
                !goneOutside.Contains(entry.EntryId)))
            return RenderSourceExpectation.Refused("render-source-not-comparable");
        // This list becomes the expectation state that CheckAsync reads back.
        var names = expected.Values.ToList();
        return RenderSourceExpectation.Of(names, names.Count);
    }

    /// <summary>
    /// Resolves writes made outside the module to their entries through the
    /// current-entries reader and records what each should now look like.
    /// Returns a refusal, or null when every write is accounted for.
    /// </summary>
    private async Task<string?> ExpectOutsideAsync(
        IReadOnlyList<RenderSourceWrite> outside, ActingSubject person,
        Dictionary<string, Expected> expected, HashSet<string> gone,
        CancellationToken cancellationToken)
    {
        // A batch larger than the check can compare is refused whole.
        if (outside.Count > MaxEntries) return "render-source-not-comparable";
        IReadOnlyList<ContentfulCurrentEntryId> rows;
        try
        {
            // All item ids are resolved in one call. Cancellation propagates; any other failure
            // becomes an unreadable refusal.
            rows = await _current!.ResolveAsync(
                outside.Select(write => write.Item.ItemId).ToList(), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return "render-source-unreadable";
        }
        // If the reader returns more than one row for an item, the first row is used.
        var byItem = rows.GroupBy(row => row.ItemId).ToDictionary(group => group.Key, group => group.First());
        foreach (var write in outside)
        {
            if (!byItem.TryGetValue(write.Item.ItemId, out var named)) return "render-source-write-unknown";
            // Assets are not entries and cannot be compared here, so the whole batch is refused.
            if (named.IsAsset) return "render-source-not-comparable";
            // When two writes name the same entry, the first one decides what is expected.
            if (expected.ContainsKey(named.SysId)) continue;
            if (write.Deleted)
            {
                // A deleted entry is expected to be absent, and is marked so the final refusal
                // test lets its null fields through.
                expected[named.SysId] = new Expected(named.SysId, null, false, null);
                gone.Add(named.SysId);
                continue;
            }
            CmaEntry current;
            try
            {
                current = await _current!.ReadAsync(person, named.SysId, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                return "render-source-unreadable";
            }
            // A missing UpdatedAt becomes MinValue. SavedLater treats that as no save time, so
            // only field equality or presence can then count.
            expected[named.SysId] = new Expected(named.SysId, Served(current.Fields, TypeIdOf(current.SourceDocument)),
                false, current.UpdatedAt ?? DateTimeOffset.MinValue);
        }
        return null;
    }

    public async Task<RenderSourceCheck> CheckAsync(RenderSourceExpectation expectation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectation);
        // A refused expectation carries no list; its refusal is passed through, or not-comparable
        // is used when none is set.
        if (expectation.State is not IReadOnlyList<Expected> expected)
            return RenderSourceCheck.Refused(expectation.Refusal ?? "render-source-not-comparable");
        List<CdaEntry?> served;
        try
        {
            served = await _source.GetEntriesByIdsAsync(
                expected.Select(entry => entry.EntryId).ToList(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is HttpRequestException or InvalidOperationException or JsonException)
        {
            return RenderSourceCheck.Refused("render-source-unreadable");
        }
        if (served is null) return RenderSourceCheck.Refused("render-source-unreadable");
        // Replies without an id are ignored; if the same id is answered twice, the first reply is
        // used.
        var answered = served
            .Where(entry => entry?.Sys?.Id is not null)
            .GroupBy(entry => entry!.Sys!.Id!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var missing = new List<string>();
        foreach (var entry in expected)
        {
            answered.TryGetValue(entry.EntryId, out var reply);
            // A deleted entry is served once it is absent; a written one once it
            // is present with the written fields, or updated after the save.
            var reflected = entry.Fields is null
                ? reply is null
                : reply is not null && (entry.PresenceOnly || SameFields(entry.Fields, reply.Fields) ||
                    SavedLater(entry.SavedAt, reply.Sys.UpdatedAt));
            if (!reflected)
                missing.Add(entry.EntryId);
        }
        return missing.Count == 0
            ? RenderSourceCheck.ServedNow
            : RenderSourceCheck.NotYet(missing);
    }

    /// <summary>
    /// Records what the delivery API should serve for a journaled entry;
    /// false when the entry is already expected.
    /// </summary>
    private bool Add(Dictionary<string, Expected> expected, ContentfulJournalNote note, bool presenceOnly)
    {
        if (expected.ContainsKey(note.EntryId)) return false;
        // Fields come from the note itself, or else from the fields object of its stored document.
        var fields = note.Deleted
            ? null
            : note.Fields ?? note.Document?["fields"] as JsonObject;
        // The entry's content type decides which of its fields are served.
        expected[note.EntryId] = new Expected(note.EntryId, fields is null ? null : Served(fields, TypeIdOf(note)),
            presenceOnly && fields is not null);
        return true;
    }

    private static string? TypeIdOf(ContentfulJournalNote note) => TypeIdOf(note.Document);

    /// <summary>
    /// Reads sys.contentType.sys.id from the document; null when any step is missing or the id is
    /// not a string.
    /// </summary>
    private static string? TypeIdOf(JsonObject? document) =>
        (document?["sys"]?["contentType"]?["sys"]?["id"] as JsonValue)?.TryGetValue<string>(out var id) == true
            ? id
            : null;

    /// <summary>
    /// True only when a real save time is known and the served update is strictly later; equal
    /// timestamps do not count.
    /// </summary>
    private static bool SavedLater(DateTimeOffset? expected, DateTimeOffset? answered) =>
        expected is { } saved && saved > DateTimeOffset.MinValue &&
            answered is { } seen && seen > saved;

    /// <summary>
    /// Drops from the record the fields the entry's content type marks as
    /// omitted, since the delivery API does not serve them.
    /// </summary>
    private JsonObject Served(JsonObject fields, string? typeId)
    {
        // Returns the same object when nothing needs dropping. Otherwise it builds a new object
        // from deep clones, because a JSON node already owned by the original cannot be added to a
        // second parent.
        if (_contentType is null) return fields;
        var type = string.IsNullOrWhiteSpace(typeId) ? null : _contentType(typeId);
        if (type is null) return fields;
        var omitted = type.Fields.Where(field => field.Omitted)
            .Select(field => field.Id).ToHashSet(StringComparer.Ordinal);
        if (omitted.Count == 0 || !fields.Any(field => omitted.Contains(field.Key))) return fields;
        var served = new JsonObject();
        foreach (var (name, value) in fields)
            if (!omitted.Contains(name)) served[name] = value?.DeepClone();
        return served;
    }

    private static bool IsDeleted(Dictionary<string, ContentfulJournalNote> byEntry, string entryId) =>
        byEntry.TryGetValue(entryId, out var note) && note.Deleted;

    /// <summary>
    /// Collects the ids of Entry links found anywhere in the fields, without duplicates and in
    /// first-seen order; Asset links are skipped.
    /// </summary>
    internal static IEnumerable<string> LinkedEntries(JsonObject fields)
    {
        var found = new List<string>();
        Walk(fields);
        return found.Distinct(StringComparer.Ordinal);

        void Walk(JsonNode? node)
        {
            switch (node)
            {
                case JsonObject obj:
                    if (obj["sys"] is JsonObject sys
                        && sys["type"] is { } type
                        && type.GetValueKind() == JsonValueKind.String
                        && type.GetValue<string>() == "Link"
                        && sys["linkType"] is { } linkType
                        && linkType.GetValueKind() == JsonValueKind.String
                        && linkType.GetValue<string>() == "Entry"
                        && sys["id"] is { } id
                        && id.GetValueKind() == JsonValueKind.String)
                    {
                        found.Add(id.GetValue<string>());
                        // The contents of a link object are not searched further.
                        return;
                    }
                    foreach (var child in obj) Walk(child.Value);
                    break;
                case JsonArray list:
                    foreach (var child in list) Walk(child);
                    break;
            }
        }
    }

    /// <summary>
    /// Compares the written fields with the fields the delivery API answered,
    /// both in a canonical form with keys sorted and null values left out.
    /// </summary>
    internal static bool SameFields(JsonObject written, Dictionary<string, Dictionary<string, JsonElement>>? answered)
    {
        // The delivery answer is converted to a node so both sides go through the same canonical
        // form; a null answer compares like an empty field set.
        var served = answered is null
            ? new JsonObject()
            : JsonSerializer.SerializeToNode(answered) as JsonObject ?? new JsonObject();
        return Canonical(written) == Canonical(served);
    }

    private static string Canonical(JsonObject fields)
    {
        // Sorted maps fix the order of field names and locales, so key order in either source does
        // not affect the result.
        var canonical = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);
        foreach (var (name, value) in fields)
        {
            // Only fields shaped as a locale map take part; a field of any other shape is ignored.
            if (value is not JsonObject locales) continue;
            var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var (locale, localized) in locales)
            {
                if (localized is not null && localized.GetValueKind() != JsonValueKind.Null)
                    values[locale] = CanonicalValue(localized);
            }
            // A field whose locales are all null is dropped, so a field holding only a null locale
            // value equals a missing field.
            if (values.Count > 0) canonical[name] = values;
        }
        return JsonSerializer.Serialize(canonical);
    }

    /// <summary>
    /// Object members are ordered by key, and null-valued members are dropped; arrays keep their
    /// order and their nulls. For example, an object with b set to 1 and a set to null becomes
    /// {"b":1}.
    /// </summary>
    private static string CanonicalValue(JsonNode node) => node switch
    {
        JsonObject obj => "{" + string.Join(",", obj
            .Where(member => member.Value is not null)
            .OrderBy(member => member.Key, StringComparer.Ordinal)
            .Select(member => JsonSerializer.Serialize(member.Key) + ":" + CanonicalValue(member.Value!))) + "}",
        JsonArray list => "[" + string.Join(",", list
            .Select(item => item is null ? "null" : CanonicalValue(item))) + "]",
        _ => node.ToJsonString()
    };

    /// <summary>
    /// A null Fields means the entry is expected to be absent; SavedAt is known only for outside
    /// writes read through the current-entries reader.
    /// </summary>
    internal sealed record Expected(
        string EntryId, JsonObject? Fields, bool PresenceOnly = false, DateTimeOffset? SavedAt = null);
}
