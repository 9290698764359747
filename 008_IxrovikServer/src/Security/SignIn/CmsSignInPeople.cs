namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// The person a login maps to, and what they cannot do — the two verdicts epic #377 #408 owes the
/// resolution of a successful ceremony, in their own file per the split-out rule.
/// </summary>
internal static class CmsSignInPeople
{
    /// <summary>
    /// A verified provider identity to the person it maps to (epic #377 #408), through the #380
    /// chain and nothing hardened away: the matching <c>CmsLink</c> rows are resolved to
    /// their accounts, and when that is not one person the provisioner is the chain's second half —
    /// reusing the mapping it stored, matching a seeded account by name and email, or creating one
    /// from the mount's sign-in policy — as in test-cms-sign-in.md, section 4.1's
    /// "provisioning".
    /// </summary>
    internal static async Task<CmsSignInPerson> ResolveAsync(
        IExternalUserProvisioner provisioner,
        IReadOnlyList<CmsLinkHolder> linkedPeople,
        CmsSignInIdentity identity,
        bool allowProvisioning,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(provisioner);
        ArgumentNullException.ThrowIfNull(linkedPeople);
        ArgumentNullException.ThrowIfNull(identity);

        // With no link rows the provisioner decides alone and may create an account when
        // allowProvisioning is true.
        if (linkedPeople.Count == 0)
        {
            RuntimeUserRecord provisioned = await provisioner.GetOrProvisionExternalUserAsync(
                    identity.Issuer,
                    identity.ExternalSubject,
                    identity.SuggestedUserName,
                    identity.DisplayName,
                    identity.Email,
                    allowProvisioning,
                    cancellationToken)
                .ConfigureAwait(false);
            return CmsSignInPerson.Of(provisioned);
        }

        // A row of someone disabled since the link was written answers no more than one with no
        // row: the mapping consults the sign-in chain (epic #377 #408), so any account but the
        // one the chain resolved to is a second holder and the identity is ambiguous (a raw
        // GetUserBySubjectAsync still reads the hardening-free primitive, which the #380 enforcement test pins down).
        RuntimeUserRecord mapped = await provisioner.GetOrProvisionExternalUserAsync(
                identity.Issuer,
                identity.ExternalSubject,
                identity.SuggestedUserName,
                identity.DisplayName,
                identity.Email,
                allowProvisioning: false,
                cancellationToken)
            .ConfigureAwait(false);

        // Rows for the resolved account drop out and the rest collapse to one per subject;
        // duplicate rows for one person count once. A null mapped keeps every row.
        List<CmsLinkHolder> otherPeople = linkedPeople
            .Where(holder => mapped is null || holder.SubjectId != mapped.SubjectId)
            .GroupBy(holder => holder.SubjectId)
            .Select(group => group.First())
            .ToList();
        // Two or more other people holding the identity leaves no single answer, so no account is
        // chosen.
        if (otherPeople.Count > 1)
        {
            return CmsSignInPerson.Ambiguous(otherPeople.Count);
        }

        // Every row belonged to the mapped account (mapped may still be null, which Of carries
        // through).
        if (otherPeople.Count == 0)
        {
            return CmsSignInPerson.Of(mapped);
        }

        // Exactly one other holder: their account wins over the mapped one; a row whose account is
        // gone reports held-by-no-account.
        RuntimeUserRecord? linkedUser = otherPeople[0].Account;
        return linkedUser is not null
            ? CmsSignInPerson.Of(linkedUser)
            : CmsSignInPerson.HeldByNoAccount();
    }
}
