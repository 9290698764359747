using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Server.Mounts;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn.Connectors;

namespace Ixrovik.Magnolia.Server.People;

/// <summary>
/// Magnolia's connector-link redemption: resolves the provider's serving mount for
/// the dialogue's mount key.
/// </summary>
internal sealed class MagnoliaConnectorLinkRedeemer(IServiceProvider services)
    : IConnectorLinkRedeemer<MagnoliaMountSettings>
{
    /// <inheritdoc />
    public async Task<IConnectorLinkMount?> ServingAsync(
        string mountKey,
        CancellationToken cancellationToken) =>
        await MagnoliaLinkMount.ServingAsync(services, mountKey).ConfigureAwait(false);
}

/// <summary>
/// Ending a Magnolia link leaves nothing to do at the CMS.
/// </summary>
internal sealed class MagnoliaLinkEndParticipant : ILinkedAccountEndParticipant
{
    /// <inheritdoc />
    public string Provider => "magnolia";

    /// <inheritdoc />
    public Task<LinkEndOutcome> LinkEndedAsync(
        LinkedAccountEnd ended,
        CancellationToken cancellationToken)
    {
        // The link end needs no call to the CMS, so the outcome is fixed once the argument is
        // known.
        ArgumentNullException.ThrowIfNull(ended);
        return Task.FromResult(LinkEndOutcome.NothingAtCms);
    }
}

/// <summary>
/// A connector link's view of one provider mount: its link scope, an existence
/// check for chosen users, the sign-in page, and redemption.
/// </summary>
internal sealed class MagnoliaLinkMount(MagnoliaMount mount)
    : IConnectorLinkMount, IMountPersonLinkTarget
{
    /// <summary>
    /// The scope under which links on this mount sign in.
    /// </summary>
    public string LinkScope => mount.LinkScope;

    /// <returns>
    /// The user as the connector answers for them, or a refusal when Magnolia
    /// refuses the subject or the user is disabled.
    /// </returns>
    public async Task<MountPersonCheck> CheckAsync(
        string user,
        CancellationToken cancellationToken)
    {
        ConnectorWhoAmI answer;
        try
        {
            // Any exception other than a subject refusal propagates to the caller.
            answer = await mount.WhoAmIAsync(user, cancellationToken).ConfigureAwait(false);
        }
        catch (ConnectorRefusedException refused)
            when (refused.Refusal.StartsWith("subject-", StringComparison.Ordinal))
        {
            // Magnolia's verdict on the subject, spelled out with the requirements
            // the user has to meet.
            return new MountPersonCheck.Refused(
                refused.Refusal,
                $"Magnolia does not let Ixrovik act as '{user}' ({refused.Refusal}): the user must exist, be enabled, be no superuser and hold the ixrovik-person role.");
        }
        // An enabled answer is required before the user counts as answered, matching the read
        // proof's rule.
        if (!answer.Enabled)
        {
            return new MountPersonCheck.Refused(
                "subject-disabled",
                $"The Magnolia user '{user}' is disabled.");
        }
        // A missing user name is reported as an empty string rather than null.
        return new MountPersonCheck.Answered(answer.User ?? "", answer.Email);
    }

    /// <inheritdoc />
    public void ForgetPerson(string subjectId) => mount.ForgetPerson(subjectId);

    /// <inheritdoc />
    public Uri? SignInPage(string attempt) => mount.SignInPage(attempt);

    /// <param name="attempt">
    /// The attempt the user arrived under.
    /// </param>
    /// <returns>
    /// The redeemed link's user and e-mail, or no answer when the mount does not
    /// redeem the code.
    /// </returns>
    public async Task<ConnectorLinkRedemption?> RedeemAsync(
        string code,
        string attempt,
        CancellationToken cancellationToken)
    {
        var answer = await mount.RedeemPersonLinkAsync(code, attempt, cancellationToken)
            .ConfigureAwait(false);
        // A code the mount does not redeem gives no answer rather than a fault.
        return answer is null
            ? null
            : new ConnectorLinkRedemption(answer.User, answer.Email);
    }

    /// <summary>
    /// The serving mount for the mount key, or no answer when no owner collection
    /// is registered or no owner serves that key.
    /// </summary>
    internal static async Task<MagnoliaLinkMount?> ServingAsync(
        IServiceProvider services,
        string mountKey)
    {
        // Resolved on demand, so a host without Magnolia owners answers null instead of failing at
        // construction.
        var factory = services.GetService<MountOwnerCollectionFactory<MagnoliaMountProvider>>();
        if (factory is null)
        {
            return null;
        }

        var collection = await factory
            .GetCollectionAsync()
            .ConfigureAwait(false);
        MagnoliaMountProvider? owner = null;
        // Only an owner with a live serving mount yields a link mount; a matched owner without one
        // gives no answer.
        return collection.TryGetOwner(mountKey, out owner) && owner?.ServingMount is { } live
            ? new MagnoliaLinkMount(live)
            : null;
    }
}
