namespace Ixrovik.Preview.Protocol.ReviewScopes;

/// <summary>
/// The scope a customer was given for one review, as the signed Review Scope
/// token of the external preview-acl contract carries it: the reviews the
/// customer may open, the service subject those reviews live under, and the
/// issue and expiry times.
///
/// A scope describes something that already transpired. It says nothing about
/// whether a review is open, submitted, accepted or complete today: the
/// presenter runs that state machine and this protocol does not.
///
/// The scope rides beside the Preview Ticket, fetched from the same origin, so
/// a single hostname concentrates every customer's scopes. Each review is
/// therefore named by a short-lived preview ticket in the scope, never by a
/// secret it shares with the customer.
///
/// Since preview-acl v2 a review is a list of pages rather than one page: the
/// preview URL carries named review regions, and a customer may be in one page
/// under review yet out of the next. A page is permitted explicitly, never as
/// a default. Media is scoped apart from pages because it is not a page.
/// </summary>
public sealed class ReviewScope
{
    // Keyed by page id. A page has one entry per subitem grant it was scoped with.
    private readonly Dictionary<string, List<ReviewScopeDocument>> _pages;
    private readonly HashSet<string> _media;

    /// <param name="reviewId">Identifies the review; Ixrovik does not interpret it inside the token.</param>
    /// <param name="audience">The store the scope is for, and the only one that accepts it.</param>
    /// <param name="subject">The service subject the customer's strict member belongs to.</param>
    /// <param name="documents">The pages being reviewed and whether each one's subpages are in scope. At least one.
    /// Repeating a page is a mistake, and it never weakens the scope: the wider of the two grants wins, whichever
    /// order they come in.</param>
    /// <param name="media">Media under review, if any were scoped.</param>
    /// <param name="issuedUtc">When the scope was issued.</param>
    /// <param name="expiresUtc">When the scope stops being accepted. Strictly after <paramref name="issuedUtc"/>.</param>
    public ReviewScope(
        string reviewId,
        string audience,
        string subject,
        IEnumerable<ReviewScopeDocument> documents,
        IEnumerable<string> media,
        DateTimeOffset issuedUtc,
        DateTimeOffset expiresUtc)
    {
        if (string.IsNullOrWhiteSpace(reviewId))
        {
            throw new ArgumentException("A review is required.", nameof(reviewId));
        }

        if (string.IsNullOrWhiteSpace(audience))
        {
            throw new ArgumentException("The store the scope is for is required.", nameof(audience));
        }

        if (string.IsNullOrWhiteSpace(subject))
        {
            throw new ArgumentException("The service subject is required.", nameof(subject));
        }

        if (documents is null)
        {
            throw new ArgumentNullException(nameof(documents));
        }

        var pages = new List<ReviewScopeDocument>();
        foreach (var document in documents)
        {
            if (document is null)
            {
                throw new ArgumentException("A review page is required.", nameof(documents));
            }

            // Only an exact match on id and subitem grant merges, so one page can keep two
            // entries, one with subitems and one without, each with its own locales.
            var existing = pages.FindIndex(entry => entry.Id == document.Id && entry.IncludeSubitems == document.IncludeSubitems);
            if (existing < 0)
            {
                pages.Add(document);
            }
            else
            {
                // Scoping a page twice with the same subitem grant merges its locales into one entry.
                pages[existing] = new ReviewScopeDocument(
                    document.Id,
                    document.IncludeSubitems,
                    pages[existing].Locales.Concat(document.Locales));
            }
        }

        // Checked after the loop, so an empty sequence and a sequence of repeats both end here
        // only when nothing was given at all.
        if (pages.Count == 0)
        {
            throw new ArgumentException("A review scope names at least one page.", nameof(documents));
        }

        // Media ids are trimmed and deduplicated by ordinal comparison, so "a" and " a " count
        // once while "A" and "a" stay apart. A null sequence means no media.
        var media_ = new List<string>();
        foreach (var mediaId in media ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(mediaId))
            {
                throw new ArgumentException("A media id is required.", nameof(media));
            }

            // The Contains call scans the list, so the cost grows with the square of the media
            // count; this suits the small lists a token bounded by MaxLength can carry.
            if (!media_.Contains(mediaId.Trim(), StringComparer.Ordinal))
            {
                media_.Add(mediaId.Trim());
            }
        }

        // The wire's seconds precision, the precision a verifier reads back.
        var issued = DateTimeOffset.FromUnixTimeSeconds(issuedUtc.ToUnixTimeSeconds());
        // Truncation can make the two times equal: an issue at 10.2s and an expiry at 10.9s both
        // become 10s and are refused here, although the inputs were in order.
        var expires = DateTimeOffset.FromUnixTimeSeconds(expiresUtc.ToUnixTimeSeconds());
        if (expires <= issued)
        {
            throw new ArgumentException("A review scope expires after it was issued.", nameof(expiresUtc));
        }

        // The index behind the lookups keeps every entry of a page in insertion order, so a page
        // scoped both with and without subitems answers from either entry.
        _pages = new Dictionary<string, List<ReviewScopeDocument>>(StringComparer.Ordinal);
        foreach (var document in pages)
        {
            if (!_pages.TryGetValue(document.Id, out var entries))
            {
                _pages.Add(document.Id, entries = new List<ReviewScopeDocument>());
            }

            entries.Add(document);
        }

        ReviewId = reviewId.Trim();
        Audience = audience.Trim();
        Subject = subject.Trim();
        Documents = pages.AsReadOnly();
        Media = media_.AsReadOnly();
        // Ordinal, unlike locales: a media id is matched exactly as it was scoped.
        _media = new HashSet<string>(media_, StringComparer.Ordinal);
        IssuedUtc = issued;
        ExpiresUtc = expires;
    }

    /// <summary>The review this scope was issued for.</summary>
    public string ReviewId { get; }

    /// <summary>The store the scope is for. A token naming another store is rejected.</summary>
    public string Audience { get; }

    /// <summary>The service subject the customer's strict member belongs to.</summary>
    public string Subject { get; }

    /// <summary>The pages under review, one entry per document.</summary>
    public IReadOnlyList<ReviewScopeDocument> Documents { get; }

    /// <summary>The media items under review.</summary>
    public IReadOnlyList<string> Media { get; }

    /// <summary>When the scope was issued.</summary>
    public DateTimeOffset IssuedUtc { get; }

    /// <summary>
    /// When the scope stops being accepted. A presenter must answer everything
    /// in scope before this instant.
    /// </summary>
    public DateTimeOffset ExpiresUtc { get; }

    /// <summary>
    /// Whether a document is under review, used when the caller does not name a
    /// locale. A page scoped once for many locales is reviewable in every one of
    /// them: the scope names the page, not its variants.
    /// <paramref name="ancestorIds"/> is root-first and does not include the document itself.
    /// </summary>
    public bool IncludesDocument(string documentId, IEnumerable<string> ancestorIds)
    {
        // A direct entry counts whatever its subitem grant; subitems only matter for descendants
        // below.
        if (!string.IsNullOrEmpty(documentId) && _pages.ContainsKey(documentId))
        {
            return true;
        }

        if (ancestorIds is null)
        {
            return false;
        }

        // Any ancestor whose entry includes subitems grants the page, at whatever depth, so
        // root-first order does not change the answer.
        foreach (var ancestorId in ancestorIds)
        {
            if (ancestorId is not null
                && _pages.TryGetValue(ancestorId, out var entries) && entries.Any(entry => entry.IncludeSubitems))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether a document is under review *in the culture the customer asked for*.
    /// A page may be eligible in some of its languages and not others: the scope
    /// names the locales each entry allows. <paramref name="ancestorIds"/> is
    /// root-first and does not include the document itself.
    /// </summary>
    public bool IncludesDocumentIn(string documentId, IEnumerable<string> ancestorIds, string culture)
    {
        // A direct entry needs only the locale; an ancestor entry needs both the locale and a
        // subitem grant on the same entry, so one entry giving subitems and another giving the
        // locale does not combine.
        if (!string.IsNullOrEmpty(documentId)
            && _pages.TryGetValue(documentId, out var entries)
            && entries.Any(entry => entry.AllowsLocale(culture)))
        {
            return true;
        }

        if (ancestorIds is null)
        {
            return false;
        }

        foreach (var ancestorId in ancestorIds)
        {
            if (ancestorId is not null
                && _pages.TryGetValue(ancestorId, out var ancestors)
                && ancestors.Any(entry => entry.IncludeSubitems && entry.AllowsLocale(culture)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether a media item is under review. Media responses are binary and
    /// intentionally locale-free, so a scoped media item remains readable in its
    /// variants even when the page that scoped it was reviewed in one language.
    /// </summary>
    public bool IncludesMedia(string? mediaId) =>
        mediaId is not null && _media.Contains(mediaId);

    /// <summary>Whether any page is scoped to this culture.</summary>
    public bool AllowsLocale(string culture) =>
        Documents.Any(document => document.AllowsLocale(culture));
}

/// <summary>
/// One page inside a review scope and the languages a preview may request it in.
/// The languages are the variants the customer was permitted — a published variant
/// only, by the presenter's rule, `*` covering every language the page currently has.
/// That list is a fact about what the customer's account carries and does not change
/// as the page's tree does: a language added tomorrow answers nothing today.
/// </summary>
public sealed class ReviewScopeDocument
{
    /// <summary>The languages meaning every language the page carries, today.</summary>
    public const string EveryLocale = "*";

    public ReviewScopeDocument(string id, bool includeSubitems, IEnumerable<string> locales)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("A review page is required.", nameof(id));
        }

        if (locales is null)
        {
            throw new ArgumentNullException(nameof(locales));
        }

        var list = new List<string>();
        foreach (var locale in locales)
        {
            if (string.IsNullOrWhiteSpace(locale))
            {
                throw new ArgumentException("A review page's locale is required.", nameof(locales));
            }

            // Case-insensitive, as CultureInfo is: `en-US` and `en-us` are one language,
            // and a list that granted both would make a request in either one ambiguous.
            var normalised = locale.Trim();
            // The first spelling met is kept: "en-US" then "en-us" stores "en-US" only.
            if (!list.Contains(normalised, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(normalised);
            }
        }

        if (list.Count == 0)
        {
            throw new ArgumentException("A review page names at least one locale.", nameof(locales));
        }

        Id = id.Trim();
        IncludeSubitems = includeSubitems;
        // A grant of every locale is stored as the wildcard alone.
        EveryLocaleOfPage = list.Contains(EveryLocale, StringComparer.Ordinal);
        // Once the wildcard is present, named locales beside it are dropped, so ["fr", "*"] is
        // stored as ["*"].
        Locales = (EveryLocaleOfPage ? new List<string> { EveryLocale } : list).AsReadOnly();
    }

    public string Id { get; }

    public bool IncludeSubitems { get; }

    /// <summary>The languages the customer may request this page in.</summary>
    public IReadOnlyList<string> Locales { get; }

    /// <summary><c>true</c> where <see cref="Locales"/> is the single entry of EveryLocale.</summary>
    public bool EveryLocaleOfPage { get; }

    /// <summary>Whether <paramref name="culture"/> is one of the languages this page was shared in.</summary>
    public bool AllowsLocale(string? culture)
    {
        // A preview URL always names a culture. An empty one here is a defect in the
        // caller, and answering "no" is the only reading that grants nothing.
        if (string.IsNullOrWhiteSpace(culture))
        {
            return false;
        }

        var normalised = culture.Trim();
        // A request for "*" itself is never allowed, even by a wildcard entry; the wildcard grants
        // real cultures only, never a literal request for everything.
        return normalised != EveryLocale
               && (EveryLocaleOfPage || Locales.Contains(normalised, StringComparer.OrdinalIgnoreCase));
    }
}
