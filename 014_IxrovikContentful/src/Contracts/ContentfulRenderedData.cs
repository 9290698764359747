using System.Net;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Extensions.Canvas;

namespace Ixrovik.Contentful.Contracts;

// The Contentful build's IRenderedDataExtension: over the vocabulary a produced preview marks
// its entries with ("contentful-live-preview"), it answers the current values of named fields of
// an entry the preview showed, read as the asking person.
internal sealed class ContentfulRenderedData : IRenderedDataExtension
{
    private static readonly IReadOnlyCollection<string> Vocabulary = new[] { ContentfulMarkerVocabulary.LivePreview };

    private readonly IContentfulCurrentEntries _current;
    private readonly Func<ActingSubject, string?> _refusalFor;
    private readonly Func<string, CdaContentType?> _contentType;
    private readonly Func<string?> _defaultLocale;

    internal ContentfulRenderedData(IContentfulCurrentEntries current, Func<ActingSubject, string?> refusalFor,
        Func<string, CdaContentType?> contentType, Func<string?> defaultLocale)
    {
        _current = current ?? throw new ArgumentNullException(nameof(current));
        _refusalFor = refusalFor ?? throw new ArgumentNullException(nameof(refusalFor));
        _contentType = contentType ?? throw new ArgumentNullException(nameof(contentType));
        _defaultLocale = defaultLocale ?? throw new ArgumentNullException(nameof(defaultLocale));
    }

    /// <summary>
    /// The provider's rendered data, or null when it holds no management gateway to read current
    /// entries through.
    /// </summary>
    internal static ContentfulRenderedData? For(ContentfulItemProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        return provider.CmaGateway is null
            ? null
            : new ContentfulRenderedData(provider, provider.LinkedReadRefusalFor,
                typeId => provider.Snapshot?.GetContentType(typeId), () => provider.Snapshot?.DefaultLocale);
    }

    public IReadOnlyCollection<string> Vocabularies => Vocabulary;

    public async Task<RenderedDataAnswer> ReadAsync(RenderedDataRead read, ActingSubject person, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(read);
        if (!string.Equals(read.Vocabulary, ContentfulMarkerVocabulary.LivePreview, StringComparison.Ordinal))
            return RenderedDataAnswer.Refused(RenderedDataRefusals.Unavailable);
        // The person is refused before anything is read, in the words the mount gives.
        if (person is null)
            return RenderedDataAnswer.Refused(RenderedDataRefusals.PersonRefused);
        if (_refusalFor(person) is { } refusal)
            return RenderedDataAnswer.Refused(RenderedDataRefusals.PersonRefused, refusal);

        ContentfulCurrentEntryId? named;
        try
        {
            named = (await _current.ResolveAsync([read.Item.ItemId], cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(row => row.ItemId == read.Item.ItemId);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return RenderedDataAnswer.Refused(RenderedDataRefusals.Unavailable);
        }
        // Only entries carry fields here; an asset or an id the space does not resolve is not
        // readable as rendered data.
        if (named is null || named.IsAsset)
            return RenderedDataAnswer.Refused(RenderedDataRefusals.NotReadable);
        // The entry must be one the preview marked, so a question never reaches an entry the
        // person was not shown.
        if (!read.Entities.Any(entity => string.Equals(entity.Kind, ContentfulMarkerVocabulary.EntryKind, StringComparison.Ordinal)
                && string.Equals(entity.Key, named.SysId, StringComparison.Ordinal)))
            return RenderedDataAnswer.Refused(RenderedDataRefusals.EntityNotShown);

        CmaEntry entry;
        try
        {
            entry = await _current.ReadAsync(person, named.SysId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is CmaForbiddenException or CmaUnauthorizedException
            || failure is HttpRequestException { StatusCode: HttpStatusCode.NotFound })
        {
            return RenderedDataAnswer.Refused(RenderedDataRefusals.NotReadable);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return RenderedDataAnswer.Refused(RenderedDataRefusals.Unavailable);
        }

        var typeId = (entry.SourceDocument?["sys"]?["contentType"]?["sys"]?["id"] as JsonValue)?.TryGetValue<string>(out var id) == true
            ? id
            : null;
        var type = typeId is null ? null : _contentType(typeId);
        var values = new JsonObject();
        foreach (var key in read.FieldKeys)
        {
            // A non-localized field holds its one value under the space's default locale.
            var field = type?.Fields.FirstOrDefault(candidate => string.Equals(candidate.Id, key, StringComparison.Ordinal));
            var locale = field is { Localized: false } ? _defaultLocale() ?? read.Item.Locale : read.Item.Locale;
            values[key] = (entry.Fields[key] as JsonObject)?[locale]?.DeepClone();
        }
        return RenderedDataAnswer.Of(values.ToJsonString());
    }
}
