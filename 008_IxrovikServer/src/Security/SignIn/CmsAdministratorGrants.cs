/*
 * Declares how CMS administrator statements for a subject under a provider become grants.
 * ApplyAsync returns the updated runtime user record, and GrantedScopesAsync lists the scopes the
 * subject currently holds. WithdrawScopeAsync, which takes one scope, and ExpireAsync, which takes
 * no scope, each return a list of Guids.
 */
using Microsoft.AspNetCore.Http;
using Ixrovik.Server.ContentMounts;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// None is zero, so an unset change reads as no change.
/// </summary>
internal enum CmsAdministratorChange
{
    None = 0,
    Promoted = 1,
    Demoted = 2,
}

internal interface ICmsAdministratorGrants
{
    Task<RuntimeUserRecord> ApplyAsync(
        Guid subjectId,
        string provider,
        IReadOnlyList<CmsAdministratorStatement> statements,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> GrantedScopesAsync(
        Guid subjectId,
        string provider,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<Guid>> WithdrawScopeAsync(
        string provider,
        string scope,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<Guid>> ExpireAsync(CancellationToken cancellationToken);
}
