/*
 * Turns a rendered canvas data request into one answer per requested item, in request order.
 * ResolveAsync checks request-wide conditions first: a resolvable store, an extension serving the
 * vocabulary, a person, and a concrete locale. If any of these fails, every item gets the same
 * refusal. Otherwise it normalizes the entity keys once and passes each item to ResolveOneAsync.
 * That method parses the item id, describes the current version and its type, maps requested field
 * ids to distinct names and reads through the extension. IsTooLarge is a separate size check that
 * ResolveAsync does not call.
 */
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Canvas;
using Ixrovik.Naming;

namespace Ixrovik.Server.Canvas;

/// <summary>
/// Phase 8.5.14: Backend resolution for rendered canvas data. The front router owns
/// session and rights; this service owns only the rendered data extension boundary.
/// </summary>
internal static class RenderedDataResolution
{
    /// <summary>
    /// Refusal codes placed in RenderedDataItemAnswer.Refusal; a few other codes are written inline
    /// below.
    /// </summary>
    public const string StoreNotServed = "rendered-data-store-not-served";
    public const string VocabularyNotServed = "rendered-data-vocabulary-not-served";
    public const string RequestInvalid = "rendered-data-request-invalid";
    public const string ItemNotReadable = "rendered-data-item-not-readable";
    public const string FieldNotOnType = "rendered-data-field-not-on-type";

    public const int MaxItems = 50;
    public const int MaxFieldsPerItem = 100;
    public const int MaxEntities = 500;

    /// <summary>
    /// Null lists count as zero and null items as zero fields, so 50 items of 100 fields each pass,
    /// while 51 items or one item with 101 fields fail.
    /// </summary>
    public static bool IsTooLarge(RenderedDataRequest request) =>
        (request.Items?.Count ?? 0) > MaxItems ||
        (request.Entities?.Count ?? 0) > MaxEntities ||
        request.Items?.Any(item => (item?.FieldIds?.Count ?? 0) > MaxFieldsPerItem) == true;

    public static async Task<IReadOnlyList<RenderedDataItemAnswer>> ResolveAsync(
        IContentStores stores,
        IContentExtensions? extensions,
        RenderedDataRequest request,
        ActingSubject? person,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var items = request.Items ?? [];
        var storeId = request.Store?.Trim();
        ContentBackend? backend = null;
        // A blank store id or an absent store registry leaves backend null, so every item is
        // refused as store not served.
        if (!string.IsNullOrEmpty(storeId) && stores is not null)
        {
            try
            {
                backend = stores.Resolve(storeId);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                backend = null;
            }
        }

        if (backend is null)
        {
            return items.Select(item =>
                RenderedDataItemAnswer.Refused(item?.ItemId, StoreNotServed)).ToList();
        }

        var vocabulary = request.Vocabulary?.Trim() ?? string.Empty;
        var data = extensions?.Of<IRenderedDataExtension>(storeId!);
        // The vocabulary match is ordinal, so case and inner spacing must match exactly.
        if (data is null || !data.Vocabularies.Contains(vocabulary, StringComparer.Ordinal))
        {
            return items.Select(item =>
                RenderedDataItemAnswer.Refused(item?.ItemId, VocabularyNotServed)).ToList();
        }

        var locale = request.Locale?.Trim();
        // The person check wins: with no person, every item gets the person refusal even when the
        // locale is also blank or "*".
        if (person is null || string.IsNullOrEmpty(locale) || locale == "*")
        {
            return items.Select(item =>
                RenderedDataItemAnswer.Refused(item?.ItemId, person is null ? "rendered-data-person-refused" : RequestInvalid)).ToList();
        }

        // Entity keys with a blank kind or key are dropped, not refused; the rest are trimmed and
        // shared by every item read.
        var entities = (request.Entities ?? [])
            .Where(entity => !string.IsNullOrWhiteSpace(entity?.Kind) && !string.IsNullOrWhiteSpace(entity?.Key))
            .Select(entity => new RenderedDataEntity(entity.Kind.Trim(), entity.Key.Trim()))
            .ToList();

        var answers = new List<RenderedDataItemAnswer>(items.Count);
        // Items resolve one at a time, so answers line up index for index with the request's
        // items.
        foreach (var item in items)
        {
            answers.Add(await ResolveOneAsync(
                backend,
                storeId!,
                data,
                vocabulary,
                locale!,
                entities,
                item,
                person,
                cancellationToken).ConfigureAwait(false));
        }

        return answers;
    }

    private static async Task<RenderedDataItemAnswer> ResolveOneAsync(
        ContentBackend backend,
        string storeId,
        IRenderedDataExtension data,
        string vocabulary,
        string locale,
        IReadOnlyList<RenderedDataEntity> entities,
        RenderedDataItem? item,
        ActingSubject person,
        CancellationToken cancellationToken)
    {
        // A non-GUID or all-zero item id refuses only this item; the other items still resolve.
        if (item is null || !Guid.TryParse(item.ItemId, out var itemId) || itemId == Guid.Empty)
        {
            return RenderedDataItemAnswer.Refused(item?.ItemId, RequestInvalid);
        }

        ContentStub? stub;
        ContentTypeView? type;
        try
        {
            // Missing Browse or Types capabilities yield null and the item is refused as not
            // readable, as are failures other than cancellation.
            stub = backend.Browse?.Describe(new ContentRef(storeId, itemId, locale, VersionSelector.Current));
            type = stub is null ? null : backend.Types?.DescribeTypeOf(stub.Reference);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            stub = null;
            type = null;
        }

        if (stub is null || type is null)
        {
            return RenderedDataItemAnswer.Refused(item.ItemId, ItemNotReadable);
        }

        var names = new List<string>();
        // One unknown, unparseable or non-content field refuses the whole item; the same field id
        // requested twice sends its name once.
        foreach (var requested in item.FieldIds ?? [])
        {
            var field = Guid.TryParse(requested, out var fieldId)
                ? type.Fields.FirstOrDefault(candidate => candidate.FieldId == fieldId)
                : null;
            if (field is null || !ContentFieldNames.IsContentField(field.Name))
            {
                return RenderedDataItemAnswer.Refused(item.ItemId, FieldNotOnType);
            }
            if (!names.Contains(field.Name, StringComparer.Ordinal))
            {
                names.Add(field.Name);
            }
        }

        // An item with no usable field ids asks for nothing, so it gets the same refusal.
        if (names.Count == 0)
        {
            return RenderedDataItemAnswer.Refused(item.ItemId, FieldNotOnType);
        }

        var answer = await data.ReadAsync(
            new RenderedDataRead(vocabulary, new ContentRef(storeId, itemId, locale, VersionSelector.Current), entities, names),
            person,
            cancellationToken).ConfigureAwait(false);
        var raw = answer.Json;
        if (raw is null)
        {
            // The extension's own refusal and message pass through; if it gives no refusal code,
            // the item falls back to rendered-data-unavailable.
            return RenderedDataItemAnswer.Refused(item.ItemId, answer.Refusal ?? "rendered-data-unavailable", answer.Message);
        }

        try
        {
            // Clone lets the element outlive the disposed document; invalid JSON becomes an
            // unavailable refusal without any message.
            using var document = JsonDocument.Parse(raw);
            return new RenderedDataItemAnswer(item.ItemId, document.RootElement.Clone(), null);
        }
        catch (JsonException)
        {
            return RenderedDataItemAnswer.Refused(item.ItemId, "rendered-data-unavailable");
        }
    }
}
