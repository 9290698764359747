/*
 * Connects an administrator's instant-updates subscription to the TYPO3 connector's subscription
 * endpoint for one mount. Instructions only describes the setup, because the connector registers
 * its notices itself. CreateAsync puts the callback address and key to the connector, and
 * DeleteAsync removes the definition; both go through the mount's read client. Connector refusals
 * and unreachable sites come back as Failed outcomes with a readable detail, while other
 * exceptions, cancellation among them, propagate to the caller. FindAsync never calls the
 * connector.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Ixrovik.Content;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;

namespace Ixrovik.Typo3.Changes;

/// <summary>
/// The TYPO3 provider's instant-updates subscription: one per mount. The connector calls
/// the client's delivery path carrying the key the mount owns; what the new entries say is
/// then read with an ordinary read, under the mount's own installation token.
/// </summary>
internal sealed class Typo3ChangeSubscription : IChangeSubscriptionExtension
{
    private readonly Typo3Mount _mount;

    /// <summary>
    /// Holds only the mount; every request reaches the connector through the mount's read client.
    /// </summary>
    public Typo3ChangeSubscription(Typo3Mount mount) =>
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    // ---- what the administrator configures it to send ----------------------

    /// <inheritdoc />
    public ChangeSubscriptionInstructions Instructions(ChangeSubscriptionTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Nothing here is sent anywhere: the result is text for the administrator, with a fixed
        // key header, the target's own secret and no payload template or filter.
        return new ChangeSubscriptionInstructions(
            name: target.DefinitionName,
            callbackUrl: target.CallbackUrl,
            keyHeaderName: "X-Ixrovik-Webhook-Key",
            secret: target.Secret,
            topics: ["Every change the Ixrovik connector records in the mount's workspace (its change log)."],
            payloadTemplate: null,
            filter: null,
            steps:
            [
                "Ixrovik sets up the TYPO3 site's change notices itself, through the Ixrovik connector; there is nothing to enter in TYPO3.",
                "If it could not: check the connector on the CMS Integrations card (its change capture, and that the site has an encryption key), make sure the site reaches this callback address over https, then turn instant updates on again.",
            ]);
    }

    // ---- the subscription's life -------------------------------------------

    public async Task<ChangeSubscriptionOutcome> CreateAsync(
        ChangeSubscriptionTarget target,
        ActingSubject administrator,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(administrator);

        // A missing or whitespace key fails before any network call, since the connector would
        // have no key to keep.
        if (string.IsNullOrWhiteSpace(target.Secret))
        {
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Failed, null,
                "The subscription has no key to give the connector.");
        }

        try
        {
            // The PUT goes to a path built from the target's subscription id, so creating again
            // under the same id addresses the same definition instead of adding another.
            var answer = await _mount.Reads.Client.PutAsync<SubscriptionAnswer>(
                    ConnectorPaths.Subscription(target.SubscriptionId),
                    new SubscriptionRequest(target.CallbackUrl, target.Secret),
                    cancellationToken)
                .ConfigureAwait(false);

            // The id the connector answers with is reported as the remote definition id.
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Done, answer.Id, null);
        }
        catch (ConnectorRefusedException refused)
        {
            // A refusal becomes a sentence through Detail, an HttpRequestException reads as an
            // unreachable site, and any other exception propagates.
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Failed, null, Detail(refused));
        }
        catch (HttpRequestException)
        {
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Failed, null,
                "The TYPO3 site could not be reached.");
        }
    }

    public Task<ChangeSubscriptionOutcome> FindAsync(
        string subscriptionId,
        ActingSubject administrator,
        CancellationToken cancellationToken = default)
    {
        // The arguments are validated even though the answer is always NotFound, so a blank id
        // still throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(subscriptionId);
        ArgumentNullException.ThrowIfNull(administrator);

        // The connector answers no look-up of a subscription's definition; making it again
        // replaces it, which the wording says.
        return Task.FromResult(new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.NotFound, null,
            "The connector answers no look-up of a subscription; making it again replaces it."));
    }

    public async Task<ChangeSubscriptionOutcome> DeleteAsync(
        string remoteDefinitionId,
        ActingSubject administrator,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteDefinitionId);
        ArgumentNullException.ThrowIfNull(administrator);

        try
        {
            // The remote id is used directly as the subscription path segment, the same way
            // CreateAsync builds its path.
            await _mount.Reads.Client.DeleteAsync(
                ConnectorPaths.Subscription(remoteDefinitionId),
                "item-not-found",
                cancellationToken).ConfigureAwait(false);

            // On success the outcome echoes the id it was given, because the delete returns
            // nothing to read back.
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Done, remoteDefinitionId, null);
        }
        catch (ConnectorRefusedException refused)
        {
            // Detail gives three known refusal names their own sentence and quotes any other name.
            // An empty name falls back to the HTTP status, so an empty refusal with status 503
            // reads "The connector refused the subscription (503)."
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Failed, null, Detail(refused));
        }
        catch (HttpRequestException)
        {
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Failed, null,
                "The TYPO3 site could not be reached.");
        }
    }

    // The connector's refusals the administration gives a sentence of their own; anything
    // else as the refusal's name, or its status when it has none.
    private static string Detail(ConnectorRefusedException refused) => refused.Refusal switch
    {
        "bad-request" => "The connector takes an https receiver (or an http one on its own loopback) and a subscription id of letters, digits, '-' and '_' only.",
        "connector-not-configured" => "The connector cannot keep the subscription's key sealed: the TYPO3 site has no encryption key.",
        "change-capture-unavailable" => "The connector's change capture is not open; try again in a moment.",
        var other => "The connector refused the subscription (" + (other.Length > 0 ? other : ((int)refused.Status).ToString(CultureInfo.InvariantCulture)) + ").",
    };
}
