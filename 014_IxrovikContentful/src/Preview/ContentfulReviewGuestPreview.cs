using System.Net;
using Ixrovik.Extensions.Preview;

namespace Ixrovik.Contentful.Preview;

// Serves a review guest's preview reads from Contentful: the guest is admitted, the read is
// made with the guest's own key, and the answer is passed on as JSON, as "not found", or as a
// named refusal.
internal sealed class ContentfulReviewGuestPreview : IReviewGuestPreviewExtension
{
    private readonly IContentfulPreviewApi _api;
    private readonly ContentfulOptions _options;
    private readonly ContentfulReviewGuestAdmission _admission;

    internal ContentfulReviewGuestPreview(ContentfulOptions options,
        IContentfulPreviewApi api, Func<DateTimeOffset>? now = null,
        ContentfulReviewGuestAdmission? admission = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        // The clock is used only when no admission is given; a supplied admission brings its own.
        _admission = admission ?? new ContentfulReviewGuestAdmission(options, now);
    }

    // Present when the provider reads as the person, has a CMA gateway and has review guest
    // access bound; null otherwise.
    internal static ContentfulReviewGuestPreview? For(ContentfulItemProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // All three conditions must hold. Missing any one means this provider serves no review
        // guests, so the caller gets null.
        return provider.ReadsAsPerson &&
               provider.CmaGateway is not null
               && provider.ReviewGuests is { } access
            ? new ContentfulReviewGuestPreview(provider.Options, access.Api, admission: access.Admission)
            : null;
    }

    public async Task<PersonPreviewAnswer> ServeReviewGuestAsync(PersonPreviewRead read,
        PersonPreviewReviewGuest guest, CancellationToken cancellationToken)
    {
        ContentfulPreviewRequest request = ContentfulPreviewKinds.TypeFor(read);
        // The scope reads through the same preview API, so the admission's own lookups of parents
        // use the key too; the guest's entries are narrowed to the locales the review grants.
        var scope = new ContentfulReviewGuestAdmission.Scope(guest,
            new ContentfulReviewGuestAdmission.PreviewRead(_api.GetAsync), boundsLocales: true);

        ContentfulPreviewApiAnswer answer;
        try
        {
            answer = await _api.GetAsync(PathOf(request) + QueryOf(read.Query), cancellationToken)
                .ConfigureAwait(false);

            // A 404 is checked before the success range, so it becomes "not found" rather than a
            // refusal.
            if (answer.Status == (int)HttpStatusCode.NotFound)
            {
                return NotFound(request);
            }

            // Any 2xx counts as success, from 200 through 299. Every other status is named by Failed.
            if (answer.Status < 200 || answer.Status >= 300 || answer.Body is null)
            {
                return Failed(answer);
            }

            // An entry the review does not reach answers as not found; an entries collection
            // keeps only what it reaches.
            if (request.Kind == ContentfulPreviewKind.Entry
                && !await _admission.AdmitsAsync(answer.Body, scope, cancellationToken).ConfigureAwait(false))
            {
                return NotFound(request);
            }

            if (request.Kind == ContentfulPreviewKind.Entries)
            {
                await _admission.ScopeCollectionAsync(answer.Body, scope, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (ContentfulReviewGuestAdmission.ModelUnavailableException unavailable)
        {
            // The content model the admission decides by could not be read; Failed names its
            // status, and a 200 that carried no model as an unavailable preview.
            return Failed(unavailable.Answer);
        }

        return ContentfulPreviewShape.Answer(answer.Status, answer.Body);
    }

    /// <summary>
    /// The id is escaped, so an id holding "/" or "?" stays a single path segment.
    /// </summary>
    private string EntryPath(string id) =>
        _admission.EnvironmentPath + "/entries/" + Uri.EscapeDataString(id);

    // The request path for each kind of preview read, within the admitted environment
    // (the space itself is addressed by its id alone).
    private string PathOf(ContentfulPreviewRequest request)
    {
        // Each id is escaped for the same reason. An unknown kind throws rather than building a
        // path.
        return request.Kind switch
        {
            ContentfulPreviewKind.Space =>
                "/spaces/" + Uri.EscapeDataString(_options.SpaceId),
            ContentfulPreviewKind.Locales =>
                _admission.EnvironmentPath + "/locales",
            ContentfulPreviewKind.ContentTypes =>
                _admission.EnvironmentPath + "/content_types",
            ContentfulPreviewKind.ContentType =>
                _admission.EnvironmentPath + "/content_types/" + Uri.EscapeDataString(request.Id),
            ContentfulPreviewKind.Entries =>
                _admission.EnvironmentPath + "/entries",
            ContentfulPreviewKind.Entry =>
                EntryPath(request.Id),
            ContentfulPreviewKind.Assets =>
                _admission.EnvironmentPath + "/assets",
            ContentfulPreviewKind.Asset =>
                _admission.EnvironmentPath + "/assets/" + Uri.EscapeDataString(request.Id),
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Kind,
                "Unknown preview read.")
        };
    }

    private static string QueryOf(string? query)
    {
        // Every leading "?" is stripped and one is put back. For example, "??a=1" gives "?a=1",
        // "a=1" gives "?a=1", and "?" or null gives "".
        string trimmed = (query ?? string.Empty).TrimStart('?');
        return trimmed.Length == 0 ? string.Empty : "?" + trimmed;
    }

    // A 404 is answered as "not found", naming the kind of thing that was asked for.
    private PersonPreviewAnswer NotFound(ContentfulPreviewRequest request) =>
        ContentfulPreviewShape.NotFound(
            request.Kind switch
            {
                ContentfulPreviewKind.Assets or ContentfulPreviewKind.Asset => "Asset",
                ContentfulPreviewKind.ContentTypes or ContentfulPreviewKind.ContentType =>
                    "ContentType",
                ContentfulPreviewKind.Space => "Space",
                _ => "Entry"
            },
            request.Id ?? _options.SpaceId,
            _options.SpaceId,
            _options.Environment);

    // Contentful's refusals, named from the status it answered with.
    private PersonPreviewAnswer Failed(ContentfulPreviewApiAnswer answer)
    {
        // The guest is told 400 for 400 or 422, and 403 for 401 or 403, since the guest's own key
        // was rejected. A 429 passes on Contentful's Retry-After, and anything else becomes 502.
        return answer.Status switch
        {
            400 or 422 =>
                Refuse(400, "preview-parameter-invalid",
                    "Contentful refused this query for the review's preview; nothing was read."),
            401 or 403 =>
                Refuse(403, "preview-review-guest-not-served",
                    ContentfulReviewGuestAccess.RejectedKeyRefusal(_options)),
            429 =>
                ContentfulPreviewShape.Error(429,
                    new PersonPreviewRefusal("preview-cms-throttled",
                        "Contentful is throttling the review's preview reads; the preview can be read again shortly."),
                    answer.RetryAfter),
            _ =>
                Refuse(502, "preview-cms-unavailable",
                    "Contentful could not answer the preview read.")
        };
    }

    /// <summary>
    /// A plain refusal carries no retry hint.
    /// </summary>
    private static PersonPreviewAnswer Refuse(int status, string code, string words) =>
        ContentfulPreviewShape.Error(status, new PersonPreviewRefusal(code, words), null);
}
