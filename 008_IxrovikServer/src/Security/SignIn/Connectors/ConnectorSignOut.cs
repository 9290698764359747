namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>A Ixrovik sign-out tears each of the person's connector sign-in links down too.</summary>
/// <remarks>
/// Only links that were made by signing in are ended; links of any other origin are kept.
/// </remarks>
internal sealed class ConnectorSignOut(IServiceProvider services, Microsoft.Extensions.Logging.ILogger<ConnectorSignOut> logger)
    : ISignOutParticipant
{
    public async Task SigningOutAsync(SignOutRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Sessions from other schemes, or a host with no vault, end no links.
        if (ConnectorSignInFlow.ProviderOfSession(request.SignedInWith) is not { } provider
            || services.GetService<ILinkedCmsTokenVault>() is not { } vault)
            return;

        IReadOnlyList<LinkedCmsTokenRecord> links = await vault.ListActiveAsync(provider, subjectId: request.SubjectId, cancellationToken: cancellationToken).ConfigureAwait(false);

        // Only SignIn-origin links are ended; links made any other way survive sign-out.
        foreach (LinkedCmsTokenRecord link in links.Where(link => link.Origin == LinkedAccountOrigin.SignIn))
        {
            // Read before the unlink clears the credential, so the provider end can still be told.
            VaultedCredential? credential = await vault.ReadCredentialAsync(link.Id, CancellationToken.None).ConfigureAwait(false);
            string? secret = credential?.Secret;

            // A false result means the link was already gone, so the end is not reported twice.
            if (await vault.UnlinkAsync(link, CancellationToken.None).ConfigureAwait(false))
            {
                await LinkedAccountEnds.EndedByThePersonAsync(services, link, secret).ConfigureAwait(false);

                logger.LogInformation("Signing out ended the {Provider} sign-in link {LinkId} of subject {SubjectId}.",
                    provider, link.Id, request.SubjectId);
            }
        }
    }
}
