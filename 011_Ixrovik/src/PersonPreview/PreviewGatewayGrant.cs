using Ixrovik.Content;
using Ixrovik.Extensions.Preview;


namespace Ixrovik.PersonPreview;

/// <summary>
/// One proven preview capability: the ticket, the person it speaks for, the extension that
/// answers, and the bounded cookie horizon in seconds the handler persists and honours.
/// </summary>
internal sealed record PreviewGatewayGrant(
    Guid TicketId,
    ActingSubject Person,
    IPersonPreviewExtension Extension,
    int ExpiresIn,
    PersonPreviewReviewGuest ReviewGuest = null,
    IReviewGuestPreviewExtension GuestExtension = null );
