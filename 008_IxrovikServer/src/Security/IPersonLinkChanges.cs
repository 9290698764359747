/*
 * One async callback that receives a subject, provider and scope.
 */
namespace Ixrovik.Server.Security;

public interface IPersonLinkChanges
{
    Task ChangedAsync(
        Guid subjectId,
        string provider,
        string scope,
        CancellationToken cancellationToken);
}
