/*
 * Manages the Magnolia author's change deliveries for one installation through the connector.
 * Instructions describes what the subscription sends and which header carries its key. CreateAsync
 * puts a subscription at the connector under the target's id with the callback address and secret,
 * and DeleteAsync removes one. Both turn a connector refusal or an unreachable author into a
 * Failed outcome with a readable reason from Detail, while any other exception, cancellation
 * included, propagates. FindAsync answers without sending any request.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using SubscriptionAnswer = Ixrovik.Typo3.Protocol.Answers.SubscriptionAnswer;

namespace Ixrovik.Magnolia.Changes;

/// <summary>
/// Subscribes this installation to the Magnolia connector's change log: the connector
/// delivers each change it records to the callback address, under the subscription's key.
/// </summary>
internal sealed class MagnoliaChangeSubscription : IChangeSubscriptionExtension
{
    private readonly MagnoliaMount _mount;

    public MagnoliaChangeSubscription(MagnoliaMount mount)
    {
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
    }

    public ChangeSubscriptionInstructions Instructions(ChangeSubscriptionTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        return new(
            target.DefinitionName,
            target.CallbackUrl,
            "X-Ixrovik-Webhook-Key",
            target.Secret,
            ["Every change the Ixrovik connector records (its change log)."],
            filter: null,
            payloadTemplate: null,
            steps: ["Ixrovik sets up the Magnolia author's deliveries itself, through the Ixrovik connector; there is nothing to enter in Magnolia.", "If it could not: check the connector on the CMS Integrations card (its change capture and its evidence key), make sure the author reaches this callback address over https, then turn instant updates on again."]);
    }

    public async Task<ChangeSubscriptionOutcome> CreateAsync(ChangeSubscriptionTarget target, ActingSubject administrator, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(administrator);
        // A missing or blank secret fails here, before any request is made.
        if (string.IsNullOrWhiteSpace(target.Secret))
            return new(ChangeSubscriptionStatus.Failed, null, "The subscription has no key to give the connector.");
        try
        {
            // A PUT to the path built from the subscription id. The outcome reports the id from
            // the connector's answer, not target.SubscriptionId.
            var set = await _mount.Reads.Client.PutAsync<SubscriptionAnswer>(
                ConnectorPaths.Subscription(target.SubscriptionId),
                new SubscriptionRequest(target.CallbackUrl, target.Secret),
                cancellationToken).ConfigureAwait(false);
            return new(ChangeSubscriptionStatus.Done, set.Id, null);
        }
        catch (ConnectorRefusedException refused)
        {
            return new(ChangeSubscriptionStatus.Failed, null, Detail(refused));
        }
        catch (HttpRequestException)
        {
            return new(ChangeSubscriptionStatus.Failed, null, "The Magnolia author could not be reached.");
        }
    }

    public Task<ChangeSubscriptionOutcome> FindAsync(string subscriptionId, ActingSubject administrator, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subscriptionId);
        ArgumentNullException.ThrowIfNull(administrator);
        // Every call gets Refused without contacting the author.
        return Task.FromResult(new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Refused, null,
            "The connector answers no look-up of a subscription; making it again replaces it."));
    }

    public async Task<ChangeSubscriptionOutcome> DeleteAsync(string remoteDefinitionId, ActingSubject administrator, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteDefinitionId);
        ArgumentNullException.ThrowIfNull(administrator);
        try
        {
            await _mount.Reads.Client.DeleteAsync(ConnectorPaths.Subscription(remoteDefinitionId), "not-found", cancellationToken)
                .ConfigureAwait(false);
            // Done reports the id that was asked for, since no answer body is read from the
            // delete.
            return new(ChangeSubscriptionStatus.Done, remoteDefinitionId, null);
        }
        catch (ConnectorRefusedException refused)
        {
            return new(ChangeSubscriptionStatus.Failed, null, Detail(refused));
        }
        catch (HttpRequestException)
        {
            return new(ChangeSubscriptionStatus.Failed, null, "The Magnolia author could not be reached.");
        }
    }

    /// <summary>
    /// Known refusal codes get a specific message, and any other code is quoted. An empty code
    /// falls back to the numeric status, formatted invariantly: an empty refusal with status 503
    /// gives "The connector refused the subscription (503).".
    /// </summary>
    private static string Detail(ConnectorRefusedException refused) => refused.Refusal switch
    {
        "bad-request" => "The connector takes an https receiver (or an http one on its own loopback) only.",
        "evidence-key-missing" => "The connector has no evidence key to keep the subscription's key sealed with.",
        "change-capture-unavailable" => "The connector's change capture is not open; try again in a moment.",
        _ => "The connector refused the subscription (" + (refused.Refusal.Length > 0 ? refused.Refusal : ((int)refused.Status).ToString(System.Globalization.CultureInfo.InvariantCulture)) + ").",
    };
}
