using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security.SignIn.Connectors;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Server.Mounts;

namespace Ixrovik.Typo3.Server.People;

/// <summary>
/// A connector link's view of one TYPO3 mount: its link scope, a check of a chosen backend user,
/// the sign-in page, and redemption.
/// </summary>
internal sealed class Typo3LinkMount(Typo3Mount mount) : IConnectorLinkMount
{
    /// <summary>The scope links on this mount sign in under: its installation.</summary>
    public string LinkScope => mount.LinkScope;

    /// <returns>
    /// The backend user as the connector answers for it, or a refusal when TYPO3 refuses the
    /// subject or the user is disabled.
    /// </returns>
    public async Task<MountPersonCheck> CheckAsync(string user, CancellationToken cancellationToken)
    {
        Ixrovik.Typo3.Protocol.Answers.ConnectorWhoAmI answer;
        try
        {
            answer = await mount.WhoAmIAsync(user, cancellationToken).ConfigureAwait(false);
        }
        catch (ConnectorRefusedException refused) when (ConnectorRefusals.IsSubjectRefusal(refused.Refusal))
        {
            return new MountPersonCheck.Refused(
                refused.Refusal,
                $"TYPO3 does not let Ixrovik act as backend user {user} ({refused.Refusal}): the user must exist, be enabled, be no administrator and be a member of the connector's opt-in group.");
        }

        if (!answer.Enabled)
        {
            return new MountPersonCheck.Refused("subject-disabled", $"The TYPO3 backend user {user} is disabled.");
        }

        // The connector answers no e-mail for a backend user.
        return new MountPersonCheck.Answered(answer.User ?? "", null);
    }

    /// <inheritdoc />
    public void ForgetPerson(string subjectId) => mount.ForgetPerson(subjectId);

    /// <inheritdoc />
    public Uri SignInPage(string attempt) => mount.SignInPage(attempt);

    /// <returns>The redeemed link's user and e-mail, or no answer when the mount does not redeem the code.</returns>
    public async Task<ConnectorLinkRedemption?> RedeemAsync(string code, string attempt, CancellationToken cancellationToken)
    {
        var answer = await mount.RedeemPersonLinkAsync(code, attempt, cancellationToken).ConfigureAwait(false);
        return answer is null ? null : new ConnectorLinkRedemption(answer.User, answer.Email);
    }

    /// <summary>
    /// The serving mount for the mount key, or no answer when no owner collection is registered or
    /// no owner serves that key.
    /// </summary>
    internal static async Task<Typo3LinkMount?> ServingAsync(
        IServiceProvider services, string mountKey, CancellationToken cancellationToken = default)
    {
        var factory = services.GetService<MountOwnerCollectionFactory<Typo3MountProvider>>();
        if (factory is null)
        {
            return null;
        }

        var collection = await factory.GetCollectionAsync(cancellationToken).ConfigureAwait(false);
        return collection.TryGetOwner(mountKey, out var owner) && owner?.ServingMount is { } live
            ? new Typo3LinkMount(live)
            : null;
    }
}
