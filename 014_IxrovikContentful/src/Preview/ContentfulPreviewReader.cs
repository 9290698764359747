using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.Reader;
using Ixrovik.Extensions.Preview;

namespace Ixrovik.Contentful.Preview
{
    /// <summary>
    /// A preview's reads, made against the CMA under the person's own call
    /// context: the space, its locales and content types, and its entries and
    /// assets. Archived records never appear, an explicit locale must be one
    /// the model knows, and entry links resolve to the requested include
    /// depth. When the person's own model is available, the locales and
    /// content types come from it. Every read is recorded in
    /// <see cref="Reads"/>; nothing is written.
    /// </summary>
    internal sealed class ContentfulPreviewReader(
        ICmaGateway gateway,
        ActingSubject person,
        string spaceId,
        string environment,
        CancellationToken cancellationToken,
        ContentfulPersonItems? items = null)
    {
        /// <summary>
        /// How many ids one include read asks for at once; also the page size
        /// of a model page when no limit is requested.
        /// </summary>
        internal const int IncludeBatch = 100;

        private readonly ICmaGateway gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));

        /// <summary>
        /// The acting subject's preview call context, shared by every CMA read this
        /// reader makes.
        /// </summary>
        private readonly CmaCallContext context = CmaCallContext.PreviewOf(person);

        private readonly string spaceId = spaceId;
        private readonly string environment = environment;
        private readonly CancellationToken cancellationToken = cancellationToken;

        /// <summary>
        /// The person's own content source, if any.
        /// </summary>
        private readonly ContentfulPersonItems? items = items;

        /// <summary>Every CMA read issued through this reader, in the order they were made.</summary>
        public List<string> Reads { get; } = [];

        /// <summary>
        /// Answers one preview request by its kind: the space, the locales and
        /// content types collections, one content type, one entry or asset, or
        /// the entries and assets collections.
        /// An unknown locale refuses `400 preview-parameter-invalid`.
        /// </summary>
        public async Task<PersonPreviewAnswer> AnswerAsync(ContentfulPreviewRequest request)
        {
            // The pattern `or` binds tighter than `&&`, so this reads as "kind is ContentType,
            // Entry or Asset, and an explicit locale other than `*` was given". A ContentType read
            // is checked for its locale only here, while Entry and Asset are checked again below.
            if (
                request.Kind is ContentfulPreviewKind.ContentType
                or ContentfulPreviewKind.Entry
                or ContentfulPreviewKind.Asset
                && request.Locale is { } explicitLocale
                && explicitLocale != "*")
            {
                // An explicit locale must be one the model knows; `*` asks for
                // all of them.
                var model = (await ModelAsync().ConfigureAwait(false)).Model;
                var refusal = LocaleOf(request, model, out _);
                if (refusal != null)
                {
                    return refusal;
                }
            }
            switch (request.Kind)
            {
                case ContentfulPreviewKind.Space:
                    // With no collection and no id, the read targets the space itself.
                    var space = await ReadAsync(null, null, [], CmaOperation.EntryRead)
                        .ConfigureAwait(false);
                    if (space == null)
                    {
                        return ContentfulPreviewShape.NotFound("Space", this.spaceId, this.spaceId, this.environment);
                    }
                    var (spaceModel, spaceTypes) = await ModelAsync().ConfigureAwait(false);
                    return ContentfulPreviewShape.Answer(
                        200, ContentfulPreviewShape.Space(space, spaceModel, spaceTypes));

                case ContentfulPreviewKind.Locales:
                    // The person's own model answers the page when it can;
                    // otherwise the CMA's collection does.
                    if (await ModelPageAsync(
                        request,
                        static revision => revision.LocaleDocuments).ConfigureAwait(false) is { } modelPage)
                    {
                        return Collection(
                            modelPage.Page,
                            new JsonArray([.. modelPage.Entries.Select(ContentfulPreviewShape.Locale)]));
                    }
                    // An empty answer from the CMA is raised as an HTTP failure, not returned as
                    // an empty page.
                    var locales = await ReadAsync(
                        "locales",
                        null,
                        request.Search,
                        CmaOperation.EntryRead).ConfigureAwait(false)
                        ?? throw new HttpRequestException("The CMA answered no locale collection.");
                    return Collection(
                        locales,
                        new JsonArray([.. Items(locales).Select(ContentfulPreviewShape.Locale)]));

                case ContentfulPreviewKind.ContentTypes:
                    if (await ModelPageAsync(
                        request,
                        static model => model.Types.Select(static type => type.Document))
                        .ConfigureAwait(false) is { } typePage)
                    {
                        return Collection(
                            typePage.Page,
                            new JsonArray([.. typePage.Entries.Select(
                                type => ContentfulPreviewShape.ContentType(type, spaceId, environment))]));
                    }
                    var types = await ReadAsync(
                        "content_types",
                        null,
                        request.Search,
                        CmaOperation.EntryRead).ConfigureAwait(false)
                        ?? throw new HttpRequestException("The CMA answered no content type collection.");
                    return Collection(
                        types,
                        new JsonArray([.. Items(types).Select(
                            type => ContentfulPreviewShape.ContentType(
                                type, spaceId, environment))]));

                case ContentfulPreviewKind.ContentType:
                    var type1 = await ReadOneAsync(
                        "content_types", request.Id!, CmaOperation.EntryRead).ConfigureAwait(false);
                    return type1 == null
                        ? ContentfulPreviewShape.NotFound(
                            "ContentType", request.Id!, spaceId, environment)
                        : ContentfulPreviewShape.Answer(
                            200, ContentfulPreviewShape.ContentType(type1, spaceId, environment));

                case ContentfulPreviewKind.Entry:
                case ContentfulPreviewKind.Asset:
                    var isEntry = request.Kind == ContentfulPreviewKind.Entry;
                    var model1 = (await ModelAsync().ConfigureAwait(false)).Model;
                    var refusal1 = LocaleOf(request, model1, out var locale);
                    if (refusal1 != null)
                    {
                        return refusal1;
                    }
                    var document = await ReadOneAsync(
                        isEntry ? "entries" : "assets",
                        request.Id!,
                        isEntry ? CmaOperation.EntryRead : CmaOperation.AssetRead)
                        .ConfigureAwait(false);
                    // A record that was read directly but is archived answers as not found, just
                    // like a missing one.
                    return document == null || ContentfulPreviewShape.IsArchived(document)
                        ? ContentfulPreviewShape.NotFound(
                            isEntry ? "Entry" : "Asset",
                            request.Id!,
                            spaceId,
                            environment)
                        : isEntry
                            ? ContentfulPreviewShape.Answer(
                                200,
                                ContentfulPreviewShape.Entry(
                                    document, model1, spaceId, environment, locale))
                            : ContentfulPreviewShape.Answer(
                                200,
                                ContentfulPreviewShape.Asset(
                                    document, model1, spaceId, environment, locale));

                case ContentfulPreviewKind.Assets:
                {
                    var (model2, _) = await ModelAsync().ConfigureAwait(false);
                    var refusal = LocaleOf(request, model2, out var locale1);
                    if (refusal != null)
                    {
                        return refusal;
                    }
                    var (narrowed, invalid) = Translate(request, model2, locale1);
                    if (invalid != null)
                    {
                        return invalid;
                    }
                    // The query already excludes archived assets, and the results are filtered
                    // again locally below.
                    var assets = await ReadAsync("assets", null, narrowed!, CmaOperation.AssetRead)
                        .ConfigureAwait(false)
                        ?? throw new HttpRequestException("The CMA answered no asset collection.");
                    return Collection(
                        assets,
                        new JsonArray([.. Items(assets)
                            .Where(static asset => !ContentfulPreviewShape.IsArchived(asset))
                            .Select(asset => ContentfulPreviewShape.Asset(
                                asset, model2, spaceId, environment, locale1))]));
                }

                case ContentfulPreviewKind.Entries:
                {
                    var (model2, _) = await ModelAsync().ConfigureAwait(false);
                    var refusal = LocaleOf(request, model2, out var locale1);
                    if (refusal != null)
                    {
                        return refusal;
                    }
                    var (narrowed, invalid) = Translate(request, model2, locale1, entries: true);
                    if (invalid != null)
                    {
                        return invalid;
                    }
                    var entries = await ReadAsync(
                        "entries", null, narrowed!, CmaOperation.EntryRead).ConfigureAwait(false)
                        ?? throw new HttpRequestException("The CMA answered no entry collection.");
                    // Archived entries are dropped locally even though the query excludes them
                    // too.
                    var sifted = Items(entries)
                        .Where(static entry => !ContentfulPreviewShape.IsArchived(entry))
                        .Select(entry => ContentfulPreviewShape.Entry(
                            entry, model2, spaceId, environment, locale1))
                        .ToList();
                    // Includes start only from the entries that were kept, so dropped entries
                    // contribute no links.
                    var (linkedEntries, linkedAssets, unresolved) = await IncludesAsync(
                        sifted, request.Include, model2, locale1)
                        .ConfigureAwait(false);
                    // `total`, `skip` and `limit` come from the CMA page, so `total` can differ
                    // from the number of items kept.
                    var page = ContentfulPreviewShape.Collection(
                        Int(entries, "total"),
                        Int(entries, "skip"),
                        Int(entries, "limit"),
                        new JsonArray([.. sifted]),
                        linkedEntries,
                        linkedAssets,
                        unresolved);
                    return ContentfulPreviewShape.Answer(200, page);
                }

                default:
                    // A kind not listed here is a caller error and is never answered.
                    throw new ArgumentOutOfRangeException(
                        nameof(request),
                        request.Kind,
                        "Unknown preview read.");
            }
        }

        /// <summary>
        /// Resolves the linked records of `items` up to `depth` levels: each
        /// level's links come from the level above's fields, are read in
        /// batches of <see cref="IncludeBatch"/> ids, and are attempted once;
        /// archived records are never resolved. A resolved entry's own links
        /// count at the next level. Returns the resolved entries and assets
        /// and the links that had no readable record.
        /// </summary>
        private async Task<(List<JsonObject> Entries, List<JsonObject> Assets, List<(string Type, string Id)> Unresolved)>
            IncludesAsync(
            IReadOnlyList<JsonObject> items,
            int depth,
            ContentfulPreviewModel model,
            string? locale)
        {
            var entries = new List<JsonObject>();
            var assets = new List<JsonObject>();
            var unresolved = new List<(string, string)>();
            // A depth of zero or less resolves nothing and issues no reads.
            if (depth <= 0)
            {
                return (entries, assets, unresolved);
            }
            // The linking level itself is already complete in `items`; every
            // link found and every one already returned is attempted once
            // from here.
            var known = new HashSet<(string, string)>(
                items.Select(static item => ("Entry", IdOfShaped(item))));
            // This set is seeded with the top-level entries, so a link that points back to one of
            // them is never read again as an include.
            var attempted = new HashSet<(string, string)>(known);
            IEnumerable<JsonObject> level = items;
            for (var at = 1; at <= depth; at++)
            {
                var wanted = level
                    .SelectMany(static item => ContentfulPreviewShape.LinksIn(item["fields"]))
                    .Where(attempted.Add)
                    .ToList();
                // Stop early when a level yields no new links, even if `depth` allows more levels.
                if (wanted.Count == 0)
                {
                    break;
                }
                var found = new List<JsonObject>();
                foreach (var (linkType, collection, operation) in new[]
                {
                    ("Entry", "entries", CmaOperation.EntryRead),
                    ("Asset", "assets", CmaOperation.AssetRead)
                })
                {
                    var ids = wanted.Where(link => link.LinkType == linkType).Select(static link => link.Id).ToList();
                    var returned = new HashSet<string>(StringComparer.Ordinal);
                    // Ids go in slices of 100: 250 linked entries make three reads of 100, 100 and
                    // 50 ids.
                    for (var start = 0; start < ids.Count; start += IncludeBatch)
                    {
                        var batch = ids.Skip(start).Take(IncludeBatch).ToList();
                        // A null page counts as an empty page, so every id in that batch ends up
                        // in `unresolved`.
                        JsonObject page = await ReadAsync(
                            collection,
                            null,
                            [
                                new("sys.id[in]", string.Join(",", batch)),
                                new("sys.archivedAt[exists]", "false"),
                                new("limit", batch.Count.ToString(CultureInfo.InvariantCulture))
                            ],
                            operation).ConfigureAwait(false) ?? new JsonObject { ["items"] = new JsonArray() };
                        foreach (var document in Items(page))
                        {
                            var id = ContentfulPreviewShape.IdOf(document);
                            // Only documents whose ids were asked for in this batch count.
                            // `returned.Add` also keeps a document that comes back twice from
                            // being shaped twice.
                            if (id is not null
                                && batch.Contains(id, StringComparer.Ordinal)
                                && !ContentfulPreviewShape.IsArchived(document)
                                && returned.Add(id))
                            {
                                if (linkType == "Entry")
                                {
                                    var shaped = ContentfulPreviewShape.Entry(
                                        document, model, spaceId, environment, locale);
                                    entries.Add(shaped);
                                    // Only entries go on to the next level; an asset's fields are
                                    // never searched for links.
                                    found.Add(shaped);
                                }
                                else
                                {
                                    assets.Add(ContentfulPreviewShape.Asset(
                                        document, model, spaceId, environment, locale));
                                }
                                known.Add((linkType, id));
                            }
                        }
                    }
                    // Any id not returned becomes unresolved, whether it was missing, archived or
                    // not readable.
                    unresolved.AddRange(ids.Where(id => !returned.Contains(id))
                        .Select(id => (linkType, id)));
                }
                // The next level's links come only from entries resolved at this level.
                level = found;
            }
            return (entries, assets, unresolved);
        }

        /// <summary>
        /// A shaped Entry carries the same `sys` its raw document does, so its
        /// id is readable after shaping.
        /// </summary>
        private static string IdOfShaped(JsonObject shaped) =>
            ((shaped["sys"]?["id"] as JsonValue)?.GetValue<string>())
            ?? string.Empty;

        /// <summary>
        /// Maps a request's own locale onto the preview's rules: its own when
        /// named, `*` (`locale=*`) none and every locale's together, and the
        /// model's default locale otherwise. Null means all locales;
        /// a non-null code is verified against the model and refuses
        /// `400 preview-parameter-invalid` when unknown.
        /// </summary>
        private static PersonPreviewAnswer? LocaleOf(
            ContentfulPreviewRequest request,
            ContentfulPreviewModel model,
            out string? locale)
        {
            // A request that names no locale gets the model's default locale; `*` gives null,
            // which means every locale. A default locale that the model itself does not know would
            // still be refused below.
            locale = request.Locale switch
            {
                "*" => null,
                null => model.DefaultLocale,
                _ => request.Locale
            };
            // A null locale (all locales) skips the check.
            if (locale != null && !model.Knows(locale))
            {
                return ContentfulPreviewShape.Error(
                    400,
                    new PersonPreviewRefusal(
                        "preview-parameter-invalid",
                        $"Unknown locale: {locale}."));
            }
            return null;
        }

        /// <summary>
        /// Carries the request's own search parameters onto the CMA query:
        /// `order` and `fields.*` paths get their locale segment, all other
        /// parameters pass unchanged. A field the model does not know refuses
        /// `400 preview-parameter-invalid` rather than reaching the CMA.
        /// </summary>
        private static (List<KeyValuePair<string, string>>? Query, PersonPreviewAnswer? Refusal) Translate(
            ContentfulPreviewRequest request,
            ContentfulPreviewModel model,
            string? locale,
            bool entries = false)
        {
            var narrowed = new List<KeyValuePair<string, string>>();
            foreach (var pair in request.Search)
            {
                var (key, value) = pair;
                if (key == "order")
                {
                    var parts = new List<string>();
                    foreach (var part in value.Split(','))
                    {
                        // Only a leading `-` marks descending order, and it is put back in front
                        // of the translated path. For example, `-fields.title,sys.createdAt`
                        // becomes `-fields.title.en-US,sys.createdAt`.
                        var descending = part.StartsWith('-');
                        var path = descending ? part[1..] : part;
                        if (path.StartsWith("fields.", StringComparison.Ordinal))
                        {
                            // No operator suffix applies to an order path.
                            path = FieldPath(path, null, request, model, locale, entries, out var refusal);
                            if (refusal != null)
                            {
                                // The first bad field stops translation, and the whole request is
                                // refused.
                                return (null, Invalid(refusal));
                            }
                        }
                        parts.Add((descending ? "-" : string.Empty) + path);
                    }
                    narrowed.Add(new(key, string.Join(",", parts)));
                }
                else if (key.StartsWith("fields.", StringComparison.Ordinal))
                {
                    // An operator suffix such as `[in]` is kept and appended to
                    // the translated path.
                    var bracket = key.IndexOf('[');
                    // `fields.tags[in]` splits into path `fields.tags` and suffix `[in]`, then
                    // rejoins as `fields.tags.en-US[in]`.
                    var path = bracket < 0 ? key : key[..bracket];
                    var suffix = bracket < 0 ? string.Empty : key[bracket..];
                    path = FieldPath(path, suffix, request, model, locale, entries, out var refusal);
                    if (refusal != null)
                    {
                        return (null, Invalid(refusal));
                    }
                    narrowed.Add(new($"{path}{suffix}", value));
                }
                else
                {
                    narrowed.Add(new(key, value));
                }
            }
            // Archived records never appear in a preview.
            narrowed.Add(new("sys.archivedAt[exists]", "false"));
            return (narrowed, null);
        }

        /// <summary>
        /// Translates `path` (`fields.{name}[.rest]`) to
        /// `fields.{name}.{locale}[.rest]`: the preview's own locale for a
        /// localised field, the model's default locale otherwise. For entries
        /// the content type and field must be known to the model.
        /// </summary>
        private static string FieldPath(
            string path,
            string? op,
            ContentfulPreviewRequest request,
            ContentfulPreviewModel model,
            string? locale,
            bool entries,
            out string? problem)
        {
            problem = null;
            // Removes the 7-character `fields.` prefix: `fields.image.sys.id` gives name `image`
            // and trailing `.sys.id`, which becomes `fields.image.en-US.sys.id` when `en-US` is
            // the locale.
            var rest = path[7..];
            var split = rest.IndexOf('.');
            var name = split < 0 ? rest : rest[..split];
            var trailing = split < 0 ? string.Empty : rest[split..];
            var localised = true;
            if (entries)
            {
                // When no content type id is given, the lookup uses the empty string, so entry
                // field filters are refused unless the model has a type with that id.
                if (!model.Types.ContainsKey(request.ContentTypeId ?? string.Empty))
                {
                    problem = $"Unknown content type: {request.ContentTypeId}.";
                    return string.Empty;
                }
                var field = model.Field(request.ContentTypeId, name);
                // Omitted and deleted fields are refused in the same way as fields the type lacks.
                if (field == null || field.Omitted || field.Deleted)
                {
                    problem =
                        $"The content type {request.ContentTypeId} has no field '{name}'.";
                    return string.Empty;
                }
                localised = field.Localized;
            }
            // A field that is not localised always uses the default locale, even when the request
            // gave a locale or asked for `*`. A localised field under `*` also falls back to the
            // default.
            var resolved = localised
                ? locale ?? model.DefaultLocale
                : model.DefaultLocale;
            return $"fields.{name}.{resolved}{trailing}";
        }

        private static PersonPreviewAnswer Invalid(string words) =>
            ContentfulPreviewShape.Error(
                400,
                new PersonPreviewRefusal("preview-parameter-invalid", words));

        /// <summary>
        /// The locales and content types reads need, loaded once per reader:
        /// from the person's own model when there is one, otherwise from the
        /// CMA's collections. Every later call awaits the same task.
        /// </summary>
        private Task<(ContentfulPreviewModel Model, List<JsonObject> Types)>? _model;
        private Task<ContentfulModel?>? _personModel;

        /// <summary>
        /// The task is created once and reused for the reader's lifetime. A load that fails leaves
        /// a faulted task here, and every later call sees the same exception.
        /// </summary>
        private Task<(ContentfulPreviewModel Model, List<JsonObject> Types)> ModelAsync() =>
            this._model ??= LoadModelAsync();

        /// <summary>
        /// The person's model is loaded at most once, and both the model path and the paging path
        /// share it.
        /// </summary>
        private Task<ContentfulModel?> PersonModelAsync() =>
            this._personModel ??= LoadPersonModelAsync();

        private async Task<ContentfulModel?> LoadPersonModelAsync()
        {
            if (this.items is null)
            {
                return null;
            }
            var model = await this.items.ModelAsync(
                this.gateway,
                this.context,
                this.cancellationToken)
                .ConfigureAwait(false);
            // A model with no locales counts as no model, so locales and types come from the CMA
            // instead.
            return model.LocaleDocuments.IsDefaultOrEmpty ? null : model;
        }

        private async Task<(JsonObject Page, List<JsonObject> Entries)?> ModelPageAsync(
            ContentfulPreviewRequest request,
            Func<ContentfulModel, IEnumerable<JsonObject>> collection)
        {
            // Any search parameter other than `skip` and `limit` sends the page to the CMA,
            // because the model page only supports those two.
            if (this.items is null
                || request.Search.Any(pair => pair.Key is not ("skip" or "limit")))
            {
                return null;
            }
            var model = await PersonModelAsync().ConfigureAwait(false);
            if (model is null)
            {
                return null;
            }
            var skip = 0;
            var limit = IncludeBatch;
            foreach (var (key, value) in request.Search)
            {
                if (key == "skip")
                {
                    // `int.Parse` throws on a value that is not an integer. The values are not
                    // range-checked here.
                    skip = int.Parse(
                        value, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    limit = int.Parse(
                        value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            var all = collection(model).ToList();
            // Items are deep-cloned so that shaping the answer cannot change the shared model. For
            // example, 250 items with skip 200 and limit 100 give the last 50.
            var entries = all.Skip(skip).Take(limit)
                .Select(static item => (JsonObject)item.DeepClone())
                .ToList();
            // `total` counts the whole collection, not just this page.
            var page = new JsonObject
            {
                ["total"] = all.Count,
                ["skip"] = skip,
                ["limit"] = limit
            };
            // Records the model read in place of a CMA read.
            Reads.Add($"model:{(request.Kind == ContentfulPreviewKind.Locales ? "locales" : "content_types")}");
            return (page, entries);
        }

        private async Task<(ContentfulPreviewModel Model, List<JsonObject> Types)> LoadModelAsync()
        {
            IEnumerable<JsonObject> snapshot;
            List<JsonObject> locales;
            // The person's own model, when there is one; the CMA's collections
            // otherwise.
            if (await PersonModelAsync().ConfigureAwait(false) is { } model
                )
            {
                // Locale documents are cloned so that the preview's copies are separate from the
                // person's model.
                locales = [.. model.LocaleDocuments.Select(static locale => (JsonObject)locale.DeepClone())];
                snapshot = model.Types.Select(static type => type.Document);
            }
            else
            {
                // The CMA's bounded collections, one page apiece.
                var limit = new KeyValuePair<string, string>(
                    "limit", 1000.ToString(CultureInfo.InvariantCulture));
                var localeList = await ReadAsync(
                    "locales",
                    null,
                    [limit],
                    CmaOperation.EntryRead).ConfigureAwait(false)
                    ?? throw new HttpRequestException("The CMA answered no locale collection.");
                locales = [.. Items(localeList)];
                snapshot = Items(await ReadAsync(
                    "content_types",
                    null,
                    [limit],
                    CmaOperation.EntryRead).ConfigureAwait(false)
                    ?? throw new HttpRequestException("The CMA answered no content type collection."));
            }
            var documents = new Dictionary<string, IReadOnlyDictionary<string, ContentfulPreviewField>>(
                StringComparer.Ordinal);
            foreach (var document in snapshot)
            {
                var id = ContentfulPreviewShape.IdOf(document);
                // Content types without an id are left out of the model.
                if (id is not null)
                {
                    var fields = new Dictionary<string, ContentfulPreviewField>(StringComparer.Ordinal);
                    // Field definitions with no id, or an empty one, are skipped. A repeated id
                    // keeps the last definition.
                    foreach (var raw in document["fields"] as JsonArray ?? [])
                    {
                        if (raw is JsonObject field
                            && ((field["id"] as JsonValue)?.GetValue<string>() is { Length: > 0 } fieldId))
                        {
                            fields[fieldId] = new ContentfulPreviewField(
                                fieldId,
                                Flag(field, "localized"),
                                Flag(field, "omitted"),
                                Flag(field, "deleted"));
                        }
                    }
                    documents[id] = fields;
                }
            }
            return (
                new ContentfulPreviewModel(
                    [.. locales.Select(locale => new ContentfulPreviewLocale(
                        (locale["code"] as JsonValue)?.GetValue<string>()
                            ?? ContentfulPreviewShape.IdOf(locale)
                            ?? string.Empty,
                        (locale["fallbackCode"] as JsonValue)?.GetValue<string>(),
                        Flag(locale, "default"))).Where(static locale => locale.Code.Length > 0)],
                    documents),
                locales);
        }

        /// <summary>
        /// A flag that is missing or not a boolean counts as false.
        /// </summary>
        private static bool Flag(JsonObject source, string property) =>
            (source[property] as JsonValue)?.TryGetValue<bool>(out var flag) == true && flag;

        /// <summary>
        /// One CMA read under this preview's call context, recorded before it runs.
        /// </summary>
        private async Task<JsonObject?> ReadAsync(
            string? collection,
            string? id,
            IReadOnlyList<KeyValuePair<string, string>> parameters,
            CmaOperation operation)
        {
            // A cancelled request stops before the read is recorded or sent.
            this.cancellationToken.ThrowIfCancellationRequested();
            var request = new CmaDocumentRead(collection, id, parameters, operation);
            // The read is recorded before it runs, so `Reads` also lists reads that then fail or
            // throw.
            Reads.Add(request.ToString());
            return await gateway.ReadDocumentAsync(request, cancellationToken, context).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads one document; a document the person may not read answers as
        /// not found.
        /// </summary>
        private async Task<JsonObject?> ReadOneAsync(
            string collection, string id, CmaOperation operation)
        {
            try
            {
                return await ReadAsync(collection, id, [], operation).ConfigureAwait(false);
            }
            catch (CmaForbiddenException)
            {
                // Only a forbidden read is turned into null. Every other failure propagates to the
                // caller.
                return null;
            }
        }

        /// <summary>Every item of one collection page.</summary>
        private static IEnumerable<JsonObject> Items(JsonObject page) =>
            (page["items"] as JsonArray ?? []).OfType<JsonObject>();

        /// <summary>One integer member of a collection page.</summary>
        private static int Int(JsonObject page, string property) =>
            (page[property] as JsonValue)?.TryGetValue<int>(out var value) == true ? value : 0;

        /// <summary>The collection answer: the page's own members and its items.</summary>
        private static PersonPreviewAnswer Collection(JsonObject page, JsonArray items) =>
            ContentfulPreviewShape.Answer(
                200,
                ContentfulPreviewShape.Collection(
                    Int(page, "total"), Int(page, "skip"), Int(page, "limit"), items));
    }
}
