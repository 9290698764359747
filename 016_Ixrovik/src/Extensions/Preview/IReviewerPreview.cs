using Ixrovik.Content;

namespace Ixrovik.Extensions.Preview;

/// <summary>
/// The verified person behind a review link, reading one submission.
/// </summary>
public sealed class PersonPreviewReviewGuest
{
    public PersonPreviewReviewGuest(
        ActingSubject guest,
        Guid reviewId,
        string storeId,
        IReadOnlyList<PersonPreviewReviewPage> pages)
    {
        // Every argument is checked here, so a built guest always has a person, a non-empty
        // review, a store and a page list.
        Guest = guest ?? throw new ArgumentNullException(nameof(guest));
        if (reviewId == Guid.Empty) throw new ArgumentException("A review is required.", nameof(reviewId));
        if (string.IsNullOrWhiteSpace(storeId)) throw new ArgumentException("A store is required.", nameof(storeId));
        ReviewId = reviewId;
        StoreId = storeId;
        Pages = pages ?? throw new ArgumentNullException(nameof(pages));
    }

    public ActingSubject Guest { get; }

    public Guid ReviewId { get; }

    /// <summary>The store the submission was captured from. Only this store's pages answer the guest.</summary>
    public string StoreId { get; }

    public IReadOnlyList<PersonPreviewReviewPage> Pages { get; }

    /// <summary>
    /// Every locale a page named by <paramref name="itemId"/> is readable in, deduplicated case-insensitively.
    /// </summary>
    /// <remarks>
    /// A page counts where it names the item itself, or names one of its ancestors and
    /// includes subitems.
    /// <para>
    /// Returns null where no page counts at all, and <c>{"*"}</c> where any counting page
    /// grants every locale.
    /// </para>
    /// </remarks>
    public IReadOnlyList<string>? LocalesOf(Guid itemId, IEnumerable<Guid> ancestorIds)
    {
        // A null ancestor list counts as no ancestors, so only pages naming the item itself can
        // match.
        HashSet<Guid> ancestors = new(ancestorIds ?? Array.Empty<Guid>());
        List<string> locales = new();
        bool any = false;
        foreach (PersonPreviewReviewPage page in Pages)
        {
            bool mine = page.ItemId == itemId;
            // A page reaches a descendant only where it names an ancestor and includes subitems;
            // naming an ancestor alone does not.
            if (!mine && !(page.IncludeSubitems && ancestors.Contains(page.ItemId))) continue;
            any = true;
            // A wildcard page ends the search at once: every locale is granted, so no later page
            // can narrow it.
            if (page.Locale == PersonPreviewReviewPage.EveryLocale) return new[] { PersonPreviewReviewPage.EveryLocale };
            // For example pages "en", "EN" and "de" give {"en", "de"}; the first spelling seen is
            // kept.
            if (!locales.Exists(locale => string.Equals(locale, page.Locale, StringComparison.OrdinalIgnoreCase))) locales.Add(page.Locale);
        }

        // Null means no page covers the item, which differs from an empty list of locales.
        return any ? locales : null;
    }
}

/// <summary>
/// One item a submission named: its locale, the version it was captured at, and the bounds
/// of that grant.
/// </summary>
public sealed class PersonPreviewReviewPage
{
    public const string EveryLocale = "*";

    public PersonPreviewReviewPage(Guid itemId, string locale, int? version, bool includeSubitems)
    {
        if (itemId == Guid.Empty) throw new ArgumentException("An item is required.", nameof(itemId));
        ItemId = itemId;
        // A blank locale is read as every locale, not as none.
        Locale = string.IsNullOrWhiteSpace(locale) ? EveryLocale : locale;
        Version = version;
        IncludeSubitems = includeSubitems;
    }

    public Guid ItemId { get; }

    /// <summary>Either one locale by name, or <c>*</c> for every locale.</summary>
    public string Locale { get; }

    /// <summary>
    /// The version the submission was captured at; null where none was recorded.
    /// </summary>
    public int? Version { get; }

    /// <summary>Whether the bounds this item was granted under extend to its subtree.</summary>
    public bool IncludeSubitems { get; }
}

/// <summary>
/// Gives a verified-person-link session the review link it entered through.
/// </summary>
/// <remarks>
/// The host enters this around each render and disposes it afterwards.
/// </remarks>
public static class ReviewGuestReading
{
    /// <summary>
    /// AsyncLocal keeps each request's scope to its own async flow, so concurrent renders cannot
    /// see each other's guest.
    /// </summary>
    private static readonly AsyncLocal<Statement?> Ambient = new();

    /// <summary>Scopes a request or workflow step to the review link its guest entered through.</summary>
    public static IDisposable Enter(
        ActingSubject guest,
        Guid reviewId,
        IReadOnlyDictionary<string, PersonPreviewReviewGuest> pagesByStore)
    {
        if (guest is null) throw new ArgumentNullException(nameof(guest));
        if (pagesByStore is null) throw new ArgumentNullException(nameof(pagesByStore));
        // Only a person with a subject id can be a guest, since For matches scopes by that id.
        if (guest.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(guest.SubjectId))
            throw new ArgumentException("A review guest is a verified person subject.", nameof(guest));

        // The outer scope is remembered so that disposing restores it; nested scopes unwind to the
        // one they replaced.
        Statement? previous = Ambient.Value;
        Ambient.Value = new Statement(guest.SubjectId, reviewId, pagesByStore);
        return new Exit(previous);
    }

    /// <summary>The review this call is reading under, or null where it reads as the person itself.</summary>
    public static Guid? CurrentReview => Ambient.Value?.ReviewId;

    /// <summary>
    /// The pages <paramref name="subject"/> is reading under in <paramref name="storeId"/>,
    /// or null where that is not who this scope entered under.
    /// </summary>
    public static PersonPreviewReviewGuest? For(ActingSubject subject, string storeId)
    {
        Statement? statement = Ambient.Value;
        if (statement is null || subject is null || string.IsNullOrWhiteSpace(storeId)) return null;
        // A different subject, or a non-person, reads as itself rather than under this scope's
        // review.
        if (subject.Kind != ActingSubjectKind.Person || !string.Equals(subject.SubjectId, statement.SubjectId, StringComparison.Ordinal)) return null;
        return statement.PagesByStore.TryGetValue(storeId, out PersonPreviewReviewGuest? guest) ? guest : null;
    }

    private sealed class Statement
    {
        internal Statement(string subjectId, Guid reviewId, IReadOnlyDictionary<string, PersonPreviewReviewGuest> pagesByStore)
        {
            SubjectId = subjectId;
            ReviewId = reviewId;
            PagesByStore = pagesByStore;
        }

        internal string SubjectId { get; }

        internal Guid ReviewId { get; }

        internal IReadOnlyDictionary<string, PersonPreviewReviewGuest> PagesByStore { get; }
    }

    private sealed class Exit : IDisposable
    {
        private readonly Statement? _previous;
        private int _disposed;

        internal Exit(Statement? previous) => _previous = previous;

        public void Dispose()
        {
            // Only the first dispose restores the previous scope; a second call does nothing and
            // so cannot overwrite a later scope.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Ambient.Value = _previous;
        }
    }
}
