using System.Text.Json.Nodes;
using Ixrovik.Extensions.Preview;

namespace Ixrovik.Contentful.Preview;

/// <summary>
/// Limits the Contentful preview one review guest sees to the pages and locales the guest was granted.
/// </summary>
internal sealed class ContentfulReviewGuestAdmission
{
    /// <summary>
    /// A parent chain deeper than this is not followed further.
    /// </summary>
    internal const int MaximumDepth = 32;

    /// <summary>How long one content type read is reused before the model is read again.</summary>
    internal static readonly TimeSpan ModelLifetime = TimeSpan.FromMinutes(10);

    /// <summary>Guards the cached content model.</summary>
    private readonly object gate = new();
    private readonly ContentfulOptions options;
    private readonly Func<DateTimeOffset> now;
    private PageTypes? types;

    private sealed record PageTypes(HashSet<string> Known, HashSet<string> Pages,
        Dictionary<string, HashSet<string>> Unlocalized, DateTimeOffset ReadAt);

    /// <summary>Reads one preview endpoint as the requester.</summary>
    internal delegate Task<ContentfulPreviewApiAnswer> PreviewRead(string pathAndQuery,
        CancellationToken cancellationToken);

    internal ContentfulReviewGuestAdmission(ContentfulOptions options, Func<DateTimeOffset>? now = null)
    {
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>One request's admission decisions and the reads they shared.</summary>
    internal sealed class Scope
    {
        /// <summary>The roots whose subtrees stay complete, taken from the guest's pages.</summary>
        internal HashSet<Guid> Roots { get; } = new();

        /// <summary>Parent of each entry already looked at, by id.</summary>
        internal Dictionary<string, string?> Parents { get; } = new(StringComparer.Ordinal);

        /// <summary>The locales each decided entry keeps; null where it is not admitted.</summary>
        internal Dictionary<string, IReadOnlyList<string>?> Admitted { get; } = new(StringComparer.Ordinal);

        internal Scope(PersonPreviewReviewGuest guest, PreviewRead read, bool boundsLocales)
        {
            Guest = guest ?? throw new ArgumentNullException(nameof(guest));
            Read = read ?? throw new ArgumentNullException(nameof(read));
            BoundsLocales = boundsLocales;
            foreach (PersonPreviewReviewPage page in guest.Pages)
            {
                if (page.IncludeSubitems)
                {
                    Roots.Add(page.ItemId);
                }
            }
        }

        internal PersonPreviewReviewGuest Guest { get; }

        internal PreviewRead Read { get; }

        /// <summary>Whether admitted entries are also narrowed to the locales they keep.</summary>
        internal bool BoundsLocales { get; }
    }

    /// <summary>
    /// The content model could not be read. Distinct from "the model has no page
    /// content types", so that not one is mistaken for the other.
    /// </summary>
    internal sealed class ModelUnavailableException : Exception
    {
        public ModelUnavailableException(ContentfulPreviewApiAnswer answer)
            : base("The content model could not be read.")
        {
            Answer = answer;
        }

        internal ContentfulPreviewApiAnswer Answer { get; }
    }

    /// <summary>
    /// Space and environment ids are escaped, so they can't add path segments.
    /// </summary>
    internal string EnvironmentPath =>
        $"/spaces/{Uri.EscapeDataString(options.SpaceId)}/environments/{Uri.EscapeDataString(options.Environment)}";

    /// <summary>
    /// Decides one entry. Where locales are bounded, <see cref="KeepsLocalesAsync"/> also
    /// narrows it to the locales it keeps.
    /// </summary>
    internal async Task<bool> AdmitsAsync(JsonObject entry, Scope scope, CancellationToken cancellationToken)
    {
        string? id = ContentfulPreviewShape.IdOf(entry);
        // An entry without an id can't be matched to a grant and is never admitted.
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }

        if (!scope.Admitted.TryGetValue(id, out IReadOnlyList<string>? locales))
        {
            locales = await IsPageAsync(entry, scope, cancellationToken).ConfigureAwait(false)
                ? await PageLocalesAsync(id, entry, scope, cancellationToken).ConfigureAwait(false)
                : EveryLocale;
            // The decision is cached per id, including a null "not admitted". An entry repeated
            // across items and includes is then judged once per scope.
            scope.Admitted[id] = locales;
        }

        // Locale narrowing runs on every call, even for a cached decision. Each occurrence of an
        // entry is its own JSON node and must be trimmed separately.
        return locales is not null
            && (!scope.BoundsLocales || await KeepsLocalesAsync(entry, locales, scope, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Removes every item and inclusion <see cref="AdmitsAsync"/> rules out, repairs
    /// <c>total</c>, and tells the requester about each link that was scoped out.
    /// </summary>
    /// <returns>How many items were removed.</returns>
    internal async Task<int> ScopeCollectionAsync(JsonObject body, Scope scope, CancellationToken cancellationToken)
    {
        var removed = 0;

        if (body["items"] is JsonArray items)
        {
            // Walk backwards so that RemoveAt only shifts items that were already decided.
            for (var index = items.Count - 1; index >= 0; index--)
            {
                // Only entries are judged: a non-object item, or one whose sys.type is "Entry" or
                // missing. Assets and other typed resources pass through untouched.
                if (items[index] is not JsonObject item
                    || string.Equals(TypeOf(item), "Entry", StringComparison.Ordinal)
                    || TypeOf(item) is null)
                {
                    // A non-object item can't be admitted and is always removed.
                    if (items[index] is not JsonObject entry || !await AdmitsAsync(entry, scope, cancellationToken).ConfigureAwait(false))
                    {
                        items.RemoveAt(index);
                        removed++;
                    }
                }
            }

            if (removed > 0 && body["total"] is JsonValue total && total.TryGetValue<int>(out int value))
            {
                // Total drops by the number removed, floored at zero. For example, total 25 with 3
                // removed becomes 22. A total that isn't an int is left as it is.
                body["total"] = Math.Max(0, value - removed);
            }
        }

        if (body["includes"] is not JsonObject includes || includes["Entry"] is not JsonArray included)
        {
            return removed;
        }

        var unresolved = new List<string>();
        // Backwards for the same reason as the items loop.
        for (var index = included.Count - 1; index >= 0; index--)
        {
            if (included[index] is not JsonObject entry
                || !await AdmitsAsync(entry, scope, cancellationToken).ConfigureAwait(false))
            {
                // A removed inclusion with no readable id is dropped silently. Only inclusions
                // with an id get an error entry.
                if (included[index] is JsonObject excluded
                    && ContentfulPreviewShape.IdOf(excluded) is string excludedId)
                {
                    unresolved.Add(excludedId);
                }

                included.RemoveAt(index);
            }
        }

        // Empty containers are removed rather than left as empty arrays or objects.
        if (included.Count == 0)
        {
            includes.Remove("Entry");
        }

        if (includes.Count == 0)
        {
            body.Remove("includes");
        }

        // A link whose target was removed is reported the way Contentful reports an
        // unresolvable link, so the requester can tell why the target is missing.
        if (unresolved.Count > 0)
        {
            // Errors already in the body are kept and appended to.
            JsonArray errors = body["errors"] as JsonArray ?? new JsonArray();
            foreach (string excludedId in unresolved)
            {
                errors.Add(new JsonObject
                {
                    ["sys"] = new JsonObject { ["id"] = "notResolvable", ["type"] = "error" },
                    ["details"] = new JsonObject { ["type"] = "Link", ["linkType"] = "Entry", ["id"] = excludedId },
                });
            }

            body["errors"] = errors;
        }

        return removed;
    }

    /// <summary>
    /// The locales one page keeps. Where the guest has roots, the page's parent chain is
    /// followed until every root was met, the chain ends or <see cref="MaximumDepth"/> is reached.
    /// </summary>
    private async Task<IReadOnlyList<string>?> PageLocalesAsync(string id, JsonObject entry, Scope scope,
        CancellationToken cancellationToken)
    {
        if (scope.Roots.Count == 0)
        {
            // With no subtree roots, ancestry is irrelevant, so no chain is built and no parent
            // reads are made.
            return scope.Guest.LocalesOf(ContentfulIds.Entry(id), null);
        }

        // The entry's own parent is recorded from the body in hand, so the first step of the walk
        // needs no read.
        scope.Parents[id] = ParentOf(entry);
        var chain = new List<Guid>();
        var unseen = new HashSet<Guid>(scope.Roots);
        var seen = new HashSet<string>(StringComparer.Ordinal) { id };
        var current = id;
        for (var depth = 0; depth < MaximumDepth; depth++)
        {
            // A parent is read only for an id not yet in Parents. The cache is shared across every
            // page in this scope.
            if (!scope.Parents.TryGetValue(current, out string? parent))
            {
                ContentfulPreviewApiAnswer read = await scope.Read(
                    $"{EnvironmentPath}/entries/{Uri.EscapeDataString(current)}?locale=*",
                    cancellationToken).ConfigureAwait(false);
                // A failed or empty read is cached as a null parent. The chain ends there and the
                // id is not read again in this scope.
                parent = read.Status == 200 && read.Body is not null
                    ? ParentOf(read.Body)
                    : null;
                scope.Parents[current] = parent;
            }

            // seen stops the walk at a parent cycle instead of looping until MaximumDepth.
            if (string.IsNullOrEmpty(parent) || !seen.Add(parent))
            {
                break;
            }

            var parentId = ContentfulIds.Entry(parent);
            // The chain lists ancestors nearest first and never includes the page itself.
            chain.Add(parentId);
            unseen.Remove(parentId);
            // Once every root has been met, further ancestors can't change the outcome.
            if (unseen.Count == 0)
            {
                break;
            }

            current = parent;
        }

        return scope.Guest.LocalesOf(ContentfulIds.Entry(id), chain);
    }

    /// <summary>
    /// Whether an entry stays within the locales it keeps. An entry read for one locale,
    /// reported as <c>sys.locale</c>, stays only where that locale is kept; otherwise every
    /// localised field loses the locales that are not kept and the entry stays.
    /// </summary>
    private async Task<bool> KeepsLocalesAsync(JsonObject entry, IReadOnlyList<string> locales, Scope scope,
        CancellationToken cancellationToken)
    {
        // A locale list containing "*" keeps everything, so no field is touched.
        if (locales.Contains(ContentfulReviewGuestAdmission.EveryLocale[0], StringComparer.Ordinal))
        {
            return true;
        }

        if (entry["sys"] is JsonObject sys
            && sys["locale"] is JsonValue located
            && located.TryGetValue<string>(out string? drafted))
        {
            // A single-locale read is kept or dropped whole, and the locale is matched
            // case-insensitively.
            return locales.Contains(drafted, StringComparer.OrdinalIgnoreCase);
        }

        if (entry["fields"] is not JsonObject fields)
        {
            return true;
        }

        PageTypes model = await TypesAsync(scope, refresh: false, cancellationToken).ConfigureAwait(false);
        string? typeId = ContentfulPreviewShape.ContentTypeOf(entry);
        // When the type is unknown to the model, no field counts as unlocalized, so every
        // object-valued field is trimmed by locale.
        var unlocalized = typeId is not null && model.Unlocalized.TryGetValue(typeId, out HashSet<string>? fields_) ? fields_ : [];
        // Take snapshots before mutating, because a JsonObject can't be changed while it is being
        // enumerated.
        foreach ((string fieldId, JsonNode? value) in fields.ToList())
        {
            // Unlocalized fields and non-object values carry no per-locale map and are left whole.
            if (!unlocalized.Contains(fieldId) && value is JsonObject localized)
            {
                foreach (string locale in localized.Select(pair => pair.Key).ToList())
                {
                    if (!locales.Contains(locale, StringComparer.OrdinalIgnoreCase))
                    {
                        localized.Remove(locale);
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Whether this entry's content type is a page type. A type the model does not know
    /// is read again once; a type that is still unknown then counts as a page.
    /// </summary>
    private async Task<bool> IsPageAsync(JsonObject entry, Scope scope, CancellationToken cancellationToken)
    {
        string? typeId = ContentfulPreviewShape.ContentTypeOf(entry);
        if (string.IsNullOrEmpty(typeId))
        {
            // An entry with no content type is treated as a page, so it must pass the page grant
            // check.
            return true;
        }

        PageTypes model = await TypesAsync(scope, refresh: false, cancellationToken).ConfigureAwait(false);
        if (!model.Known.Contains(typeId))
        {
            // An unknown type may be newer than the cached model, so the model is reread once,
            // bypassing the lifetime.
            model = await TypesAsync(scope, refresh: true, cancellationToken).ConfigureAwait(false);
        }

        // A type still unknown after the reread counts as a page, so it faces the grant check
        // rather than being passed as non-page content.
        return !model.Known.Contains(typeId) || model.Pages.Contains(typeId);
    }

    /// <summary>
    /// The content types of this environment, which of them are page types, and the fields
    /// each of them does not localise. Read through the requester's preview read and reused
    /// for <see cref="ModelLifetime"/>.
    /// </summary>
    /// <exception cref="ModelUnavailableException">The model could not be read.</exception>
    private async Task<PageTypes> TypesAsync(Scope scope, bool refresh, CancellationToken cancellationToken)
    {
        // The lock covers only the cache check and the store. The read happens outside it, so
        // concurrent callers may each read the model, and the last store wins.
        lock (gate)
        {
            // now() is injectable for tests. A model aged exactly ModelLifetime is stale.
            if (!refresh && types is { } fresh && now() - fresh.ReadAt < ContentfulReviewGuestAdmission.ModelLifetime)
            {
                return fresh;
            }
        }

        ContentfulPreviewApiAnswer read = await scope.Read(
            $"{EnvironmentPath}/content_types?limit=1000",
            cancellationToken).ConfigureAwait(false);

        if (read.Status != 200
            || read.Body?["items"] is not JsonArray items)
        {
            // Throwing here, rather than returning an empty model, keeps a failed read from making
            // every type unknown.
            throw new ModelUnavailableException(read);
        }

        var known = new HashSet<string>(StringComparer.Ordinal);
        var pages = new HashSet<string>(StringComparer.Ordinal);
        var unlocalized = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (JsonObject declaration in items.OfType<JsonObject>())
        {
            if (ContentfulPreviewShape.IdOf(declaration) is not { Length: > 0 } id)
            {
                continue;
            }

            known.Add(id);
            // A field counts as unlocalized when its "localized" flag is missing, not a bool, or
            // false.
            unlocalized[id] = (declaration["fields"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(field => field["localized"] is not JsonValue flag || !flag.TryGetValue<bool>(out bool localized) || !localized)
                .Select(field => (field["id"] as JsonValue)?.GetValue<string>())
                .OfType<string>()
                .ToHashSet(StringComparer.Ordinal);
            JsonArray fields = declaration["fields"] as JsonArray ?? [];
            // A type is a page when it declares the slug field without omitting it. Listed home
            // types count regardless, matched case-insensitively.
            if (!fields.OfType<JsonObject>().Any(field => string.Equals(
                    (field["id"] as JsonValue)?.GetValue<string>(), options.SlugField, StringComparison.Ordinal)
                && (field["omitted"] is not JsonValue flag || !flag.TryGetValue<bool>(out bool omitted) || !omitted))
                && options.HomeTypes?.Contains(id, StringComparer.OrdinalIgnoreCase) is not true)
            {
                continue;
            }

            pages.Add(id);
        }

        // ReadAt is stamped after the read, so the lifetime counts from when the model arrived.
        var model = new PageTypes(known, pages, unlocalized, now());
        lock (gate)
        {
            types = model;
        }

        return model;
    }

    /// <summary>The locale list that keeps every locale.</summary>
    private static readonly IReadOnlyList<string> EveryLocale = ["*"];

    /// <summary>
    /// Null when sys or sys.type is missing. The caller treats that as an entry.
    /// </summary>
    private static string? TypeOf(JsonObject resource) =>
        (resource["sys"]?["type"] as JsonValue)?.GetValue<string>();

    /// <summary>
    /// The parent an entry links to: either a bare link, or a map with one link per locale
    /// of which the first with an id is taken.
    /// </summary>
    private string? ParentOf(JsonObject entry)
    {
        if (entry["fields"] is not JsonObject fields || fields[options.ParentField] is not { } node)
        {
            return null;
        }

        // A bare link carries sys directly, as in a single-locale read.
        if (node is JsonObject asReference
            && asReference["sys"] is JsonObject)
        {
            return (asReference["sys"]?["id"] as JsonValue)?.GetValue<string>();
        }

        if (node is not JsonObject byLocale)
        {
            return null;
        }

        // With locale=* the parent field maps locale to link. The first locale, in document order,
        // whose link has a non-empty id wins.
        foreach ((_, JsonNode? value) in byLocale)
        {
            if ((value?["sys"]?["id"] as JsonValue)?.GetValue<string>() is { Length: > 0 } id)
            {
                return id;
            }
        }

        return null;
    }
}
