/*
 * Passes Umbraco link reads and unlinks straight to the server's token vault, with the provider
 * fixed to "umbraco".
 */
using Ixrovik.Server.Security;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The row-only view of the vault's Umbraco links, backed by the server's vault.
/// </summary>
internal sealed class UmbracoLinkRecords : IUmbracoLinkRecords
{
    private readonly ILinkedCmsTokenVault vault;

    public UmbracoLinkRecords(ILinkedCmsTokenVault vault)
    {
        this.vault = vault;
    }

    public async Task<LinkedCmsTokenRecord?> ActiveLinkAsync(Guid subjectId, string scope, CancellationToken cancellationToken)
    {
        // Returns the first active record the vault lists for this subject and scope, or null when
        // it lists none; with several, the vault's order decides.
        return (await vault.ListActiveAsync("umbraco", scope, subjectId, cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault();
    }

    public Task<IReadOnlyList<LinkedCmsTokenRecord>> ActiveLinksAsync(Guid subjectId, CancellationToken cancellationToken)
    {
        // Passes no scope, unlike ActiveLinkAsync, so the vault is not asked to narrow the list to
        // one installation.
        return vault.ListActiveAsync("umbraco", scope: null, subjectId: subjectId, cancellationToken);
    }

    public Task<bool> UnlinkAsync(LinkedCmsTokenRecord link, CancellationToken cancellationToken)
    {
        return vault.UnlinkAsync(link, cancellationToken);
    }
}
