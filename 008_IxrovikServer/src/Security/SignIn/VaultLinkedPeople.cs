namespace Ixrovik.Server.Security.SignIn;

/// <summary>
///  The governing site's set-up pane (<c>Ixrovik.Cms.Integrations</c>) fed from this
///  server's own vault and user store — the curated source of "who holds a link" that
///  the set-up may offer as its discovery pool.
/// </summary>
internal sealed class VaultLinkedPeople : ICmsLinkedPeople
{
    private readonly RuntimeLinkedCmsTokenStore vault;
    private readonly RuntimeUserStore users;

    public VaultLinkedPeople(RuntimeLinkedCmsTokenStore vault, RuntimeUserStore users)
    {
        this.vault = vault;
        this.users = users;
    }

    public async Task<IReadOnlyList<CmsLinkHolder>> LinkedPeopleAsync(
        string provider, string scope, string cmsUserId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(cmsUserId);

        var holders = new List<CmsLinkHolder>();
        // The holders are looked up one at a time, in the order the vault returns them, so a link
        // held by many people costs one user-store lookup per holder.
        var holderSubjectIds = await vault.HoldersOfAsync(provider, scope, cmsUserId, cancellationToken).ConfigureAwait(false);
        foreach (var subjectId in holderSubjectIds)
        {
            // A holder is kept even when the user store yields no record for it, so the result
            // mirrors the vault rather than the user store.
            holders.Add(new CmsLinkHolder(subjectId, await users.FindBySubjectIdAsync(subjectId, cancellationToken, true).ConfigureAwait(false)));
        }

        return holders;
    }
}
