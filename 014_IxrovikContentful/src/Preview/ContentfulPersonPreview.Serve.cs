/*
 * Answers a person's Contentful preview read in stages, refusing as early as possible: only GET is
 * served, the vendor path must name a space, locales, content types, entries or assets read, the
 * remaining query pairs must be acceptable, and the person must not be refused. Only then is a
 * reader built with the person, gateway, space, environment, items and cancellation token, and its
 * answer returned. Failures of the CMA call become refusals with HTTP statuses: throttling gives
 * 429 with the retry delay, a rejected credential or forbidden content gives 403, and an HTTP
 * failure gives 502.
 */
using System.Globalization;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Extensions.Preview;

namespace Ixrovik.Contentful.Preview;

internal sealed partial class ContentfulPersonPreview
{
    /// <summary>The largest page the Preview API answers.</summary>
    private const int MaximumLimit = 1000;

    /// <summary>
    /// Serves one Preview API read as the person: the path and query are checked first, then the
    /// read is made through the person's own CMA credential and answered in the Delivery shape.
    /// </summary>
    public async Task<PersonPreviewAnswer> ServeAsync(PersonPreviewRead read, ActingSubject person, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(person);
        if (read.Method != "GET")
            return Refuse(405, PersonPreviewRefusalCodes.MethodNotRead, "The Contentful preview is read with GET only.");

        ContentfulPreviewRequest request;
        try
        {
            // TypeFor throws ArgumentException for a path it cannot place, such as a locales path
            // with an id like /spaces/s/locales/en, and that becomes the 404 below.
            request = ContentfulPreviewKinds.TypeFor(read);
        }
        catch (ArgumentException)
        {
            return Refuse(404, ParameterUnsupported,
                $"\"{read.VendorPath}\" is not a space, locales, content types, entries or assets read of the Contentful preview.");
        }

        // The query is judged before the person, so a malformed read is refused with 400 or 413
        // whatever the person's standing.
        if (QueryRefusal(request) is { } refused)
            return refused;
        if (_refusalFor(person) is { } refusal)
            return Refuse(403, PersonPreviewRefusalCodes.PersonRefused, refusal);

        var reader = new ContentfulPreviewReader(_gateway, person, _spaceId, _environment, cancellationToken, _items);
        try
        {
            return await reader.AnswerAsync(request).ConfigureAwait(false);
        }
        catch (CmaRateLimitException throttled)
        {
            return ContentfulPreviewShape.Error(429,
                new PersonPreviewRefusal(PersonPreviewRefusalCodes.CmsThrottled,
                    "Contentful is throttling this person's preview reads; the preview can be read again shortly."),
                throttled.RetryAfter);
        }
        catch (CmaUnauthorizedException)
        {
            return Refuse(403, PersonPreviewRefusalCodes.PersonRefused,
                "Contentful refused this person's own credential; the Contentful account must be linked again.");
        }
        catch (CmaForbiddenException)
        {
            return Refuse(403, PersonPreviewRefusalCodes.PersonRefused,
                "This person's Contentful account may not read this content.");
        }
        catch (HttpRequestException)
        {
            return Refuse(502, PersonPreviewRefusalCodes.CmsUnavailable, "Contentful could not answer the preview read.");
        }
    }

    /// <summary>
    /// A single read takes no search; a collection's <c>skip</c> is a whole number and its
    /// <c>limit</c> a page of at most 1000; <c>include</c> is 0 to 10.
    /// </summary>
    private static PersonPreviewAnswer? QueryRefusal(ContentfulPreviewRequest request)
    {
        bool single = request.Kind is ContentfulPreviewKind.Space or ContentfulPreviewKind.ContentType
            or ContentfulPreviewKind.Entry or ContentfulPreviewKind.Asset;
        // TypeFor has already taken content_type, locale and an include of 0 to 10 out of the
        // search. Any include left here is therefore invalid, and content_type or locale never
        // reach the single-read check. The first offending pair in query order decides the
        // refusal.
        foreach ((string key, string value) in request.Search)
        {
            if (key == "include")
                return Refuse(400, ParameterInvalid,
                    $"include must be a whole number from 0 to {ContentfulPreviewKinds.MaximumInclude}.");
            if (single)
                return Refuse(400, ParameterUnsupported, $"A single {request.Kind} read takes no '{key}' parameter.");
            if (key == "skip" && !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                return Refuse(400, ParameterInvalid, "skip must be a whole number.");
            // NumberStyles.None rejects signs and spaces, so limit=-5 fails parsing and, like
            // limit=0 or limit=1001, gets 413; other keys on a collection read pass.
            if (key == "limit"
                && (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int limit) || limit is < 1 or > MaximumLimit))
                return Refuse(413, CollectionUnbounded, $"limit must be a page of 1 to {MaximumLimit} items.");
        }

        return null;
    }
}
