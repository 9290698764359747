using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Users;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Contentful;

/// <summary>
/// Finds the Contentful account a signed-in person linked for this space environment and gives
/// its token as the credential the person's management calls are sent with. A person without a
/// link, or a link that cannot be read, is refused: nothing falls back to the mount's token.
/// </summary>
internal static class LinkedUserCredentialResolver
{
    internal const string Provider = "contentful";

    public static CmaCredential Resolve(ContentfulOptions options, ILinkedCmsTokenSource? source,
        ActingSubject subject, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (subject is null || subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId))
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.IdentityUnknown,
                "Contentful writes here are made with the person's own Contentful account; this call acts for no signed-in person.");
        }
        if (source is null)
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.LinkingUnavailable,
                "Contentful accounts cannot be linked on this server.");
        }

        LinkedTokenLookup lookup;
        try
        {
            lookup = source.TryGetToken(Provider, ContentfulLinkScope.Of(options.SpaceId, options.Environment),
                options.Database, subject);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception type is logged, never its message, which may carry the token.
            logger?.LogWarning("The Contentful account-link lookup failed ({ExceptionType}) for subject {SubjectId}.",
                exception.GetType().Name, subject.SubjectId);
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.LinkingUnavailable,
                "Your linked Contentful account could not be read; try again in a moment.");
        }

        // A linked status with a blank token counts as no link.
        if (lookup.Status == LinkedTokenStatus.Linked && !string.IsNullOrWhiteSpace(lookup.Token))
        {
            return new CmaCredential(lookup.Token, new CredentialRef(lookup.CredentialId, subject.UserName, subject.SubjectId));
        }
        if (lookup.Status == LinkedTokenStatus.Unavailable)
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.LinkingUnavailable,
                "Your linked Contentful account could not be read; try again in a moment.");
        }
        throw new ContentOperationRefusedException(
            ContentOperationRefusalReason.IdentityNotLinked,
            "Link your Contentful account to make changes in this space.");
    }
}
