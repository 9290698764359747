namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// What a CMS account contributes to the one completion (<see cref="CmsSignInCompletion"/>): where it came from, the
/// stable identifier a provisioned account remembers, and the profile a new account is seeded with. Provisioning
/// itself is the resolver's decision (<see cref="IExternalUserProvisioner"/>); linking and the tokens stay with
/// each CMS.
/// </summary>
/// <remarks>
/// The profile is never echoed to the remote — the name is display text the tool-facing interfaces filter
/// (<c>ToolFacingPersonNames</c>) before anything surfaces anyway; here it is only the seed of an unlinked account.
/// </remarks>
public sealed record CmsSignInIdentity(
    string Issuer,
    string ExternalSubject,
    string SuggestedUserName,
    string DisplayName,
    string Email);
