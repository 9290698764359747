using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The journal of entry writes this connection made that the space may not deliver yet. Each
/// note stands until a delivery shows the space at its version or past it; readers overlay the
/// standing notes onto what they fetch.
/// </summary>
public sealed class ContentfulLocalWrites
{
    private readonly object _gate = new();
    private readonly List<ContentfulJournalNote> _notes = [];
    private readonly bool _requiresLinkedUserAttribution;
    private readonly ILogger? _logger;

    public ContentfulLocalWrites(bool requiresLinkedUserAttribution, ILogger? logger = null)
    {
        _requiresLinkedUserAttribution = requiresLinkedUserAttribution;
        _logger = logger;
    }

    /// <summary>The standing notes in the order they were noted.</summary>
    internal IReadOnlyList<ContentfulJournalNote> Notes()
    {
        lock (_gate)
        {
            return _notes.ToArray();
        }
    }

    /// <summary>Notes an entry Contentful answered a write for, at the version it answered.</summary>
    internal CmaEntry NoteWritten(string entryId, CmaEntry answer, string? contentTypeId, CmaCallContext? context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        ArgumentNullException.ThrowIfNull(answer);
        var document = (answer.SourceDocument?.DeepClone() as JsonObject) ?? DocumentOf(entryId, answer, contentTypeId);
        var fields = answer.Fields?.DeepClone() as JsonObject;
        Add(new ContentfulJournalNote(entryId, false, answer.Version, document, WriterOf(context), null,
            DateTimeOffset.UtcNow, fields));
        return answer;
    }

    /// <summary>Notes an entry Contentful answered a deletion for.</summary>
    internal void NoteDeleted(string entryId, CmaCallContext? context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        var document = new JsonObject { ["sys"] = new JsonObject { ["id"] = entryId, ["type"] = "DeletedEntry" } };
        Add(new ContentfulJournalNote(entryId, true, 0, document, WriterOf(context), null, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// A write went out whose outcome is not known: what the journal held before it no longer
    /// speaks for the space, so the standing notes are dropped and the next reads ask Contentful.
    /// </summary>
    internal void NoteOpaqueWrite()
    {
        int dropped;
        lock (_gate)
        {
            dropped = _notes.Count;
            _notes.Clear();
        }
        if (dropped > 0)
            _logger?.LogDebug("An unanswered Contentful write dropped {Count} local write notes.", dropped);
    }

    /// <summary>
    /// The space was seen at the given version of an entry (or, without a version, past every
    /// note of it): the notes it has caught up with are dropped.
    /// </summary>
    internal void NoteSpaceMovedPast(string entryId, int? version = null)
    {
        if (string.IsNullOrEmpty(entryId))
            return;
        lock (_gate)
        {
            _notes.RemoveAll(note => string.Equals(note.EntryId, entryId, StringComparison.Ordinal)
                && (version is not { } seen || note.Deleted || note.Version <= seen));
        }
    }

    /// <summary>
    /// The entry read as missing for this reader: the notes that would show it to that reader
    /// as its own write no longer stand.
    /// </summary>
    internal void NoteGoneFor(string entryId, ContentfulReadCacheKey reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        lock (_gate)
        {
            _notes.RemoveAll(note => string.Equals(note.EntryId, entryId, StringComparison.Ordinal)
                && !note.Deleted && ContentfulJournalOverlay.IsWriter(note, reader));
        }
    }

    /// <summary>The highest version of the entry this connection wrote and still notes.</summary>
    internal int? WrittenVersionOf(string entryId)
    {
        lock (_gate)
        {
            int? highest = null;
            foreach (var note in _notes)
            {
                if (!note.Deleted && string.Equals(note.EntryId, entryId, StringComparison.Ordinal)
                    && (highest is null || note.Version > highest))
                    highest = note.Version;
            }
            return highest;
        }
    }

    internal void ForgetEverything()
    {
        lock (_gate)
        {
            _notes.Clear();
        }
    }

    private void Add(ContentfulJournalNote note)
    {
        lock (_gate)
        {
            _notes.Add(note);
        }
    }

    /// <summary>
    /// Only a mount that writes with the person's own linked credential attributes a write to
    /// the person; a service-credential write has no person as its writer.
    /// </summary>
    private ActingSubject WriterOf(CmaCallContext? context) =>
        _requiresLinkedUserAttribution && context?.Subject is { } subject ? subject : ActingSubject.Unknown;

    private static JsonObject DocumentOf(string entryId, CmaEntry answer, string? contentTypeId)
    {
        var sys = new JsonObject { ["id"] = entryId, ["type"] = "Entry", ["version"] = answer.Version };
        if (!string.IsNullOrEmpty(contentTypeId))
        {
            sys["contentType"] = new JsonObject
            {
                ["sys"] = new JsonObject { ["type"] = "Link", ["linkType"] = "ContentType", ["id"] = contentTypeId },
            };
        }
        return new JsonObject
        {
            ["sys"] = sys,
            ["fields"] = answer.Fields?.DeepClone() ?? new JsonObject(),
        };
    }
}
