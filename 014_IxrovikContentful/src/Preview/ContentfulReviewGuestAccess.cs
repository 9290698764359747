using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Extensions.Preview;

namespace Ixrovik.Contentful.Preview;

/// <summary>
/// Serving a person a Contentful review guest's preview of a space they hold no account in: while a
/// review bound to the viewed item is open for them, the installation's Content Preview API key
/// serves them, and nothing else of that key's capabilities reaches them.
/// </summary>
/// <remarks>
/// <para>
/// Only reads are served, and only of the <c>entries</c>, <c>assets</c>, <c>content_types</c> and
/// <c>locales</c> collections; <c>editor_interfaces</c> answers empty, anything else answers as not found.
/// A single entry the review does not reach answers as not found; an entries collection is narrowed by
/// <see cref="ContentfulReviewGuestAdmission.ScopeCollectionAsync" />, and a collection's
/// <c>includes</c> are removed.
/// </para>
/// <para>
/// Every answer is normalised (<see cref="Normalize" />): it carries a <c>sys.version</c>, and its
/// publication state is dropped and marked as unknown.
/// </para>
/// </remarks>
internal sealed class ContentfulReviewGuestAccess
{
    /// <summary>The marker a review-guest credential carries.</summary>
    internal const string CredentialMarker = "ixrovik-review-guest";
    private const string CmaMediaType = "application/vnd.contentful.management.v1+json";

    private static readonly HashSet<string> ServedCollections = new(StringComparer.Ordinal) { "entries", "assets", "content_types", "locales" };

    private readonly ContentfulOptions _options;
    private readonly Func<string> _storeId;

    internal ContentfulReviewGuestAccess(ContentfulOptions options, Func<string> storeId, IContentfulPreviewApi api, ContentfulReviewGuestAdmission? admission = null, Func<DateTimeOffset>? now = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _storeId = storeId ?? throw new ArgumentNullException(nameof(storeId));
        Api = api ?? throw new ArgumentNullException(nameof(api));
        Admission = admission ?? new ContentfulReviewGuestAdmission(options, now);
    }

    internal IContentfulPreviewApi Api { get; }

    internal ContentfulReviewGuestAdmission Admission { get; }

    /// <summary>The borrower-facing refusal of a reader whose space holds no Content Preview API key at all.</summary>
    internal static string NoKeyRefusal(ContentfulOptions options) =>
        $"Contentful space {options.SpaceId}/{options.Environment} holds no Content Preview API key in Ixrovik, so a " +
        "review guest's preview cannot be served; an administrator adds it to the space's connection.";

    /// <summary>The borrower-facing refusal once Contentful has refused the key itself.</summary>
    internal static string RejectedKeyRefusal(ContentfulOptions options) =>
        $"Contentful refused the Content Preview API key Ixrovik holds for space {options.SpaceId}/{options.Environment}; " +
        "an administrator renews it in the space's connection.";

    /// <summary>
    /// The live review bound to <paramref name="subject" />, or <c>null</c> -- which is also the
    /// answer every time no key is held.
    /// </summary>
    internal PersonPreviewReviewGuest? GuestFor(ActingSubject subject)
    {
        if (!Api.HasKey)
        {
            // Without a key no guest is recognised, so every read falls back to the normal
            // credential path. RefusalFor reports the missing key instead.
            return null;
        }

        return ReviewGuestReading.For(subject, _storeId());
    }

    /// <summary>A borrower-facing refusal of a review guest who cannot be served because the key is absent; otherwise <c>null</c>.</summary>
    internal string? RefusalFor(ActingSubject subject)
    {
        if (Api.HasKey)
        {
            return null;
        }

        // The refusal is only for a person who actually has a live review; anyone else gets null.
        return ReviewGuestReading.For(subject, _storeId()) is null ? null : NoKeyRefusal(_options);
    }

    /// <summary>
    /// The credential an entry or asset read carries for a review guest in place of a stored repository token,
    /// tagged with <see cref="CredentialMarker" /> and carrying the guest and this access; otherwise <c>null</c>.
    /// </summary>
    internal CmaCredential? CredentialFor(ActingSubject subject, CmaOperation operation)
    {
        // Only entry and asset reads get the guest credential. Any other operation gets null here.
        if (operation is not (CmaOperation.EntryRead or CmaOperation.AssetRead))
        {
            return null;
        }

        PersonPreviewReviewGuest? guest = GuestFor(subject);
        if (guest is null)
        {
            return null;
        }

        return new CmaCredential(CredentialMarker, new CredentialRef(null, subject.UserName, subject.SubjectId))
        {
            ReviewGuest = guest,
            GuestAccess = this,
        };
    }

    /// <summary>
    /// The read credential of a review guest, or <c>null</c>: its reference names the review and a fingerprint
    /// of the pages, locales and subitem reach the review grants.
    /// </summary>
    internal ContentfulReadCredential? ReadCredentialFor(ActingSubject subject)
    {
        PersonPreviewReviewGuest? guest = GuestFor(subject);
        if (guest is null)
        {
            return null;
        }

        // Each page becomes "itemid:locale:0/1", and the parts are sorted ordinally before
        // joining. The same reach listed in another order therefore gives the same fingerprint. An
        // empty page list hashes the empty string.
        string reach = string.Join(";", guest.Pages
            .Select(page => page.ItemId.ToString("N") + ":" + page.Locale + ":" + (page.IncludeSubitems ? "1" : "0"))
            .OrderBy(text => text, StringComparer.Ordinal));
        // Only the first 16 hex characters of the SHA-256 are kept, so the reference names 64 bits
        // of the reach. Any change to the pages, locales or subitem flags yields a different
        // reference, so reads cached under the old reach are not reused.
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reach)))[..16];

        return new ContentfulReadCredential(CredentialMarker, "review-guest:" + guest.ReviewId.ToString("N") + ":" + fingerprint, null)
        {
            ReviewGuest = guest,
            GuestAccess = this,
        };
    }

    internal async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, PersonPreviewReviewGuest guest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(guest);

        // Anything but a body-less GET is refused outright, before any call to the preview API.
        // This is what keeps the guest read-only.
        if (request.Method != HttpMethod.Get || request.Content is not null || request.RequestUri is null)
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.ProviderUnsupported,
                "A review guest only reads; this Contentful call is not a read.");
        }

        string environmentPath = Admission.EnvironmentPath;
        string path = request.RequestUri.AbsolutePath;
        // Paths outside this environment answer as not found rather than being forwarded, so the
        // key never reaches another space or environment.
        if (!path.StartsWith(environmentPath + "/", StringComparison.Ordinal))
        {
            return Answer(request, HttpStatusCode.NotFound, NotFoundDocument());
        }

        // Empty segments are removed, so a doubled or trailing slash still maps to one or two
        // segments.
        string[] segments = path[(environmentPath.Length + 1)..].Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Editor interfaces carry no entry data: the collection answers empty, a single one as not found.
        if ((segments.Length is 1 or 2) && segments[0] == "editor_interfaces")
        {
            return Answer(request, HttpStatusCode.OK, segments.Length == 1 ? EmptyCollection() : NotFoundDocument());
        }

        // Only a collection or one resource in a served collection is forwarded. Deeper paths,
        // such as sub-resources, answer as not found.
        if (segments.Length is not (1 or 2) || !ServedCollections.Contains(segments[0]))
        {
            return Answer(request, HttpStatusCode.NotFound, NotFoundDocument());
        }

        string collection = segments[0];
        bool single = segments.Length == 2;
        string query = PreviewQuery(request.RequestUri.Query, collection == "entries" && !single);
        // The scope reads through the same preview API, so the admission's own lookups of parents
        // use the key too.
        ContentfulReviewGuestAdmission.Scope scope = new ContentfulReviewGuestAdmission.Scope(guest, new ContentfulReviewGuestAdmission.PreviewRead(Api.GetAsync), false);

        try
        {
            ContentfulPreviewApiAnswer answer = await Api.GetAsync(path + query, cancellationToken).ConfigureAwait(false);
            // Non-200 answers, or answers without a body, pass through with their status and any
            // retry delay, and nothing is normalised.
            if (answer.Status != 200 || answer.Body is null)
            {
                return Answer(request, (HttpStatusCode)answer.Status, answer.Body ?? NotFoundDocument(), answer.RetryAfter);
            }

            JsonObject body = answer.Body;
            if (single)
            {
                // A single entry is normalised before the admission checks it. Assets, content
                // types and locales are returned without a reach check.
                Normalize(body);
                if (collection == "entries" && !await Admission.AdmitsAsync(body, scope, cancellationToken).ConfigureAwait(false))
                {
                    return Answer(request, HttpStatusCode.NotFound, NotFoundDocument());
                }
            }
            else
            {
                if (body["items"] is JsonArray items)
                {
                    foreach (JsonObject item in items.OfType<JsonObject>())
                    {
                        Normalize(item);
                    }
                }

                if (collection == "entries")
                {
                    // The entries collection is narrowed only after every item is normalised.
                    // Includes are removed afterwards for every collection, since the guest's
                    // query asked for none.
                    await Admission.ScopeCollectionAsync(body, scope, cancellationToken).ConfigureAwait(false);
                }

                body.Remove("includes");
            }

            return Answer(request, HttpStatusCode.OK, body);
        }
        catch (ContentfulReviewGuestAdmission.ModelUnavailableException unavailable)
        {
            // A model lookup that fails with a 200 is turned into 502, so the guest never gets a
            // success carrying a not-found body.
            return Answer(request, (HttpStatusCode)(unavailable.Answer.Status == 200 ? 502 : unavailable.Answer.Status), NotFoundDocument(), unavailable.Answer.RetryAfter);
        }
    }

    /// <summary>
    /// The query sent on to the preview API: every locale, no includes, and -- for an entries collection --
    /// a <c>select</c> widened by the <c>sys</c> fields and the space's parent field the admission needs.
    /// </summary>
    private string PreviewQuery(string query, bool entriesCollection)
    {
        // The caller's locale and include are dropped and replaced at the end with every locale
        // and no includes. A guest cannot pull linked items the admission never checks.
        List<(string Key, string Value)> pairs = ContentfulPreviewRequest.ParseQuery(query)
            .Where(pair => pair.Item1 is not ("locale" or "include"))
            .Select(pair => (pair.Item1, pair.Item2))
            .ToList();

        if (entriesCollection)
        {
            for (int at = 0; at < pairs.Count; at++)
            {
                if (pairs[at].Key != "select")
                {
                    continue;
                }

                List<string> fields = pairs[at].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                // If "sys" is selected whole, it already covers these fields, so nothing is added.
                // Otherwise the admission needs id, type and content type on every item to decide
                // its reach.
                if (!fields.Contains("sys"))
                {
                    foreach (string sysField in new[] { "sys.id", "sys.type", "sys.contentType" })
                    {
                        if (!fields.Contains(sysField))
                        {
                            fields.Add(sysField);
                        }
                    }
                }

                // The parent field is added unless all fields or that field are already selected,
                // because the admission walks parents to decide reach. The guest therefore may
                // receive one field more than they selected.
                string parentField = "fields." + _options.ParentField;
                if (!fields.Contains("fields") && !fields.Contains(parentField))
                {
                    fields.Add(parentField);
                }

                pairs[at] = ("select", string.Join(",", fields));
            }
        }

        pairs.Add(("locale", "*"));
        pairs.Add(("include", "0"));
        // Keys and values are escaped again after parsing, so the rebuilt query is well formed
        // whatever characters the caller sent.
        return "?" + string.Join("&", pairs.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
    }

    /// <summary>
    /// Gives a resource a <c>sys.version</c> (its revision, or 1) when it has none, and replaces its
    /// publication state with a marker that it is unknown.
    /// </summary>
    internal static void Normalize(JsonObject resource)
    {
        // A resource without a sys object is left untouched, with no version and no marker.
        if (resource["sys"] is not JsonObject sys)
        {
            return;
        }

        if (sys["version"] is null)
        {
            // A missing or non-positive revision falls back to 1, so every normalised resource
            // carries a version of at least 1. For example, a revision of 4 with no version gives
            // version 4.
            sys["version"] = sys["revision"] is JsonValue revision && revision.TryGetValue(out int number) && number > 0 ? number : 1;
        }

        // Publication fields are dropped because the preview key's view cannot show what is
        // published. The added flag tells readers the state is unknown, rather than letting them
        // read it as unpublished.
        sys.Remove("publishedVersion");
        sys.Remove("publishedAt");
        sys.Remove("firstPublishedAt");
        sys.Remove("publishedCounter");
        sys["ixrovikPublicationUnknown"] = true;
    }

    private static JsonObject EmptyCollection() => new JsonObject
    {
        ["sys"] = new JsonObject { ["type"] = "Array" },
        ["total"] = 0,
        ["skip"] = 0,
        ["limit"] = 1000,
        ["items"] = new JsonArray(),
    };

    private static JsonObject NotFoundDocument() => new JsonObject
    {
        ["sys"] = new JsonObject { ["type"] = "Error", ["id"] = "NotFound" },
        ["message"] = "The resource could not be found.",
    };

    private static HttpResponseMessage Answer(HttpRequestMessage request, HttpStatusCode status, JsonObject body, TimeSpan? retryAfter = null)
    {
        HttpResponseMessage answer = new HttpResponseMessage(status)
        {
            RequestMessage = request,
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, CmaMediaType),
        };

        if (retryAfter is TimeSpan wait)
        {
            // The retry delay is rounded up to whole seconds and never below 1. For example, 0.2 s
            // gives "1" and 2.1 s gives "3".
            answer.Headers.TryAddWithoutValidation(
                "X-Contentful-RateLimit-Reset",
                Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        return answer;
    }
}
