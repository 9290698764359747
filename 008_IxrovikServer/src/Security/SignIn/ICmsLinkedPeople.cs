/*
 * Returns the link holders for one CMS user id within a provider and scope.
 */
namespace Ixrovik.Server.Security.SignIn;

internal interface ICmsLinkedPeople
{
    Task<IReadOnlyList<CmsLinkHolder>> LinkedPeopleAsync(
        string provider,
        string scope,
        string cmsUserId,
        CancellationToken cancellationToken);
}
