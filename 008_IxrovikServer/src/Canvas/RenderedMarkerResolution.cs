/*
 * Turns the markers found on a rendered page into one answer per marker, in request order, each
 * holding either a refusal code or the item, field, locale and version it names. Resolve does the
 * synchronous work, sharing a per-call cache of item reads across markers. ResolveAsync calls it
 * first and loads the page composition only when at least one marker resolved, so it can attach
 * where each item's components sit. NamesOf applies the same store, vocabulary and entity lookup
 * to build prefetch names, but skips bad markers instead of refusing them and reads no items.
 */
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Canvas;
using Ixrovik.Naming;

namespace Ixrovik.Server.Canvas;

/// <summary>
/// Resolves the markers a rendered page carries into <see cref="RenderedMarkerAnswer"/>s: the store's
/// <see cref="IRenderedMarkerExtension"/> maps each marker's entity to an item, the item's type names the field,
/// and, where the page's composition can be read, the answer carries where the component sits on the page.
/// </summary>
internal static class RenderedMarkerResolution
{
    /// <summary>
    /// Refusal codes carried by RenderedMarkerAnswer.Refused; each refused answer holds exactly one
    /// of them.
    /// </summary>
    public const string StoreNotServed = "rendered-marker-store-not-served";
    public const string VocabularyNotServed = "rendered-marker-vocabulary-not-served";
    public const string EntityUnknown = "rendered-marker-entity-unknown";
    public const string ItemNotReadable = "rendered-marker-item-not-readable";
    public const string FieldNotOnType = "rendered-marker-field-not-on-type";
    public const string FieldVariesByLocale = "rendered-marker-field-varies-by-locale";
    /// <summary>
    /// A marker with this locale asks for a field's shared, non-localized value; it must name a
    /// shared field.
    /// </summary>
    public const string SharedValueLocale = "*";
    public const int MaxMarkers = 500;

    private static bool NamesSharedValue(RenderedMarker marker) =>
        string.Equals(marker.Locale?.Trim(), SharedValueLocale, StringComparison.Ordinal);

    /// <summary>
    /// A blank or "*" marker locale falls back to the trimmed page locale, or null when that is
    /// blank too. For example, " de " gives "de", and "*" on an "en" page gives "en".
    /// </summary>
    private static string? LocaleOf(RenderedMarker marker, string? pageLocale)
    {
        if (string.IsNullOrWhiteSpace(marker.Locale) || NamesSharedValue(marker))
            return string.IsNullOrWhiteSpace(pageLocale) ? null : pageLocale.Trim();
        return marker.Locale.Trim();
    }

    public static async Task<IReadOnlyList<RenderedMarkerAnswer>> ResolveAsync(
        IContentStores? stores,
        IContentExtensions? extensions,
        RenderedMarkerRequest request,
        CancellationToken cancellationToken = default,
        ILogger? logger = null)
    {
        var answers = Resolve(stores, extensions, request);
        // When every answer is a refusal, the composition is never loaded.
        if (!answers.Any(answer => answer.Refusal is null))
            return answers;

        var placements = await PlacementsAsync(stores, request, cancellationToken, logger).ConfigureAwait(false);
        if (placements.Count == 0)
            return answers;

        // Answer order is kept. Only answers with a component and a parsable item id found among
        // the placements change: one placement replaces the component, while two or more (the item
        // feeds several components) go into Placements and the item-level component stays.
        return answers.Select(answer =>
        {
            if (answer.Component is null
                || answer.ItemId is null
                || !Guid.TryParse(answer.ItemId, out var itemId)
                || !placements.TryGetValue(itemId, out var found))
                return answer;
            return found.Count == 1
                ? answer with { Component = found[0] }
                : answer with { Placements = found };
        }).ToList();
    }

    private static async Task<IReadOnlyDictionary<Guid, List<RenderedMarkerPlacement>>> PlacementsAsync(
        IContentStores? stores,
        RenderedMarkerRequest request,
        CancellationToken cancellationToken,
        ILogger? logger)
    {
        // Any unusable input yields an empty map, which makes ResolveAsync return the answers
        // unchanged.
        var none = new Dictionary<Guid, List<RenderedMarkerPlacement>>();
        var storeId = request.Store?.Trim();
        if (stores is null
            || string.IsNullOrEmpty(storeId)
            || !Guid.TryParse(request.Page, out var pageId)
            || pageId == Guid.Empty
            || string.IsNullOrWhiteSpace(request.Locale))
            return none;

        CompositionView? composition;
        try
        {
            var source = stores.Resolve(storeId)?.Composition;
            if (source is null)
                return none;
            composition = await source.LoadCompositionAsync(
                new ContentRef(storeId, pageId, request.Locale.Trim(), VersionSelector.Current),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger?.LogWarning(ex,
                "[RenderedMarkers] The composition of page {Page} in {Store} ({Locale}) could not be read; rendered components remain available without placement metadata.",
                pageId, storeId, request.Locale);
            return none;
        }

        if (composition is null)
        {
            logger?.LogWarning(
                "[RenderedMarkers] Page {Page} in {Store} ({Locale}) has no composition for this person; rendered components remain available without placement metadata.",
                pageId, storeId, request.Locale);
            return none;
        }

        var placements = new Dictionary<Guid, List<RenderedMarkerPlacement>>();
        // Only components whose data source is in the requested store, compared ordinally, are
        // counted. The index is the component's position within its slot.
        foreach (var slot in composition.Slots)
        {
            for (var index = 0; index < slot.Components.Count; index++)
            {
                var component = slot.Components[index];
                var dataSource = component.DataSource;
                if (dataSource is null || !string.Equals(dataSource.StoreId, storeId, StringComparison.Ordinal))
                    continue;
                if (!placements.TryGetValue(dataSource.ItemId, out var list))
                    placements[dataSource.ItemId] = list = new List<RenderedMarkerPlacement>();
                list.Add(new RenderedMarkerPlacement(
                    component.InstanceKey, slot.Key, slot.DisplayName, component.ComponentKey, component.DisplayName, index));
            }
        }
        return placements;
    }

    /// <summary>
    /// Unlike Resolve, this neither checks that the store is served nor falls back to the backend's
    /// default locale, so a name's locale may be null.
    /// </summary>
    public static IReadOnlyList<ContentPrefetchName> NamesOf(IContentExtensions? extensions, RenderedMarkerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var storeId = request.Store?.Trim();
        var markers = request.Markers;
        if (string.IsNullOrEmpty(storeId) || markers is null || markers.Count == 0)
            return Array.Empty<ContentPrefetchName>();

        var vocabulary = request.Vocabulary?.Trim() ?? string.Empty;
        var names = extensions?.Of<IRenderedMarkerExtension>(storeId);
        if (names is null || !names.Vocabularies.Contains(vocabulary, StringComparer.Ordinal))
            return Array.Empty<ContentPrefetchName>();

        var result = new List<ContentPrefetchName>(markers.Count);
        foreach (var marker in markers)
        {
            if (marker is null || string.IsNullOrWhiteSpace(marker.EntityKey) || string.IsNullOrWhiteSpace(marker.EntityKind))
                continue;
            var entityKey = marker.EntityKey.Trim();
            if (names.ItemOf(vocabulary, marker.EntityKind.Trim(), entityKey) is { } itemId && itemId != Guid.Empty)
                result.Add(new ContentPrefetchName(itemId, storeId, entityKey, LocaleOf(marker, request.Locale), ContentPrefetchCoverage.Full));
        }
        return result;
    }

    public static IReadOnlyList<RenderedMarkerAnswer> Resolve(IContentStores? stores, IContentExtensions? extensions, RenderedMarkerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var markers = request.Markers ?? Array.Empty<RenderedMarker>();
        var storeId = request.Store?.Trim();

        // A store that throws while being resolved is treated as not served.
        ContentBackend? backend = null;
        if (!string.IsNullOrEmpty(storeId) && stores is not null)
        {
            try
            {
                backend = stores.Resolve(storeId);
            }
            catch (Exception)
            {
                backend = null;
            }
        }
        // Each marker gets the same refusal, so the answer count always matches the marker count.
        if (backend is null)
            return markers.Select(_ => RenderedMarkerAnswer.Refused(StoreNotServed)).ToList();

        var vocabulary = request.Vocabulary?.Trim() ?? string.Empty;
        var names = extensions?.Of<IRenderedMarkerExtension>(storeId!);
        if (names is null || !names.Vocabularies.Contains(vocabulary, StringComparer.Ordinal))
            return markers.Select(_ => RenderedMarkerAnswer.Refused(VocabularyNotServed)).ToList();

        // Keyed by item and locale; failed reads are cached as null too, so repeated markers for
        // the same item do not read it again.
        var items = new Dictionary<(Guid ItemId, string Locale), (ContentStub Stub, int Version, ContentTypeView? Type)?>();
        // An unparsable page id leaves pageId empty, which stops ResolveOne from building a
        // component.
        Guid.TryParse(request.Page, out var pageId);
        return markers
            .Select(marker => ResolveOne(backend, storeId!, names, vocabulary, request.Locale, pageId, marker, items))
            .ToList();
    }

    private static RenderedMarkerAnswer ResolveOne(
        ContentBackend backend,
        string storeId,
        IRenderedMarkerExtension names,
        string vocabulary,
        string? pageLocale,
        Guid pageId,
        RenderedMarker? marker,
        Dictionary<(Guid ItemId, string Locale), (ContentStub Stub, int Version, ContentTypeView? Type)?> items)
    {
        if (marker is null || string.IsNullOrWhiteSpace(marker.EntityKey) || string.IsNullOrWhiteSpace(marker.EntityKind))
            return RenderedMarkerAnswer.Refused(EntityUnknown);

        // ItemOf returning null or an empty Guid both count as an unknown entity.
        if (names.ItemOf(vocabulary, marker.EntityKind.Trim(), marker.EntityKey.Trim()) is not { } itemId || itemId == Guid.Empty)
            return RenderedMarkerAnswer.Refused(EntityUnknown);

        var shared = NamesSharedValue(marker);
        // The locale comes from the marker, then the page, then the backend default. "*" is
        // rejected in case the default itself is "*".
        var locale = LocaleOf(marker, pageLocale) ?? backend.DefaultLocale;
        if (string.IsNullOrWhiteSpace(locale) || locale == SharedValueLocale)
            return RenderedMarkerAnswer.Refused(ItemNotReadable);

        if (!items.TryGetValue((itemId, locale), out var read))
        {
            read = Read(backend, storeId, itemId, locale);
            items[(itemId, locale)] = read;
        }
        if (read is not { } item)
            return RenderedMarkerAnswer.Refused(ItemNotReadable);

        var key = marker.Field?.Trim();
        // Field names match ordinally and exactly. A missing key, an unknown type, or a name that
        // is not a content field all refuse with FieldNotOnType.
        var field = string.IsNullOrEmpty(key)
            ? null
            : item.Type?.Fields.FirstOrDefault(f => string.Equals(f.Name, key, StringComparison.Ordinal));
        if (field is null || !ContentFieldNames.IsContentField(field.Name))
            return RenderedMarkerAnswer.Refused(FieldNotOnType);
        if (shared && !field.IsShared)
            return RenderedMarkerAnswer.Refused(FieldVariesByLocale);

        // A component is built only when the page is known and the item is not the page itself.
        // Its instance key is the item id in braces and upper case, and its slot and index stay
        // null until ResolveAsync fills them. Type cannot be null here because the field was found
        // on it.
        var component = pageId != Guid.Empty && itemId != pageId
            ? new RenderedMarkerPlacement(itemId.ToString("B").ToUpperInvariant(), null, null, item.Type!.TypeKey, item.Stub.DisplayName, null)
            : null;

        // The locale reported is the one on the stub's reference, which can differ from the
        // requested locale.
        return new RenderedMarkerAnswer(
            itemId.ToString("D"),
            field.FieldId.ToString("D"),
            item.Stub.Reference.Locale,
            item.Version,
            field.Kind.ToString(),
            field.Kind == ContentFieldKind.RichText,
            null,
            component,
            null);
    }

    /// <summary>
    /// A missing Browse service or a null stub, or any exception other than cancellation, gives
    /// null, which ResolveOne reports as ItemNotReadable.
    /// </summary>
    private static (ContentStub Stub, int Version, ContentTypeView? Type)? Read(ContentBackend backend, string storeId, Guid itemId, string locale)
    {
        try
        {
            var stub = backend.Browse?.Describe(new ContentRef(storeId, itemId, locale, VersionSelector.Current));
            if (stub is null)
                return null;
            var version = backend.Editable.PersistedVersionOf(stub.Reference.Version);
            return (stub, version, backend.Types?.DescribeTypeOf(stub.Reference));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }
}
