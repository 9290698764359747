/*
 * Holds the per-request set of entries and assets a Person may read, sorted into held, withheld,
 * archived and presence-only sets that are changed under _gate. Single reads go through OneAsync
 * into Take or Withhold. Take drops archived or untyped entries, normalises the content-type link,
 * records outgoing links and then calls Resolved. ChainsAsync climbs page parents, LinkTargetsOf
 * finds unread links for the next level, and ViewOfHeld turns the held documents and the content
 * model into an authorized view. Synchronous callers such as EnsureLinkers block on async reads
 * through Run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The scoped copy of the resources a Person may read, owned by the request and
/// bound to its read session and credential.
/// </summary>
internal sealed partial class ContentfulScopedPersonReads
{
    /// <summary>
    /// Reads one resource and files it as held or withheld. A cached answer that is an untyped
    /// entry is read once more with fresh set, so the cached copy is not filed. If the fresh copy
    /// still lacks a type, Take withholds it.
    /// </summary>
    private async Task OneAsync(ContentfulResourceKind kind, string id, bool fresh, CancellationToken cancellationToken)
    {
        var answer = await _reader.OneAsync(_keyed, kind, id, fresh, cancellationToken).ConfigureAwait(false);
        if (!fresh && answer is { Found: true, Document: { } cached } && IsUntypedEntry(kind, cached))
        {
            answer = await _reader.OneAsync(_keyed, kind, id, true, cancellationToken).ConfigureAwait(false);
        }

        // Anything not found, or found without a document, ends withheld; a found document still
        // goes through Take's archived and type checks.
        if (answer is { Found: true, Document: { } document })
        {
            Take(kind, id, document, answer.ReadUtc, forPresenceOnly: false);
            return;
        }

        Withhold(kind, id);
    }

    /// <summary>
    /// For each entry in the level, climbs parent links (see ParentOf) and returns the ids along
    /// those chains that ended held or withheld. A node is marked in _chained once its parent is
    /// settled, so later calls stop there instead of climbing again. Example: A's parent is B and B
    /// has no parent. A is held, B is read, A is chained, then B finds no parent and is chained;
    /// the result is {A, B}.
    /// </summary>
    private async Task<IReadOnlyCollection<Guid>> ChainsAsync(List<Target> level, CancellationToken cancellationToken)
    {
        var chain = new HashSet<Guid>();
        foreach (var entry in level.Where(target => target.Kind == ContentfulResourceKind.Entry))
        {
            var walked = new HashSet<Guid> { entry.ItemId };
            var current = entry.ItemId;
            // depth runs 0 to 32, but at 32 ParentOf is skipped, so at most 32 parent hops are
            // followed per entry.
            for (var depth = 0; depth <= 32; depth++)
            {
                string? parent;
                lock (_gate)
                {
                    if (!_held.TryGetValue(current, out var held) || _chained.Contains(current))
                    {
                        break;
                    }

                    parent = depth < 32 ? ParentOf(held.Document) : null;
                    // walked.Add failing means the parent was already seen on this climb, so a
                    // cycle ends the walk rather than looping.
                    if (parent is null || !walked.Add(ContentfulIds.Entry(parent)))
                    {
                        _chained.Add(current);
                        break;
                    }
                }

                // The parent is checked under a separate lock and read outside any lock, since C#
                // allows no await inside a lock statement.
                var parentId = ContentfulIds.Entry(parent);
                bool known;
                lock (_gate)
                {
                    known = _held.ContainsKey(parentId) || _withheld.Contains(parentId);
                }

                if (!known)
                {
                    await OneAsync(ContentfulResourceKind.Entry, parent, fresh: false, cancellationToken).ConfigureAwait(false);
                }

                lock (_gate)
                {
                    _chained.Add(current);
                    // A parent that ended withheld or was not found stops the climb here.
                    if (!_held.ContainsKey(parentId))
                    {
                        break;
                    }
                }

                current = parentId;
            }

            // Every walked id still held is marked chained, including the one where the climb
            // stopped; withheld ids are returned too but not chained.
            lock (_gate)
            {
                foreach (var walkedId in walked)
                {
                    if (_held.ContainsKey(walkedId))
                    {
                        _chained.Add(walkedId);
                    }

                    if (_held.ContainsKey(walkedId) || _withheld.Contains(walkedId))
                    {
                        chain.Add(walkedId);
                    }
                }
            }
        }

        return chain;
    }

    /// <summary>
    /// Returns the native id of the parent entry. It returns null when the model is missing, the
    /// type is unknown, the type is not a page type or has no parent field, or the link has no
    /// non-empty string id. The default-locale value is preferred; when it is absent or null, the
    /// field's first locale value is used.
    /// </summary>
    private string? ParentOf(JsonObject document)
    {
        var model = _model;
        if (model is null || TypeOf(document) is not { } typeId || model.Type(typeId) is not { } type)
        {
            return null;
        }

        if (!IsPageType(type) || type.Field(_projection.ParentField) is null)
        {
            return null;
        }

        var field = document["fields"]?[_projection.ParentField] as JsonObject;
        var link = field?[model.DefaultLocale] ?? field?.FirstOrDefault().Value;
        return link?["sys"]?["id"] is JsonValue value && value.TryGetValue<string>(out var id) && id.Length > 0
            ? id
            : null;
    }

    /// <summary>
    /// A type counts as a page when it has the slug field or its id is one of the home types,
    /// compared ignoring case.
    /// </summary>
    private bool IsPageType(ContentfulModelType type)
    {
        return type.Field(_projection.SlugField) is not null
            || _projection.HomeTypes.Contains(type.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only held entries can be pages; an item not yet in _held gives false rather than being read.
    /// </summary>
    private bool IsPage(Target target)
    {
        var model = _model;
        if (target.Kind != ContentfulResourceKind.Entry || model is null)
        {
            return false;
        }

        JsonObject document;
        lock (_gate)
        {
            if (!_held.TryGetValue(target.ItemId, out var held))
            {
                return false;
            }

            document = held.Document;
        }

        return TypeOf(document) is { } typeId && model.Type(typeId) is { } type && IsPageType(type);
    }

    /// <summary>
    /// Collects the distinct links out of the level's held entries that are not yet held, withheld
    /// or unknown, giving the next level to read. The first target seen for an item id is kept, and
    /// entries of the level that aren't held are skipped.
    /// </summary>
    private List<Target> LinkTargetsOf(List<Target> level)
    {
        var targets = new Dictionary<Guid, Target>();
        lock (_gate)
        {
            foreach (var target in level)
            {
                if (target.Kind != ContentfulResourceKind.Entry || !_held.TryGetValue(target.ItemId, out var held))
                {
                    continue;
                }

                foreach (var link in LinksIn(held.Document["fields"]))
                {
                    if (!_held.ContainsKey(link.ItemId) && !_withheld.Contains(link.ItemId) && !_unknown.Contains(link.ItemId))
                    {
                        targets.TryAdd(link.ItemId, link);
                    }
                }
            }
        }

        return targets.Values.ToList();
    }

    private void MarkAnswered(List<Target> level, HashSet<Guid> answered)
    {
        foreach (var target in level)
        {
            answered.Add(target.ItemId);
        }
    }

    /// <summary>
    /// Applies the same tests Take makes before holding a document, without changing any state.
    /// Archived documents are never representable, other assets always are, and entries need a type
    /// id known to the model.
    /// </summary>
    private bool Representable(ContentfulResourceKind kind, JsonObject document)
    {
        if (ContentfulPreviewShape.IsArchived(document))
        {
            return false;
        }

        if (kind != ContentfulResourceKind.Entry)
        {
            return true;
        }

        return TypeOf(document) is { } typeId && (_model?.HasType(typeId) ?? false);
    }

    /// <summary>
    /// Files a read document. Archived documents are kept in _archived and withheld, and entries
    /// whose type is missing or unknown to the model are withheld. Otherwise the document goes into
    /// _held, which clears any withheld or presence-withheld mark, and its links go into _linked,
    /// keeping the first target per id. forPresenceOnly marks the item in _presenceHeld and skips
    /// Resolved; a later full Take clears that mark.
    /// </summary>
    private void Take(ContentfulResourceKind kind, string id, JsonObject document, DateTimeOffset readUtc, bool forPresenceOnly = false)
    {
        if (ContentfulPreviewShape.IsArchived(document))
        {
            lock (_gate)
            {
                _archived[(kind, id)] = document;
            }

            Withhold(kind, id);
            return;
        }

        if (kind == ContentfulResourceKind.Entry
            && (TypeOf(document) is not { } typeId || _model?.HasType(typeId) != true))
        {
            Withhold(kind, id);
            return;
        }

        var itemId = ItemIdOf(kind, id);
        if (kind == ContentfulResourceKind.Entry)
        {
            document = WithTypeLink(document);
        }

        lock (_gate)
        {
            _held[itemId] = new Held(kind, id, document);
            if (kind == ContentfulResourceKind.Entry)
            {
                foreach (var link in LinksIn(document["fields"]))
                {
                    _linked.TryAdd(link.ItemId, link);
                }
            }

            _withheld.Remove(itemId);
            _presenceWithheld.Remove(itemId);
            if (forPresenceOnly)
            {
                _presenceHeld.Add(itemId);
            }
            else
            {
                _presenceHeld.Remove(itemId);
            }

            // _oldestRead keeps the earliest read time of any held document, which ViewOfHeld
            // reports as the sweep start.
            if (_oldestRead is not { } oldest || readUtc < oldest)
            {
                _oldestRead = readUtc;
            }

            _version++;
        }

        if (forPresenceOnly)
        {
            return;
        }

        Resolved(kind, id, document, readUtc);
    }

    private static Guid ItemIdOf(ContentfulResourceKind kind, string id)
    {
        return kind == ContentfulResourceKind.Entry ? ContentfulIds.Entry(id) : ContentfulIds.Asset(id);
    }

    /// <summary>
    /// A held item is never withheld; _version rises only when the item is newly added to
    /// _withheld.
    /// </summary>
    private void Withhold(ContentfulResourceKind kind, string id)
    {
        var itemId = ItemIdOf(kind, id);
        lock (_gate)
        {
            if (!_held.ContainsKey(itemId) && _withheld.Add(itemId))
            {
                _version++;
            }
        }
    }

    /// <summary>
    /// Like Withhold, but also records the item in _presenceWithheld, even when it was already
    /// withheld; held items are left untouched.
    /// </summary>
    private void WithholdForPresence(ContentfulResourceKind kind, string id)
    {
        var itemId = ItemIdOf(kind, id);
        lock (_gate)
        {
            if (_held.ContainsKey(itemId))
            {
                return;
            }

            if (_withheld.Add(itemId))
            {
                _version++;
            }

            _presenceWithheld.Add(itemId);
        }
    }

    private bool IsWithheld(ContentfulResourceKind kind, string id)
    {
        var itemId = ItemIdOf(kind, id);
        lock (_gate)
        {
            return _withheld.Contains(itemId);
        }
    }

    /// <summary>
    /// Builds the authorized view from the held documents and the content model, throwing when the
    /// model has not been read. Held documents are sorted by sys id with ordinal comparison and
    /// split into entries and assets. Locales, types and, when present, editor interfaces come from
    /// the model.
    /// </summary>
    private ContentfulAuthorizedContentView ViewOfHeld()
    {
        var model = _model ?? throw new InvalidOperationException("The content model is not read.");
        var entries = ImmutableArray.CreateBuilder<ContentfulAuthorizedViewResource>();
        var assets = ImmutableArray.CreateBuilder<ContentfulAuthorizedViewResource>();
        foreach (var held in _held.Values.OrderBy(held => held.SysId, StringComparer.Ordinal))
        {
            (held.Kind == ContentfulResourceKind.Entry ? entries : assets).Add(Resource(held.SysId, held.Document));
        }

        ImmutableArray<ContentfulAuthorizedViewResource>? editorInterfaces = model.EditorInterfaces?
            .Select(pair => Resource(pair.Key, pair.Value))
            .ToImmutableArray();

        var view = new ContentfulAuthorizedContentView(
            _session.Mount,
            _session.AccessMode,
            _session.Subject,
            _session.CredentialIdentity,
            _session.LinkedCredentialId,
            [.. model.LocaleDocuments.Select(LocaleResource)],
            [.. model.Types.Select(type => Resource(type.Id, type.Document))],
            assets.ToImmutable(),
            entries.ToImmutable(),
            editorInterfaces)
        {
            // With nothing held, _oldestRead is null and the model's read time is used.
            SweepStartedUtc = _oldestRead ?? model.ReadUtc,
        };
        return view;
    }

    /// <summary>
    /// Each document is serialized to a JsonElement, so the view carries a snapshot of it at this
    /// moment.
    /// </summary>
    private static ContentfulAuthorizedViewResource Resource(string id, JsonObject document)
    {
        return new ContentfulAuthorizedViewResource(id, JsonSerializer.SerializeToElement(document));
    }

    /// <summary>
    /// Locale documents that already carry a non-empty sys id and sys type "Locale" pass through.
    /// Others get a cloned copy whose sys is rebuilt from the code, e.g. {"code":"de-DE"} becomes
    /// id "de-DE" with sys {"id":"de-DE","type":"Locale"}. Cloning leaves the model's document
    /// unchanged.
    /// </summary>
    private static ContentfulAuthorizedViewResource LocaleResource(JsonObject locale)
    {
        var id = Text(locale["sys"]?["id"]);
        if (!string.IsNullOrEmpty(id) && Text(locale["sys"]?["type"]) == "Locale")
        {
            return Resource(id, locale);
        }

        var copy = (JsonObject)locale.DeepClone();
        var code = Text(copy["code"]) ?? string.Empty;
        copy["sys"] = new JsonObject { ["id"] = code, ["type"] = "Locale" };
        return Resource(code, copy);
    }

    private static string? TypeOf(JsonObject document)
    {
        return Text(document["sys"]?["contentType"]?["sys"]?["id"]);
    }

    /// <summary>
    /// An entry with no content type id or no fields object counts as untyped; OneAsync uses this
    /// to reject a cached copy.
    /// </summary>
    private static bool IsUntypedEntry(ContentfulResourceKind kind, JsonObject document)
    {
        return kind == ContentfulResourceKind.Entry
            && (TypeOf(document) is null || document["fields"] is not JsonObject);
    }

    /// <summary>
    /// Makes sys.contentType.sys say type "Link" and linkType "ContentType". The document is
    /// returned as is when that already holds or there is no such object. Otherwise a deep clone is
    /// changed, so the caller's document is not modified.
    /// </summary>
    private static JsonObject WithTypeLink(JsonObject document)
    {
        if (document["sys"]?["contentType"]?["sys"] is not JsonObject link
            || (Text(link["type"]) == "Link" && Text(link["linkType"]) == "ContentType"))
        {
            return document;
        }

        var copy = (JsonObject)document.DeepClone();
        var copiedLink = (JsonObject)copy["sys"]!["contentType"]!["sys"]!;
        copiedLink["type"] = "Link";
        copiedLink["linkType"] = "ContentType";
        return copy;
    }

    /// <summary>
    /// Recovers the kind by checking which of the entry or asset derivations of nativeId gives
    /// itemId. Entry is tried first, and null means neither matches.
    /// </summary>
    private static Target? Of(string nativeId, Guid itemId)
    {
        if (ContentfulIds.Entry(nativeId) == itemId)
        {
            return new Target(ContentfulResourceKind.Entry, nativeId, itemId);
        }

        if (ContentfulIds.Asset(nativeId) == itemId)
        {
            return new Target(ContentfulResourceKind.Asset, nativeId, itemId);
        }

        return null;
    }

    /// <summary>
    /// Walks the fields tree with an explicit stack instead of recursion and yields each Entry or
    /// Asset link with a non-empty id. A link object is not searched further, and links of other
    /// link types yield nothing. Array items are pushed in reverse so they are taken in array
    /// order.
    /// </summary>
    private static IEnumerable<Target> LinksIn(JsonNode? fields)
    {
        var pending = new Stack<JsonNode>();
        if (fields is not null)
        {
            pending.Push(fields);
        }

        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (node is JsonObject value)
            {
                if (value["sys"] is JsonObject sys
                    && Text(sys["type"]) == "Link"
                    && Text(sys["id"]) is { Length: > 0 } id)
                {
                    switch (Text(sys["linkType"]))
                    {
                        case "Entry":
                            yield return new Target(ContentfulResourceKind.Entry, id, ContentfulIds.Entry(id));
                            break;
                        case "Asset":
                            yield return new Target(ContentfulResourceKind.Asset, id, ContentfulIds.Asset(id));
                            break;
                    }

                    continue;
                }

                foreach (var (_, child) in value)
                {
                    if (child is not null)
                    {
                        pending.Push(child);
                    }
                }
            }
            else if (node is JsonArray array)
            {
                for (var index = array.Count - 1; index >= 0; index--)
                {
                    if (array[index] is { } item)
                    {
                        pending.Push(item);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the node's string value; numbers, booleans, objects, arrays and null give null.
    /// </summary>
    private static string? Text(JsonNode? node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// Runs the async read on the thread pool and blocks until it ends, so a synchronous caller
    /// gets its result. GetResult rethrows the read's exception unwrapped.
    /// </summary>
    private static T Run<T>(Func<Task<T>> read)
    {
        return Task.Run(read).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Adapts the authority into a session check: an authorized result maps to Authorized, and any
    /// other result returns its own status.
    /// </summary>
    private static Func<ContentfulReadSession, CancellationToken, ValueTask<ContentfulReadSessionStatus>> ProofOf(
        ContentfulReadSessionAuthority authority)
    {
        return async (session, cancellationToken) =>
        {
            var result = await authority.ProveAsync(session, cancellationToken).ConfigureAwait(false);
            return result.IsAuthorized ? ContentfulReadSessionStatus.Authorized : result.Status;
        };
    }

    /// <summary>
    /// The archived documents met while filling this copy.
    /// </summary>
    internal IReadOnlyList<(ContentfulResourceKind Kind, string Id, JsonObject Document)>
        ArchivedDocuments()
    {
        // Returns a list copied under the lock, so later changes don't alter it; the documents
        // themselves are shared, not cloned.
        lock (_gate)
        {
            return _archived.Select(pair => (pair.Key.Kind, pair.Key.Id, pair.Value)).ToList();
        }
    }

    /// <summary>
    /// The documents currently held in this copy.
    /// </summary>
    internal IReadOnlyList<(ContentfulResourceKind Kind, string Id, JsonObject Document)> HeldDocuments()
    {
        lock (_gate)
        {
            return _held.Values.Select(held => (held.Kind, held.SysId, held.Document)).ToList();
        }
    }

    /// <summary>
    /// Reads the entries that link to the given item, at most once per copy.
    /// </summary>
    internal void EnsureLinkers(Guid itemId)
    {
        // An item whose linkers were already read returns at once. The check runs under the lock,
        // but the read below does not.
        var at = itemId;
        lock (_gate)
        {
            if (_linkersRead.Contains(at))
            {
                return;
            }
        }

        // An item that can't yet be named as a target is ensured first and then named again; if it
        // still can't be named, nothing is read.
        var named = ScopedTargetOf(at);
        if (named is null)
        {
            Ensure(new[] { at });
            named = ScopedTargetOf(at);
        }

        if (named is null)
        {
            return;
        }

        // The linker read runs to completion with no cancellation, and its result is discarded.
        _ = Run(() => EnsureLinkersAsync(named.Value, CancellationToken.None));
    }

    /// <summary>
    /// Whether the read of the entries linking to the item was cut short.
    /// </summary>
    internal bool LinkersCut(Guid itemId)
    {
        lock (_gate)
        {
            return _linkersCut.Contains(itemId);
        }
    }
}
