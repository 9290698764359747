/*
 * Declares the store for CMS tokens linked to a subject under a provider, scope and CMS user id.
 * It covers linking, unlinking, listing active links, reading a credential by id and replacing its
 * token. Linking comes in three forms: plain with an explicit scope, by an administrator with a
 * replace flag, and guarded, where a LinkScopeGuard runs on the caller's connection and
 * transaction and returns the scope to record. The System.Data.Common import is there for that
 * delegate's parameter types.
 */
using System.Data.Common;

namespace Ixrovik.Server.Security;

public interface ILinkedCmsTokenVault
{
    Task<LinkedCmsTokenRecord> LinkAsync(
        Guid subjectId,
        string provider,
        string scope,
        string token,
        string cmsUserId,
        string? cmsUserEmail,
        LinkedAccountOrigin origin,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes both the acting administrator's id and the subject's id, has no origin parameter, and
    /// returns an AdministratorLinkResult rather than the link record; replaceOthers is passed
    /// through as a flag.
    /// </summary>
    Task<AdministratorLinkResult> LinkByAdministratorAsync(
        Guid administratorId,
        Guid subjectId,
        string provider,
        string scope,
        string token,
        string cmsUserId,
        string? cmsUserEmail,
        bool replaceOthers,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same inputs as LinkAsync except that a guard replaces the scope string, so the recorded
    /// scope comes from the guard's return value and can differ from the one the caller expected.
    /// </summary>
    Task<LinkedCmsTokenRecord> LinkGuardedAsync(
        Guid subjectId,
        string provider,
        LinkScopeGuard guard,
        string token,
        string cmsUserId,
        string? cmsUserEmail,
        LinkedAccountOrigin origin,
        CancellationToken cancellationToken = default);

    Task<bool> UnlinkAsync(
        LinkedCmsTokenRecord link,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The guarded counterpart of UnlinkAsync, taking the same delegate type as LinkGuardedAsync.
    /// </summary>
    Task<bool> UnlinkGuardedAsync(
        LinkedCmsTokenRecord link,
        LinkScopeGuard guard,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// All three filters are optional; passing none lists active links without filtering by
    /// provider, scope or subject.
    /// </summary>
    Task<IReadOnlyList<LinkedCmsTokenRecord>> ListActiveAsync(
        string? provider = null,
        string? scope = null,
        Guid? subjectId = null,
        CancellationToken cancellationToken = default);

    Task<VaultedCredential> ReadCredentialAsync(
        long credentialId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an expected version alongside the new token, and the outcome is reported as one of
    /// three TokenReplacement values.
    /// </summary>
    Task<TokenReplacement> ReplaceTokenAsync(
        long credentialId,
        long expectedVersion,
        string newToken,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Records which path a link was created through; SignIn is zero and therefore the default.
/// </summary>
public enum LinkedAccountOrigin
{
    SignIn = 0,
    AccountLink = 1,
    MountConnect = 2,
    AdminLink = 3,
}

/// <summary>Verifies the current scope still admits the person, inside the transaction
/// guarding the link row's insert (see
/// <see cref="SignIn.Connectors.IConnectorSignInTargets.Guard"/>); returns the scope the
/// link is recorded under, normally the same scope.</summary>
public delegate Task<string> LinkScopeGuard(
    DbConnection connection,
    DbTransaction? transaction,
    CancellationToken cancellationToken);

/// <summary>
/// Outcome of ReplaceTokenAsync; Replaced is the zero default.
/// </summary>
public enum TokenReplacement
{
    Replaced = 0,
    ReplacedBySomeoneElse = 1,
    NotActive = 2,
}
