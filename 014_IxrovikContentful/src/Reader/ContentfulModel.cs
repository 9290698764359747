/*
 * Holds one space's content types, locales and editor interfaces, and vets queries against that
 * picture before they are sent. Parse builds the model from the CMA's raw JSON lists, using
 * ParseType to turn each content type into fields and choosing a default locale. The constructor
 * then freezes the inputs into immutable collections. Check walks a query's content types,
 * filters, order, select and id lists against the model and the caller's bounds, and throws
 * through Refuse at the first breach. IsIdOnly decides which of the two page ceilings Check
 * applies.
 */
#pragma warning disable MA0048 // The contracts of the Provider plugin live in one file each.

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Reader;

// The model of one space: its content types, its locales, its editor interfaces, and when it was
// read. Check plans queries against it.
public sealed class ContentfulModel
{
    /// <summary>
    /// Keyed by type id with ordinal comparison, so "blog" and "Blog" are different types.
    /// </summary>
    private readonly ImmutableDictionary<string, ContentfulModelType> _types;

    // The fields every asset has.
    public static ImmutableArray<ContentfulModelField> AssetFields { get; } =
    [
        new("title", "Text", null, null, null, true),
        new("description", "Text", null, null, null, true),
        new("file", "Object", null, null, null, true)
    ];

    /// <summary>
    /// A null editorInterfaces stays null, while a null localeDocuments becomes an empty array.
    /// </summary>
    public ContentfulModel(
        IEnumerable<ContentfulModelType> types,
        IEnumerable<string> locales,
        string defaultLocale,
        IReadOnlyDictionary<string, JsonObject>? editorInterfaces,
        DateTimeOffset readUtc,
        IEnumerable<JsonObject>? localeDocuments = null)
    {
        this._types = types.ToImmutableDictionary(
            type => type.Id,
            StringComparer.Ordinal);
        this.Locales = locales.ToImmutableArray();
        this.DefaultLocale = defaultLocale;
        this.EditorInterfaces = editorInterfaces is null
            ? null
            : editorInterfaces.ToImmutableDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

        this.ReadUtc = readUtc;
        this.LocaleDocuments = localeDocuments is null
            ? ImmutableArray<JsonObject>.Empty
            : localeDocuments.ToImmutableArray();
    }

    // The types in id order, for everything keyed by it.
    public IEnumerable<ContentfulModelType> Types =>
        this._types.Values.OrderBy(type => type.Id, StringComparer.Ordinal);

    public ImmutableArray<string> Locales { get; }

    public string DefaultLocale { get; }

    // The locale documents as CMA answered them, one per locale, each kept whole.
    public ImmutableArray<JsonObject> LocaleDocuments { get; }

    // The editor interface each content type is edited by, keyed by the content type's id.
    public ImmutableDictionary<string, JsonObject>? EditorInterfaces { get; }

    // When the read landed.
    public DateTimeOffset ReadUtc { get; }

    /// <summary>
    /// Returns null for an id the space lacks; the match is ordinal.
    /// </summary>
    public ContentfulModelType? Type(string id) => this._types.GetValueOrDefault(id);

    /// <summary>
    /// Searches the three asset fields linearly, comparing ids ordinally with ==.
    /// </summary>
    public static ContentfulModelField? AssetField(string id) =>
        AssetFields.FirstOrDefault(field => field.Id == id);

    public bool HasType(string id) => this._types.ContainsKey(id);

    // Whether a query selects nothing but sys paths and link fields of its content type -- such a
    // page may carry the larger id page ceiling.
    public bool IsIdOnly(ContentfulQuery query)
    {
        // An empty or default select asks for whole documents, so such a query is never id-only.
        if (query.Select.IsDefaultOrEmpty)
        {
            return false;
        }

        // Without a content type no field can be shown to be a link, so only sys paths can
        // qualify.
        ContentfulModelType? type = query.ContentType is null ? null : this.Type(query.ContentType);
        foreach (string path in query.Select)
        {
            if (path == "sys" || path.StartsWith("sys.", StringComparison.Ordinal))
            {
                continue;
            }

            // path[7..] drops the seven characters of "fields.", so "fields.author" looks up
            // "author" and passes only if that field is a link.
            if (path.StartsWith("fields.", StringComparison.Ordinal) && type is not null
                && type.Field(path[7..]) is { IsLink: true })
            {
                continue;
            }

            // Any other path, such as a text field or "metadata", makes this a content page.
            return false;
        }

        return true;
    }

    // Refuses a query this space cannot answer or that exceeds the given bounds.
    public void Check(ContentfulQuery query, int contentLimit, int idOnlyLimit, int maximumSkip, int maximumIds)
    {
        ArgumentNullException.ThrowIfNull(query, nameof(query));

        // The query's grammar, against this space.
        ContentfulModelType? type = null;
        if (query.ContentType is not null)
        {
            // A content type named on an asset query is refused.
            if (query.Collection != ContentfulResourceKind.Entry)
            {
                Refuse("assets have no content type");
            }

            // Refuse<T> always throws, so the ?? leaves type non-null past this point.
            type = this.Type(query.ContentType)
                ?? Refuse<ContentfulModelType>($"the space has no content type '{query.ContentType}'");
        }

        // A query over several content types names each of them, at most maximumIds.
        if (!query.ContentTypes.IsDefaultOrEmpty)
        {
            if (query.Collection != ContentfulResourceKind.Entry)
            {
                Refuse("assets have no content type");
            }

            if (query.ContentType is not null)
            {
                Refuse("a query names one content type or several, not both");
            }

            // For example, with maximumIds at 100, a query naming 101 content types is refused
            // before any name is looked up.
            if (query.ContentTypes.Length > maximumIds)
            {
                Refuse($"a query names at most {maximumIds} content types");
            }

            foreach (string name in query.ContentTypes)
            {
                if (this.Type(name) is null)
                {
                    Refuse($"the space has no content type '{name}'");
                }
            }
        }

        // Only whether the bound parses matters and the parsed value is discarded; AssumeUniversal
        // reads a bound without an offset as UTC.
        if (query.UpdatedAtMost is not null
            && !DateTimeOffset.TryParse(
                query.UpdatedAtMost, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
        {
            Refuse($"the bound '{query.UpdatedAtMost}' is no instant");
        }

        foreach (ContentfulFieldFilter filter in query.Filters)
        {
            // Locale codes are matched ordinally, so "en-us" does not match "en-US".
            if (!this.Locales.Contains(filter.Locale, StringComparer.Ordinal))
            {
                Refuse($"the filter on '{filter.FieldId}' names the locale '{filter.Locale}', which the space does not have");
            }

            // Asset filters are checked only for their locale; their field ids are not looked up.
            if (query.Collection is not ContentfulResourceKind.Asset)
            {
                // Refuse always throws, so the lookup below runs only with a content type.
                if (type is null)
                {
                    Refuse($"a filter on the field '{filter.FieldId}' needs a content type");
                }

                ContentfulModelField field = type.Field(filter.FieldId)
                    ?? Refuse<ContentfulModelField>($"the type '{type.Id}' has no field '{filter.FieldId}'");
                // The link operators need a link field, and the operator test is combined with the
                // link test.
                if (filter.Operator is ContentfulFilterOperator.LinksTo or ContentfulFilterOperator.LinksToAny
                    && !field.IsLink)
                {
                    Refuse($"the field '{filter.FieldId}' of '{type.Id}' is no link");
                }

                if (filter.Operator is ContentfulFilterOperator.In or ContentfulFilterOperator.LinksToAny
                    && filter.Values.Length > maximumIds)
                {
                    Refuse($"a filter names at most {maximumIds} values");
                }
            }
        }

        foreach (ContentfulOrder order in query.Order)
        {
            // Sys paths are ordered by without further checks.
            if (!order.Path.StartsWith("sys.", StringComparison.Ordinal))
            {
                // "fields.title.en-US" splits into three parts and passes. "fields.title" and
                // "fields.a.b.c" are refused.
                string[] parts = order.Path.Split('.');
                if (parts.Length != 3 || parts[0] != "fields")
                {
                    Refuse($"the order '{order.Path}' names no field in a locale");
                }

                string name = parts[1];
                if (!this.Locales.Contains(parts[2], StringComparer.Ordinal))
                {
                    Refuse($"the order '{order.Path}' names a locale the space does not have");
                }

                ContentfulModelField field;
                // Asset orders are checked against the fixed AssetFields, not against a content
                // type.
                if (query.Collection is ContentfulResourceKind.Asset)
                {
                    field = AssetField(name) ?? Refuse<ContentfulModelField>($"an asset has no field '{name}'");
                }
                else
                {
                    if (type is null)
                    {
                        Refuse($"an order on the field '{name}' needs a content type");
                    }

                    field = type.Field(name)
                        ?? Refuse<ContentfulModelField>($"the type '{type.Id}' has no field '{name}'");
                }

                // Whether a field can be ordered by is left to the field itself.
                if (!field.IsOrderable)
                {
                    Refuse($"the field '{name}' ({field.Type}) cannot be ordered by");
                }
            }
        }

        if (!query.Select.IsDefaultOrEmpty)
        {
            // No more than 100 select paths are allowed, whatever bounds the caller passed.
            if (query.Select.Length > 100)
            {
                Refuse("a select names at most 100 paths");
            }

            foreach (string path in query.Select)
            {
                // "fields.title" passes; "fields.title.en-US" has three segments and is refused.
                if (path.Split('.').Length > 2)
                {
                    Refuse($"the select path '{path}' is deeper than two levels");
                }

                if (path.StartsWith("fields.", StringComparison.Ordinal)
                    && query.Collection is not ContentfulResourceKind.Asset)
                {
                    if (type is null)
                    {
                        Refuse($"a select of '{path}' needs a content type");
                    }

                    // The field id is the path after "fields.", so "fields.slug" looks up "slug".
                    if (type.Field(path["fields.".Length..]) is null)
                    {
                        Refuse($"the type '{type.Id}' has no field '{path}'");
                    }
                }
            }
        }

        // Batches of sys ids share the maximumIds bound with the content types and filter values.
        if (query.SysIds.Length > maximumIds)
        {
            Refuse($"a batch names at most {maximumIds} ids");
        }

        if (query.ExcludedIds.Length > maximumIds)
        {
            Refuse($"a query leaves out at most {maximumIds} ids");
        }

        // A read tied to nothing is refused unless it is a list page: an order and at most 100 rows.
        if ((!query.IsScoped && !(query.IsListPage && !query.Order.IsDefaultOrEmpty && query.Limit is > 0 and <= 100))
            && query.Limit != 0)
        {
            // Apart from a scoped read or an ordered list page of 1 to 100 rows, only a limit of
            // zero gets through. An unscoped list page with an order and limit 50 passes; the same
            // page with limit 200 is refused.
            Refuse("an unscoped collection read is only a person's list page (an order and at most 100 rows)");
        }

        // A skip beyond maximumSkip is refused rather than capped.
        if (query.Skip > maximumSkip)
        {
            Refuse($"a skip past {maximumSkip} continues by cursor");
        }

        // A negative limit is refused separately, since the ceiling test below only catches limits
        // that are too high.
        if (query.Limit < 0)
        {
            Refuse("a negative limit");
        }

        // The page query's ceiling, in rows: an id page may carry the id page's larger ceiling.
        int ceiling = this.IsIdOnly(query) ? idOnlyLimit : contentLimit;
        // With contentLimit 100 and idOnlyLimit 1000, a select of "sys.id" alone may ask for 1000
        // rows, while adding a text field drops the ceiling to 100.
        if (query.Limit > ceiling)
        {
            Refuse($"a page of this query carries at most {ceiling} rows");
        }
    }

    // The model CMA's reads describe: the space's content types, its locales, its editor interfaces.
    internal static ContentfulModel Parse(
        IReadOnlyList<JsonObject> contentTypes,
        IReadOnlyList<JsonObject> locales,
        IReadOnlyList<JsonObject> editorInterfaces,
        DateTimeOffset readUtc)
    {
        // A content type without sys.id makes ParseType throw, which aborts the whole parse.
        List<ContentfulModelType> types = [.. contentTypes.Select(ParseType)];

        List<string> codes = [];
        string? defaultLocale = null;
        foreach (JsonObject locale in locales)
        {
            // A locale without a code, or with an empty one, is skipped and cannot become the
            // default.
            if (locale["code"]?.GetValue<string>() is not { Length: > 0 } code)
            {
                continue;
            }

            codes.Add(code);
            // Only a JSON true marks the default; if several are marked, the last one wins.
            if (locale["default"] is JsonValue value && value.TryGetValue(out bool isDefault) && isDefault)
            {
                defaultLocale = code;
            }
        }

        // An answer with no usable locale is reported as a failed HTTP read, not as an empty
        // model.
        if (codes.Count == 0)
        {
            throw new HttpRequestException("The CMA answered no locale.");
        }

        // A null list keeps the model's editor interfaces null, which keeps "not read" apart from
        // "read, none found".
        Dictionary<string, JsonObject>? interfaces = null;
        if (editorInterfaces is not null)
        {
            interfaces = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            foreach (JsonObject editorInterface in editorInterfaces)
            {
                // Entries are keyed by sys.contentType.sys.id; entries without it are dropped, and
                // a later entry for the same type replaces an earlier one.
                if (editorInterface["sys"]?["contentType"]?["sys"]?["id"]?.GetValue<string>() is
                    { Length: > 0 } typeId)
                {
                    interfaces[typeId] = editorInterface;
                }
            }
        }

        // Without a marked default, the first listed code is used. Every locale document,
        // including those skipped for lacking a code, is deep-cloned so the model holds its own
        // nodes.
        return new ContentfulModel(types, codes, defaultLocale ?? codes[0], interfaces, readUtc,
            locales.Select(locale => (JsonObject)locale.DeepClone()));
    }

    private static ContentfulModelType ParseType(JsonObject document)
    {
        // The content type's id is required; without it the read counts as failed.
        string id = document["sys"]?["id"]?.GetValue<string>()
            ?? throw new HttpRequestException("A content type has no sys.id.");

        ImmutableArray<ContentfulModelField>.Builder fields = ImmutableArray.CreateBuilder<ContentfulModelField>();
        if (document["fields"] is JsonArray array)
        {
            // Entries in "fields" that are not objects, or that lack an id, are skipped.
            foreach (JsonObject field in array.OfType<JsonObject>())
            {
                if (field["id"]?.GetValue<string>() is not { Length: > 0 } fieldId)
                {
                    continue;
                }

                // A missing type defaults to "Symbol", and localized is true only for a JSON true.
                fields.Add(new ContentfulModelField(
                    fieldId,
                    field["type"]?.GetValue<string>() ?? "Symbol",
                    field["linkType"]?.GetValue<string>(),
                    field["items"]?["type"]?.GetValue<string>(),
                    field["items"]?["linkType"]?.GetValue<string>(),
                    field["localized"] is JsonValue value && value.TryGetValue(out bool localized) && localized));
            }
        }

        // The raw document is kept alongside the parsed fields.
        return new ContentfulModelType(id, document["displayField"]?.GetValue<string>(), fields.ToImmutable(), document);
    }

    /// <summary>
    /// Always throws; callers use it as a statement.
    /// </summary>
    private static void Refuse(string reason) =>
        throw new ContentfulQueryRefusedException($"Contentful query refused: {reason}.");

    /// <summary>
    /// Also always throws; the type parameter lets it stand in a ?? expression that must yield a T.
    /// </summary>
    private static T Refuse<T>(string reason) =>
        throw new ContentfulQueryRefusedException($"Contentful query refused: {reason}.");
}
