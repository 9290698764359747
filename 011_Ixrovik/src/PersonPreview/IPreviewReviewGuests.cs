namespace Ixrovik.PersonPreview;

/// <summary>
/// Binds a previewed person to the review guests that may act for them.
/// </summary>
internal interface IPreviewReviewGuests
{
    /// <summary>
    /// The cookie reader is passed as a function, so binding reads only the cookies it asks for.
    /// </summary>
    Task<PreviewReviewBinding> BindAsync(PreviewPerson person, Func<string, string> requestCookie, CancellationToken cancellationToken);

    /// <summary>
    /// Scoping is per store, so one binding can grant a guest different reach in different stores.
    /// </summary>
    Task<PreviewReviewGuestScope> ScopeAsync(PreviewReviewBinding binding, Ixrovik.Content.ActingSubject guest, string storeId, CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<string, Ixrovik.Extensions.Preview.PersonPreviewReviewGuest>> PagesByStoreAsync(PreviewReviewBinding binding, Ixrovik.Content.ActingSubject guest, CancellationToken cancellationToken);
}
