using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Operations;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulPublishingStatement, IDisposable, IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulLocalesStatement, IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, IContentfulCurrentEntries
{
    internal async Task<ContentfulEntryCopy> RemakeCopyAsync(ActingSubject actor, IReadOnlyList<ContentfulCopiedEntry> made, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(made);
        // The first entry supplies the coordinate that picks the snapshot, so an empty list has
        // nothing to check against and is refused before anything else runs.
        if (made.Count == 0) throw new ArgumentException("A copy names what it made.", nameof(made));
        var snapshot = RequireEditableCoordinate(CoordinateOfCopy(made[0]));
        EnsureWritable();
        var subject = RequireConditionalSubject(actor);
        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);
        await _tokenSelector.SelectAsync(subject, CmaOperation.EntryWrite, cancellationToken).ConfigureAwait(false);

        // Gather every entry the copy needs and how each should be made again, naming nothing and changing
        // nothing. A copy that cannot read what it should repeat refuses here, before a single entry is taken.
        var plan = new List<(ContentfulCopiedEntry Entry, ContentEditCoordinate At, CdaContentType Type)>();
        // Every read happens here, before any entry is created. The order comes from DeleteOrder,
        // shallowest first, so a parent is always planned before the entries below it.
        await BeforeAnyWrite(async () => { foreach (var entry in DeleteOrder(made)) plan.Add((entry, CoordinateOfCopy(entry), TypeOf(snapshot, entry.ItemId, await ReadForCopyAsync(entry.EntryId, new CmaCallContext(subject), null, cancellationToken).ConfigureAwait(false))!)); return true; }).ConfigureAwait(false);

        // Parents above the root first: an entry cannot be taken under a parent the space has not yet got.
        var remade = new List<ContentfulCopiedEntry>();
        ContentfulCopyStop? stop = null;
        foreach (var (entry, at, type) in plan)
        {
            // The fields the space acknowledged are reported in place of the source's.
            JsonObject? acknowledgedFields = null;
            ContentCreationOutcome made1;
            try
            {
                made1 = await CreateEntryAsync(actor, new ContentTemplateRootCreateRequest(at, ContentfulIds.Template(type.Sys.Id), entry.ItemId, entry.Name, null), null, cancellationToken,
                    (JsonObject)entry.Fields.DeepClone(),
                    (JsonObject fields) => acknowledgedFields = fields).ConfigureAwait(false);
            }
            catch (Exception error) when (remade.Count > 0 && error is not OutOfMemoryException)
            {
                // Entries remade earlier already exist; withdrawing the ones that could not be made again
                // could itself fail and hide both. They are reported back, named, and left standing.
                stop = new ContentfulCopyStop(entry.Name, $"'{entry.Name}' was not made again: {CopyFailure(error)}", Uncertain: false);
                break;
            }

            // An answer that is not acknowledged, has no receipt, or names a different item id
            // than the one asked for counts as unconfirmed. Such a stop is marked uncertain,
            // unlike a thrown failure.
            if (!made1.IsAcknowledged || made1.Receipt is null || made1.Receipt.CreatedCoordinate.Item.ItemId != entry.ItemId)
            {
                stop = new ContentfulCopyStop(entry.Name, $"The space did not confirm '{entry.Name}'; it may or may not exist. Review it before acting on it.", Uncertain: true);
                break;
            }
            // The revision and warning come from the receipt. The fields fall back to the copied
            // entry's own fields when the space handed none back.
            remade.Add(entry with { Revision = made1.Receipt.ExpectedRevision, Fields = acknowledgedFields ?? entry.Fields, Warning = made1.Receipt.Warning });
        }

        // The planned count lets a caller see how far short of the plan a stopped copy ended.
        return new ContentfulEntryCopy(remade, [], plan.Count, stop, []);
    }

    private async Task<CmaEntry?> ReadForCopyAsync(string entryId, CmaCallContext context, string? personRefusal, CancellationToken cancellationToken)
    {
        // A missing entry reads as null. A credential refusal becomes read-only, and the caller's
        // own refusal text wins over the generic one.
        try { return await _gateway.GetEntryAsync(entryId, cancellationToken, context).ConfigureAwait(false); }
        catch (HttpRequestException httpError) when (httpError.StatusCode == HttpStatusCode.NotFound) { return null; }
        catch (CmaUnauthorizedException error) { throw new ContentReadOnlyException(personRefusal ?? $"An entry the copy is made from is not readable with the acting credential: {error.Message}", error); }
        catch (CmaForbiddenException error) { throw new ContentReadOnlyException(personRefusal ?? $"An entry the copy is made from is not readable with the acting credential: {error.Message}", error); }
    }

    // Whether anything the acting credential can read lives below a page: first the entries linking to it,
    // then each child the snapshot knows, read one by one. A connection without the link query refuses.
    private async Task<bool> HasVisibleChildPagesAsync(ContentfulSpaceSnapshot snapshot, ContentfulSpaceSnapshot.Node page, string pageEntry, CmaCallContext context, CancellationToken cancellationToken)
    {
        if (_gateway is not ICmaChildEntryGateway children) throw Refuse(ContentOperationRefusalReason.NotPermitted, NoChildQueryCopyReason);
        // The page is seeded as seen so its own entry is never counted as one of its children.
        var seen = new HashSet<string>(StringComparer.Ordinal) { pageEntry };
        var linked = await children.GetEntriesLinkingToAsync(pageEntry, cancellationToken, context).ConfigureAwait(false);
        // The link query answers first; the per-child reads below run only when it finds no child.
        if (ChildrenOf(linked, pageEntry, seen).Count > 0) return true;
        foreach (var childItemId in page.Children)
        {
            var entrySysId = snapshot.GetNode(childItemId)?.EntrySysId;
            // Children the snapshot knows without an entry have nothing to read and are passed
            // over.
            if (entrySysId is null) continue;
            var child = await TryReadVisibleAsync(entrySysId, context, cancellationToken).ConfigureAwait(false);
            if (child is not null && NamesParent(child, pageEntry)) return true;
        }
        return false;
    }

    // Links to other entries inside an item's slot fields, each entry id once, in the order first met.
    private static IReadOnlyList<string> SlotEntryLinks(CdaContentType type, JsonObject fields, ContentfulOptions options)
    {
        var links = new List<string>();
        foreach (var slotField in SlotModel.GetSlotFields(type, options))
        {
            if (fields[slotField.Id] is not JsonObject byLocale) continue;
            foreach (var (_, value) in byLocale)
            {
                // A slot value is either a list of links or a single link; any other shape
                // contributes nothing.
                IEnumerable<JsonNode?> items = value switch { JsonArray array => array, JsonObject single => new JsonNode?[] { single }, _ => Array.Empty<JsonNode?>() };
                foreach (var link in items)
                {
                    if (ResourceValue<string>(link, "sys", "type") != "Link" || ResourceValue<string>(link, "sys", "linkType") != "Entry") continue;
                    // Empty ids are skipped. The ordinal check keeps each entry once, in the order
                    // first met.
                    if (ResourceValue<string>(link, "sys", "id") is { Length: > 0 } id && !links.Contains(id, StringComparer.Ordinal)) links.Add(id);
                }
            }
        }

        return links;
    }

    // The type of a node's entry: the content type of the node's template, else the type the acquired entry
    // itself names.
    private static CdaContentType? TypeOf(ContentfulSpaceSnapshot snapshot, Guid itemId, CmaEntry? pair)
    {
        var node = snapshot.GetNode(itemId);
        // A node backed by an entry takes the type of its template. Otherwise, or when no template
        // type is found, the type the read entry names is used.
        return (node?.EntrySysId is not null ? snapshot.GetContentTypeForTemplate(node.TemplateId) : null) ?? snapshot.GetContentType(TypeIdOf(pair));
    }

    // A node's own name for a remade entry, else the acquired entry's name.
    private string BlockNameOf(ContentfulSpaceSnapshot snapshot, Guid itemId, CdaContentType type, CmaEntry? pair)
    {
        var node = snapshot.GetNode(itemId);
        // A node with no entry of its own has no name to give, so the name is taken from the read
        // entry.
        return node?.EntrySysId is null ? EntryNameOf(snapshot, type.Sys.Id, pair) : node.Name;
    }

    // ── ownership ─────────────────────────────────────────────────────────────────────────────

    // Inside stand the candidates reached from the root through slot links. With link answers, a candidate
    // linked from outside the inside set is dropped, as is one the root no longer reaches; the rounds repeat
    // until nothing more is dropped.
    private static HashSet<string> DecideOwnership(CopyNode root, IReadOnlyDictionary<string, CopyNode> candidates, IReadOnlyDictionary<string, List<string>> slotLinks, IReadOnlyDictionary<string, ContentLinkAnswer?>? answers, IReadOnlyDictionary<string, bool?>? byOwner = null)
    {
        // Only candidates whose owner flag is explicitly false start owned; a missing or null flag
        // leaves a candidate out.
        var owned = new HashSet<string>(candidates.Keys.Where(id => byOwner?.GetValueOrDefault(id) is false)!, StringComparer.Ordinal);
        if (answers is null)
        {
            // Without link answers, reachability from the root is the only trim.
            owned.IntersectWith(Reachable(root, slotLinks, owned));
            return owned;
        }

        bool trimmed;
        do
        {
            trimmed = false;
            // Only links from inside entries leave a candidate owned.
            var inside = owned.Select(id => candidates[id].ItemId).Append(root.ItemId).ToHashSet();
            foreach (var id in owned.ToArray())
            {
                // Candidates with any owner flag, or without a complete link answer, are never
                // trimmed here.
                if (byOwner?.GetValueOrDefault(id) is not null || answers.GetValueOrDefault(id) is not { Completeness: ContentLinkCompleteness.Complete } answer) continue;
                // A total above the inside count means more linkers than inside entries. For
                // example, 3 inside entries against a total of 4 makes the candidate shared even
                // if this page of rows shows only inside sources. An answer that is not the last
                // page also counts as shared.
                if (!answer.Rows.Any(row => !inside.Contains(row.Source.ItemId)) && answer.IsLastPage && !(answer.Total > inside.Count)) continue;
                // Linked from outside, or by more entries than stand inside: the candidate is shared.
                owned.Remove(id);
                trimmed = true;
            }

            // A candidate the root no longer reaches through owned entries is no longer inside either.
            var reached = Reachable(root, slotLinks, owned);
            foreach (var id in owned.ToArray())
            {
                if (reached.Contains(id)) continue;
                owned.Remove(id);
                trimmed = true;
            }
        }
        while (trimmed);

        return owned;
    }

    // Every entry reached from the root through slot links, following links onward only through owned
    // entries.
    private static HashSet<string> Reachable(CopyNode root, IReadOnlyDictionary<string, List<string>> slotLinks, IReadOnlySet<string> owned)
    {
        var reached = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        queue.Enqueue(root.EntryId);
        while (queue.Count > 0)
        {
            foreach (var target in slotLinks.GetValueOrDefault(queue.Dequeue()) ?? [])
            {
                // Non-owned targets are recorded as reached, but links are not followed onward
                // through them. The root itself counts only if something links back to it.
                if (!reached.Add(target) || !owned.Contains(target)) continue;
                queue.Enqueue(target);
            }
        }

        return reached;
    }

    // Which of the candidate blocks the owned set actually links, in their own order.
    private static IEnumerable<CopyNode> ReachedBlocks(CopyNode root, IReadOnlyDictionary<string, CopyNode> candidates, IReadOnlyDictionary<string, List<string>> slotLinks, IReadOnlySet<string> owned)
    {
        var reached = Reachable(root, slotLinks, owned);
        // Candidates are sorted by their own Order, not by the order in which they were reached.
        return candidates.Values.Where(block => reached.Contains(block.EntryId)).OrderBy(block => block.Order);
    }

    // The one distinction a copy's outcome must hang on: a block that stays linked is not a duplicate.
    private static string OwnerLinkReason(string name, bool ownedByPage) => ownedByPage ? $"'{name}' was duplicated: it is this page's own block, so the copy gets its own." : $"'{name}' stays shared: it is not this page's own block, so the copy links the same block.";

    // Duplicated-versus-shared, saying what settled it.
    private static string OwnershipReason(string name, bool duplicated, bool linked, bool noGraph, ContentLinkAnswer? answer) =>
        !duplicated ? $"'{name}' stays shared: other entries link it too, so the copy links the same block."
        : linked ? $"'{name}' was duplicated: a copy made with your own Contentful access duplicates every block of the page."
        : noGraph || answer is null ? $"'{name}' was duplicated: this store cannot tell whether other entries link it."
        : answer.Completeness switch
        {
            ContentLinkCompleteness.Complete when answer.ListsEveryReferenceNow => $"'{name}' was duplicated: only this page links it.",
            ContentLinkCompleteness.Complete => $"'{name}' was duplicated: only this page linked it when the reference index was last updated; a link made since may not be counted.",
            ContentLinkCompleteness.Stale => $"'{name}' was duplicated: the reference index is not current, so other entries may link it.",
            _ => $"'{name}' was duplicated: other entries may link it."
        };

    // ── item identities ───────────────────────────────────────────────────────────────────────

    private Guid IdentityFor(ContentfulCopyRequest request, Guid sourceItemId)
    {
        if (request.RequestedIdentities.TryGetValue(sourceItemId, out var wanted))
        {
            // One requested identity already in use refuses the whole copy, before anything is
            // made.
            if (HoldsIdentity(wanted)) throw Refuse(ContentOperationRefusalReason.Conflict, "This store already holds an item with a requested identity; nothing was copied.");
            return wanted;
        }

        Guid fresh;
        // Fresh identities are drawn until one that no node, entry or archived node holds comes
        // up.
        do { fresh = Guid.NewGuid(); } while (HoldsIdentity(fresh));
        return fresh;
    }

    // ── fields and slugs ──────────────────────────────────────────────────────────────────────

    // The source's own fields as the content type defines them, minus the parent and ordering fields, with
    // every entry link rebound.
    private JsonObject CopiedFields(CdaContentType type, JsonObject source, IReadOnlyDictionary<string, string> rebind)
    {
        var fields = new JsonObject();
        foreach (var field in type.Fields)
        {
            // The parent and ordering fields are dropped so the copy does not take the source's
            // place in the tree.
            if (string.Equals(field.Id, _options.ParentField, StringComparison.Ordinal) || string.Equals(field.Id, _options.SortOrderField, StringComparison.Ordinal)) continue;
            // Only per-locale objects are copied. The clone keeps the source fields unchanged
            // while links are rewritten.
            if (source[field.Id] is JsonObject value) fields[field.Id] = Rebound((JsonObject)value.DeepClone(), rebind);
        }

        return fields;
    }

    // Every entry link inside a copied value that named a copied entry now names its copy.
    private static JsonNode? Rebound(JsonNode? node, IReadOnlyDictionary<string, string> rebind)
    {
        switch (node)
        {
            case JsonArray array:
                // Each element is cloned before it is put back, because a node that already has a
                // parent cannot be attached again.
                for (var index = 0; index < array.Count; index++) array[index] = Rebound(array[index]?.DeepClone(), rebind);
                return array;
            case JsonObject obj:
                if (obj["sys"] is JsonObject sys && ResourceValue<string>(sys, "type") == "Link" && ResourceValue<string>(sys, "linkType") == "Entry")
                {
                    var id = ResourceValue<string>(sys, "id");
                    // Links to entries that were not copied keep their id, so shared blocks stay
                    // linked from the copy.
                    if (id is not null && rebind.TryGetValue(id, out var fresh)) sys["id"] = fresh;
                    // A recognised link is not walked any further.
                    return obj;
                }

                // Member names are captured first, because members are replaced while the object
                // is walked.
                foreach (var name in obj.Select(member => member.Key).ToArray()) obj[name] = Rebound(obj[name]?.DeepClone(), rebind);
                return obj;
            default:
                return node;
        }
    }

    // Slug cells for a copy: per locale, the first candidate no other entry under the same parent holds,
    // else the basis with a random suffix.
    private async Task<JsonObject?> UniqueSlugCellsAsync(ActingSubject actor, ContentfulSpaceSnapshot snapshot, CdaContentType type, ContentfulSpaceSnapshot.Node? parent, JsonObject sourceFields, string? copyName, CancellationToken cancellationToken)
    {
        var slugField = type.Fields.FirstOrDefault(field => field.Id == _options.SlugField && !field.Omitted);
        if (slugField is null) return null;

        // The default locale first, always; then every other locale the source holds a slug for.
        var locales = new List<string> { snapshot.DefaultLocale };
        // A non-localized slug is made only at the default locale. For a localized slug, each
        // other locale the source holds is added once.
        if (slugField.Localized && sourceFields[slugField.Id] is JsonObject holder) locales.AddRange(holder.Select(cell => cell.Key).Where(locale => !locales.Contains(locale)));

        var cells = new JsonObject();
        foreach (var locale in locales)
        {
            // The default locale slug comes from the copy's name; every other locale starts from
            // the source's own slug there.
            var basis = string.Equals(locale, snapshot.DefaultLocale, StringComparison.Ordinal) ? Slugify(copyName) : ResourceValue<string>(sourceFields[slugField.Id], locale);

            // A locale with a blank basis gets no slug cell.
            if (string.IsNullOrWhiteSpace(basis)) continue;
            var queried = slugField.Localized ? locale : snapshot.DefaultLocale; // entries hold non-localized slugs at the default locale only
            // Windows of candidates up to a cap, past which the slug gets a random suffix.
            string? slug = null;
            var window = 0;
            // At most 5 windows are queried, one lookup each.
            while (slug is null && window < 5)
            {
                // If SlugWindow were 10, window 0 tries "basis", then "basis-2" up to "basis-10",
                // and window 1 tries "basis-11" up to "basis-20". The bare basis stands in for
                // index 1.
                var candidates = Enumerable.Range(window * SlugWindow + 1, SlugWindow).Select(index => index == 1 ? basis : $"{basis}-{index}").ToList();
                var taken = await CollectSiblingSlugsAsync(type, slugField.Id, snapshot, parent ?? snapshot.GetNode(ContentfulIds.Root)!, queried, candidates, actor, cancellationToken).ConfigureAwait(false);
                slug = candidates.FirstOrDefault(candidate => !taken.Contains(candidate));
                window++;
            }

            // Past the cap, the slug gets a suffix of the first six hex digits of a new Guid,
            // which is not checked against siblings.
            cells[locale] = slug ?? $"{basis}-{Guid.NewGuid().ToString("N")[..6]}";
        }

        // When no locale produced a slug, null is returned rather than an empty field.
        return cells.Count == 0 ? null : new JsonObject { [slugField.Id] = cells };
    }

    // ── helpers ───────────────────────────────────────────────────────────────────────────────

    // The edit coordinate of a copied entry in this store, at the entry's locale.
    private ContentEditCoordinate CoordinateOfCopy(ContentfulCopiedEntry entry) => new(new ContentItemAddress(StoreBinding?.StoreId is { } id ? id : string.Empty, entry.ItemId), entry.Locale, 0);

    // Shallowest first; within one depth, the later-made entry first.
    private static IEnumerable<ContentfulCopiedEntry> DeleteOrder(IReadOnlyList<ContentfulCopiedEntry> made) => made.Select((entry, index) => (Entry: entry, Index: index)).OrderBy(pair => pair.Entry.Depth).ThenByDescending(pair => pair.Index).Select(pair => pair.Entry);

    private static string CopyFailure(Exception error)
    {
        // Refusals, read-only and unavailable writes keep their own message. A revision conflict
        // is reworded, and anything else is described generically.
        var message = error is ContentOperationRefusedException or ContentReadOnlyException or ContentWriteUnavailableException ? error.Message : error is ContentRevisionConflictException ? "it changed meanwhile; reload and review it." : Describe(error);
        return message;
    }

    internal bool HoldsIdentity(Guid itemId)
    {
        var snapshot = _snapshot;
        // Archived nodes count as held, so an identity is never handed out twice even after
        // archiving.
        return _archivedNodes.ContainsKey(itemId) || snapshot is not null && (snapshot.GetNode(itemId) is not null || snapshot.ResolveEntrySysId(itemId) is not null);
    }

    public Task<ContentCreationOutcome> CreateTemplateRootAsync(ActingSubject actor, ContentTemplateRootCreateRequest request, CancellationToken cancellationToken = default) => CreateEntryAsync(actor, request, null, cancellationToken, null, null);

    // Required localized fields that hold a value only at a non-default locale get that value at the default
    // locale too; the ids of the fields so seeded are returned.
    internal static IReadOnlyList<string> SeedRequiredDefaults(CdaContentType type, JsonObject fields, string locale, string defaultLocale)
    {
        var seeded = new List<string>();
        // The locale comparison ignores case; writing at the default locale, or at no locale,
        // seeds nothing.
        if (string.IsNullOrWhiteSpace(locale) || string.Equals(locale, defaultLocale, StringComparison.OrdinalIgnoreCase)) return seeded;
        foreach (var field in type.Fields.Where(candidate => candidate.Required && candidate.Localized && !candidate.Omitted))
        {
            if (fields[field.Id] is not JsonObject byLocale) continue;
            // A value already present at the default locale is never overwritten. The clone is
            // needed because one node cannot sit under two parents.
            if (byLocale[locale] is { } value && byLocale[defaultLocale] is null)
            {
                byLocale[defaultLocale] = value.DeepClone();
                seeded.Add(field.Id);
            }
        }

        return seeded;
    }
}
