using System.Net;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.Contracts;

// Decides whether a save through a user mount may drop a linked entry or asset the
// saving person cannot read, BEFORE anything is written.
//
// A link the person cannot read is invisible to them, so a save through their key could
// remove it without their knowing. The only authoritative check is to fetch the entry or
// the asset as the person and see which answer comes back.
internal sealed class ContentfulPersonSaveGuard
{
    // What the guard probes.
    internal enum PartKind
    {
        Entry,
        Asset,
        Resource,
    }

    /// <summary>
    /// Used as a dictionary and set key. Equality is by kind and id together.
    /// </summary>
    internal readonly record struct Part(PartKind Kind, string Id);

    internal sealed record Decision(MutationOutcome.Rejected? Refusal, IReadOnlyList<string> Warnings)
    {
        internal static Decision Pass { get; } = new(null, []);
    }

    private readonly ICmaGateway _gateway;
    private readonly IContentfulMountAttribution _attribution;
    private readonly ContentfulPersonItems? _items;

    public ContentfulPersonSaveGuard(
        ICmaGateway gateway,
        IContentfulMountAttribution attribution,
        ContentfulPersonItems? items = null)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _attribution = attribution ?? throw new ArgumentNullException(nameof(attribution));
        _items = items;
    }

    // The link-holding fields the patch touches. A Link keeps its value whole or not at all,
    // so dropping it is only ever a replacement; a Link Array and Rich Text drop the listed
    // members while the rest keep going.
    internal async Task<Decision> CheckAsync(
        ContentfulPilotEntry entry,
        JsonObject stored,
        JsonObject written,
        FieldPatch patch,
        Func<CdaContentTypeField, string> localeOf,
        CancellationToken cancellationToken)
    {
        var subject = _attribution.ActingSubject;
        // Saves not made by a person, or through mounts that don't require a linked user, skip
        // every probe.
        if (!_attribution.RequiresLinkedUser || subject.Kind != ActingSubjectKind.Person)
            return Decision.Pass;

        // Every probe here stands in for what the person will later read back, so it runs as
        // them and nothing less.
        var context = new CmaCallContext(subject);

        // Every part is answered at most once, whatever the shape asks about it.
        var readable = new Dictionary<Part, bool?>();
        var warnings = new List<string>();

        if (_items is not null)
        {
            // Gained parts are added to the batch together with the lost ones. CheckAsync itself
            // only consults the dropped parts.
            foreach (var (part, answer) in await ResolveAsync(entry, stored, written, patch, localeOf, context, cancellationToken).ConfigureAwait(false))
                readable[part] = answer;
        }

        foreach (var name in patch.TouchedFields)
        {
            if (entry.ContentType.Fields.FirstOrDefault(field => string.Equals(field.Id, name, StringComparison.Ordinal)) is not { } definition || !HoldsLinks(definition))
                continue;

            var locale = localeOf(definition);
            var before = Value(stored, definition.Id, locale);
            var after = Value(written, definition.Id, locale);

            var dropped = Dropped(PartsOf(definition, before), PartsOf(definition, after));
            if (dropped.Count == 0)
                continue;

            var withheld = new List<Part>();
            foreach (var part in dropped.Distinct())
            {
                // Answers from the batch lookup are reused. Only parts missing from it are probed
                // one at a time.
                if (!readable.TryGetValue(part, out var known))
                    readable[part] = known = await ReadableAsync(part, context, cancellationToken).ConfigureAwait(false);

                // One unanswerable probe refuses the whole save. Warnings gathered so far are
                // discarded, but lists already merged into written for earlier fields stay merged.
                if (known is null)
                    return Refuse(CannotCheck(definition.Name));

                // Only a link the person demonstrably cannot open counts as lost.
                if (known == false)
                    withheld.Add(part);
            }

            if (withheld.Count == 0)
                continue;

            // Counts repetitions, so two dropped references to one withheld asset report "2
            // items".
            var count = dropped.Count(part => withheld.Contains(part));

            // A Link Array is editable even with a member withheld: the writer merges the
            // change with the stored members instead of writing the wire value whole. Rich
            // Text keeps the whole-value refusal below.
            if (IsLinkArray(definition)
                && before is JsonArray storedList
                && after is null or JsonArray)
            {
                var writtenList = after as JsonArray ?? [];

                // The write still lists a withheld part, yet more copies of it were dropped than
                // remain. Losing one of several copies is refused as a removal.
                if (PartsOf(definition, writtenList).Any(withheld.Contains))
                    return Refuse(Removal(definition.Name, count));

                var merged = Merge(storedList, writtenList, withheld.ToHashSet());
                if (merged is null)
                    return Refuse(Reordered(definition.Name, count));

                // This changes the caller's written object in place. The merged list replaces what
                // the person sent.
                Set(written, definition.Id, locale, merged);
                warnings.Add(Kept(definition.Name, count));
                continue;
            }

            // A single Link can only lose one part, so withheld[0] is the link being replaced.
            // Every non-list loss of an unreadable part is refused here.
            return Refuse(Equals(definition.Type, "RichText") ? RichTextRefusal(definition.Name, count) : SingleLinkRefusal(definition.Name, withheld[0].Kind));
        }

        return new Decision(null, warnings);
    }

    private static Decision Refuse(string message) => new(new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation, message), []);

    // The parts a field value writes, in the order they are written.
    //
    // A Link references exactly one entry or asset. A Link Array does the same per member.
    // Rich Text references every `data.target` link in its tree. A target pointing outside
    // the space carries a ResourceLink URN instead, which is compared whole.
    //
    // Every other value reads as having no links.
    internal static List<Part> PartsOf(CdaContentTypeField field, JsonNode? value)
    {
        var parts = new List<Part>();
        if (value is null)
            return parts;

        if (Equals(field.Type, "Link"))
        {
            if (LinkOf(value) is { } link)
                parts.Add(link);
        }
        else if (IsLinkArray(field))
        {
            if (value is JsonArray items)
            {
                foreach (var item in items)
                {
                    if (item is not null && LinkOf(item) is { } link)
                        parts.Add(link);
                }
            }
        }
        else
        {
            Walk(value, parts);
        }

        return parts;
    }

    // Walks a structured value depth-first in document order, collecting every `data.target`
    // link and nothing else.
    private static void Walk(JsonNode? node, List<Part> parts)
    {
        switch (node)
        {
            case JsonArray items:
                foreach (var item in items)
                {
                    if (item is not null)
                        Walk(item, parts);
                }

                break;
            case JsonObject map:
                // Only a target under data is collected. Only content arrays are descended into,
                // so links under any other key are not seen.
                if (map["data"] is JsonObject data && data["target"] is { } target && LinkOf(target) is { } part)
                    parts.Add(part);

                if (map["content"] is JsonArray content)
                    Walk(content, parts);

                break;
        }
    }

    private static Part? LinkOf(JsonNode node)
    {
        if (node is not JsonObject map || map["sys"] is not JsonObject sys)
            return null;

        var type = Text(sys["type"]);
        if (Equals(type, "ResourceLink"))
            return Text(sys["urn"]) is { Length: > 0 } urn ? new Part(PartKind.Resource, urn) : null;

        if (!Equals(type, "Link") || Text(sys["id"]) is not { Length: > 0 } id)
            return null;

        // A link type other than Entry or Asset yields no part.
        return Text(sys["linkType"]) switch
        {
            "Entry" => new Part(PartKind.Entry, id),
            "Asset" => new Part(PartKind.Asset, id),
            _ => null,
        };
    }

    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    // The parts that one value lists that the other does not, with repetition: removing one of
    // two references to the same asset is still a loss.
    internal static List<Part> Dropped(IReadOnlyList<Part> before, IReadOnlyList<Part> after)
    {
        // Dropped is a multiset difference. For example, before [A, A, B] and after [A, B] gives
        // [A].
        var remaining = after.GroupBy(part => part).ToDictionary(group => group.Key, group => group.Count());
        var dropped = new List<Part>();

        foreach (var part in before)
        {
            if (remaining.TryGetValue(part, out var count) && count > 0)
                remaining[part] = count - 1;
            else
                dropped.Add(part);
        }

        return dropped;
    }

    private async Task<IReadOnlyDictionary<Part, bool?>> ResolveAsync(
        ContentfulPilotEntry entry,
        JsonObject stored,
        JsonObject written,
        FieldPatch patch,
        Func<CdaContentTypeField, string> localeOf,
        CmaCallContext context,
        CancellationToken cancellationToken)
    {
        var lost = new List<Part>();
        var gained = new List<Part>();

        foreach (var name in patch.TouchedFields)
        {
            if (entry.ContentType.Fields.FirstOrDefault(field => string.Equals(field.Id, name, StringComparison.Ordinal)) is not { } definition || !HoldsLinks(definition))
                continue;

            var locale = localeOf(definition);
            var before = PartsOf(definition, Value(stored, definition.Id, locale));
            var after = PartsOf(definition, Value(written, definition.Id, locale));

            // Only the lost side decides whether anything is asked; the gained side is asked
            // along with it.
            lost.AddRange(Dropped(before, after));
            gained.AddRange(Dropped(after, before));
        }

        // Resource links are never sent to the batch lookup. They are answered by ReadableAsync,
        // which always treats them as unreadable.
        var asked = lost.Where(part => part.Kind != PartKind.Resource).Distinct().ToList();
        // When no entry or asset is lost, nothing is fetched at all, even if parts were gained.
        if (asked.Count == 0)
            return new Dictionary<Part, bool?>();

        asked.AddRange(gained.Where(part => part.Kind != PartKind.Resource && !asked.Contains(part)).Distinct());

        var answers = await _items!
            .ResolveTargetsAsync(_gateway, context, asked.Select(part => (part.Kind == PartKind.Entry ? ContentfulResourceKind.Entry : ContentfulResourceKind.Asset, part.Id)), cancellationToken)
            .ConfigureAwait(false);

        // A part the lookup left unanswered maps to null, which CheckAsync turns into a
        // CannotCheck refusal.
        return asked.ToDictionary(part => part, part => answers.TryGetValue((part.Kind == PartKind.Entry ? ContentfulResourceKind.Entry : ContentfulResourceKind.Asset, part.Id), out var answer) ? answer : null);
    }

    // What the saving person gets when they go to open the target.
    private async Task<bool?> ReadableAsync(Part part, CmaCallContext? context, CancellationToken cancellationToken)
    {
        // A link outside the space cannot be probed here, so removing one always counts as
        // removing something the person cannot read.
        if (part.Kind == PartKind.Resource)
            return false;

        try
        {
            if (part.Kind == PartKind.Entry)
            {
                // The entry body is not used. Returning without an exception is the proof of
                // readability.
                await _gateway.GetEntryAsync(part.Id, cancellationToken, context).ConfigureAwait(false);
                return true;
            }

            return await _gateway.TryGetAssetVersionAsync(part.Id, cancellationToken, context).ConfigureAwait(false) is not null;
        }
        catch (CmaForbiddenException)
        {
            return false;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    // Rebuilds a Link Array from what the person wrote while preserving the members they
    // withheld in their stored places.
    //
    // The members the person can read are aligned with the written list by a longest common
    // subsequence; withheld members are put back in their stored positions between them.
    //
    // Returns null when a member carries no link, when the write lists a withheld member, or
    // when the write reorders the members it keeps.
    internal static JsonArray? Merge(JsonArray stored, JsonArray written, IReadOnlySet<Part> withheld)
    {
        var storedParts = stored.Select(item => item is null ? null : LinkOf(item)).ToList();
        var writtenParts = written.Select(item => item is null ? null : LinkOf(item)).ToList();

        // A member with no link has no place the person chose.
        if (storedParts.Any(part => part is null) || writtenParts.Any(part => part is null) || writtenParts.Any(part => withheld.Contains(part!.Value)))
            return null;

        var visible = Enumerable.Range(0, stored.Count).Where(index => !withheld.Contains(storedParts[index]!.Value)).ToList();
        var alignment = LongestCommonSubsequence(
            visible.Select(index => storedParts[index]!.Value).ToList(),
            writtenParts.Select(part => part!.Value).ToList());
        // The visible stored members that the write still lists, counted as a multiset (visible
        // minus what the write dropped from it). If the LCS keeps fewer than these, some kept
        // member changed its order. For example, stored [A, H, B] with H withheld and written [B,
        // A] gives 2 kept but an LCS of 1, so the result is null.
        var kept = Dropped(
            visible.Select(index => storedParts[index]!.Value).ToList(),
            Dropped(
                visible.Select(index => storedParts[index]!.Value).ToList(),
                writtenParts.Select(part => part!.Value).ToList()));

        if (alignment.Count != kept.Count)
            return null;

        var merged = new JsonArray();
        var mergedAt = new Dictionary<int, int>();
        foreach (var (storedIndex, writtenIndex) in alignment)
            mergedAt[visible[storedIndex]] = writtenIndex;

        // The cursor walks the written list. Before each matched visible stored member, every
        // written member up to its match is emitted, so members added in between keep their
        // written spot. For example, stored [A, H, B] with H withheld and written [A, C, B] merges
        // to [A, H, C, B].
        var cursor = 0;
        for (var index = 0; index < stored.Count; index++)
        {
            // A withheld member is copied back from the stored value at its stored index. The
            // write never decides its place.
            if (withheld.Contains(storedParts[index]!.Value))
            {
                merged.Add(stored[index]?.DeepClone());
                continue;
            }

            // A visible stored member the write removed has no match and simply drops out.
            if (!mergedAt.TryGetValue(index, out var matched))
                continue;

            for (; cursor <= matched; cursor++)
                merged.Add(written[cursor]?.DeepClone());
        }

        // Written members after the last match, including everything when nothing matched, are
        // appended after all stored positions.
        for (; cursor < written.Count; cursor++)
            merged.Add(written[cursor]?.DeepClone());

        return merged;
    }

    // The longest common subsequence of two part lists, as index pairs in increasing order
    // through both. When skipping either side costs the same, the left entry is skipped.
    private static List<(int Stored, int Written)> LongestCommonSubsequence(IReadOnlyList<Part> left, IReadOnlyList<Part> right)
    {
        var length = new int[left.Count + 1, right.Count + 1];
        // Fills the table from the back, so length[i, j] is the LCS length of left[i..] and
        // right[j..], and length[a + 1, b] can be read while walking forward.
        for (var i = left.Count - 1; i >= 0; i--)
        {
            for (var j = right.Count - 1; j >= 0; j--)
                length[i, j] = left[i] == right[j] ? length[i + 1, j + 1] + 1 : Math.Max(length[i + 1, j], length[i, j + 1]);
        }

        var pairs = new List<(int, int)>();
        var (a, b) = (0, 0);
        while (a < left.Count && b < right.Count)
        {
            if (left[a] == right[b])
            {
                pairs.Add((a, b));
                a++;
                b++;
            }
            else if (length[a + 1, b] >= length[a, b + 1])
            {
                a++;
            }
            else
            {
                b++;
            }
        }

        return pairs;
    }

    private static JsonNode? Value(JsonObject? fields, string fieldId, string locale) => fields?[fieldId] is JsonObject byLocale ? byLocale[locale] : null;

    private static void Set(JsonObject fields, string fieldId, string locale, JsonNode value)
    {
        // Creates the locale map when the field has none yet, so the merged list still lands under
        // the right locale.
        if (fields[fieldId] is not JsonObject byLocale)
        {
            byLocale = [];
            fields[fieldId] = byLocale;
        }

        byLocale[locale] = value;
    }

    private static bool IsLinkArray(CdaContentTypeField field) => Equals(field.Type, "Array") && Equals(field.Items?.Type, "Link");

    private static bool HoldsLinks(CdaContentTypeField field) => IsLinkArray(field) || Equals(field.Type, "Link") || Equals(field.Type, "RichText");

    /// <summary>
    /// Uses the invariant culture so counts in messages never pick up locale-specific digits.
    /// </summary>
    private static string Items(int count) => count == 1 ? "1 item" : count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " items";

    internal static string Kept(string field, int count) =>
        $"'{field}' also holds {Items(count)} your Contentful account cannot read; kept in place.";

    internal static string Reordered(string field, int count) =>
        $"'{field}' also holds {Items(count)} your Contentful account cannot read, and this save changes the order of the " +
        "list around them, so nothing was saved. Add or remove items without reordering them, or ask someone who can read " +
        "every item to change the order.";

    internal static string Removal(string field, int count) =>
        $"'{field}' holds {Items(count)} your Contentful account cannot read, and this save would remove them, so nothing " +
        "was saved. Keep them in the list, or ask someone who can read them to remove them.";

    internal static string SingleLinkRefusal(string field, PartKind kind) =>
        $"'{field}' links to {(kind == PartKind.Resource ? "content outside this space" : kind == PartKind.Asset ? "an asset" : "an entry")} " +
        "your Contentful account cannot read. This save would replace or remove that link, so nothing was saved; someone who can read the " +
        "linked content can change it.";

    internal static string RichTextRefusal(string field, int count) =>
        $"'{field}' holds {Items(count)} your Contentful account cannot read (a linked or embedded entry or asset, or content " +
        "outside this space), and this save would remove them, so nothing was saved. Keep them in place, or ask someone who can read " +
        "them to change this field.";

    internal static string CannotCheck(string field) =>
        $"Whether your Contentful account can read every link this save would remove from '{field}' could not be checked, so nothing " +
        "was saved. Try again.";
}
