using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ixrovik.Extensions.Preview;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Preview;

/// <summary>
/// Finds the media a guest can review.
/// </summary>
/// <remarks>
/// Umbraco stores media links as UDIs in the values, and the package reads those document by document like the rest of the
/// protocol, so the port stays independent of the database shape.
/// </remarks>
internal sealed partial class UmbracoReviewMedia
{
    internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);
    private const int MaxEntries = 256;

    private const int MaxPagesPerRead = 100;
    private readonly UmbracoGateways _service;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, (DateTimeOffset Cached, IReadOnlyList<string> Ids)> _kept = new(StringComparer.Ordinal);

    internal UmbracoReviewMedia(UmbracoGateways service, TimeProvider time)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>Finds the media the guest may render.</summary>
    /// <remarks>
    /// The answer is kept for a minute per review and page set, so repeated requests do not read the documents again.
    /// </remarks>
    public async Task<IReadOnlyList<string>> OfAsync(PersonPreviewReviewGuest guest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(guest);

        // Pages are grouped and ordered by id before the cap, so the same page set always keeps
        // the same first 100 ids and builds the same cache key; pages past the cap are not read.
        Dictionary<Guid, string[]> locales = guest.Pages.GroupBy(page => page.ItemId).OrderBy(group => group.Key).Take(MaxPagesPerRead).ToDictionary(
            group => group.Key,
            group => group.Select(page => page.Locale).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray());
        Guid[] ids = locales.Keys.ToArray();
        if (ids.Length == 0)
        {
            return Array.Empty<string>();
        }

        // The key holds the review and every id with its sorted locales, so two guests of one
        // review share an entry only when they see the same pages in the same locales, e.g.
        // "…:id1=en-us|fr,id2=*".
        string key = guest.ReviewId.ToString("D") + ':' + string.Join(',', locales.Select(page => page.Key + "=" + string.Join('|', page.Value)));
        DateTimeOffset now = _time.GetUtcNow();
        // An entry older than Lifetime is not removed here; the write below replaces it.
        if (_kept.TryGetValue(key, out (DateTimeOffset Cached, IReadOnlyList<string> Ids) cached) && now - cached.Cached < Lifetime)
        {
            return cached.Ids;
        }

        IxrovikDocumentsResponse documents;
        try
        {
            documents = await _service.Package.GetDocumentsAsync(ids, cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException)
        {
            // The render then cannot name these media and fails closed, which is the rule for a media range it could not check.
            return Array.Empty<string>();
        }

        SortedSet<Guid> media = new();
        foreach (IxrovikDocument document in documents.Items)
        {
            if (!locales.TryGetValue(document.Id, out string[]? reviewed))
            {
                continue;
            }

            // A value with no culture is invariant and always counts; "*" stands for every locale
            // of that page.
            foreach (IxrovikDocumentValue value in document.Values.Where(value => value.Culture is null || reviewed.Any(locale => locale == "*" || string.Equals(locale, value.Culture, StringComparison.OrdinalIgnoreCase))))
            {
                // Values are serialized back to JSON first, so Collect sees one tree shape
                // whatever type the value arrived as.
                Collect(JsonSerializer.SerializeToElement(value.Value), media);
            }
        }

        IReadOnlyList<string> result = media.Select(id => id.ToString("D")).ToArray();
        // Clearing everything at the cap keeps the cache bounded without tracking age per entry;
        // the cost is one round of extra document reads.
        if (_kept.Count >= MaxEntries)
        {
            _kept.Clear();
        }

        // Concurrent misses for one key may each read and write; the last write wins, and every
        // writer built the same answer.
        _kept[key] = (now, result);
        return result;
    }

    /// <summary>Adds the media keys named in a value tree.</summary>
    /// <remarks>
    /// A stored link carries both a media UDI and the media key, and a value may hold either as its own JSON or as a string
    /// inside one. Taking both forms needs no per-editor branch, and a markup property's own serialization reaches its media
    /// through the media UDIs it wrote into the text.
    /// </remarks>
    internal static void Collect(JsonElement value, ISet<Guid> into)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                string text = value.GetString() ?? string.Empty;
                // A string that opens like JSON and parses is walked as that JSON instead of being
                // scanned for UDIs; a string that fails to parse falls through to the scan.
                if (text.Length > 0 && (text[0] == '[' || text[0] == '{') && TryParse(text, out JsonElement nested))
                {
                    Collect(nested, into);
                    break;
                }

                foreach (Match match in MediaUdi().Matches(text))
                {
                    // A UDI carries its key as 32 hex digits with no dashes, hence the "N" format.
                    if (Guid.TryParseExact(match.Groups["key"].Value, "N", out Guid udi))
                    {
                        into.Add(udi);
                    }
                }

                break;

            case JsonValueKind.Array:
                foreach (JsonElement child in value.EnumerateArray())
                {
                    Collect(child, into);
                }

                break;

            case JsonValueKind.Object:
                // A mediaKey that is not a string or not a Guid is ignored, and its children are
                // still walked below.
                if (value.TryGetProperty("mediaKey", out JsonElement key) && key.ValueKind == JsonValueKind.String
                    && Guid.TryParse(key.GetString(), out Guid mediaKey))
                {
                    into.Add(mediaKey);
                }

                if (value.TryGetProperty("type", out JsonElement type) && type.ValueKind == JsonValueKind.String
                    && string.Equals(type.GetString(), "media", StringComparison.OrdinalIgnoreCase)
                    && value.TryGetProperty("unique", out JsonElement unique) && unique.ValueKind == JsonValueKind.String
                    && Guid.TryParse(unique.GetString(), out Guid media))
                {
                    into.Add(media);
                }

                // Children are walked even after a key was found, so nested links inside a matched
                // object are kept too.
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    Collect(property.Value, into);
                }

                break;

            default:
                break;
        }
    }

    private static bool TryParse(string text, out JsonElement element)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            // The root is cloned because the document is disposed on return, which would otherwise
            // invalidate the element.
            element = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            element = default;
            return false;
        }
    }

    [GeneratedRegex(@"umb://media/(?<key>[0-9a-fA-F]{32})", RegexOptions.CultureInvariant)]
    private static partial Regex MediaUdi();
}
