/*
 * Declares serving a preview read for a review guest, answered with the same PersonPreviewAnswer
 * type that person previews use.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Preview;

/// <summary>Serves a review guest's preview reads.</summary>
public interface IReviewGuestPreviewExtension : IContentExtension
{
    Task<PersonPreviewAnswer> ServeReviewGuestAsync(PersonPreviewRead read, PersonPreviewReviewGuest guest, CancellationToken cancellationToken);
}
