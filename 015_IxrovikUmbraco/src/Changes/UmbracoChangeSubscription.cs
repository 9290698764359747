/*
 * Registers Ixrovik with the Ixrovik.Umbraco package on a site, so that document changes are
 * pushed to a callback instead of waiting for a pull. Instructions builds the manual steps and a
 * JSON body for a person to follow. CreateAsync, FindAsync and DeleteAsync call the package's
 * subscription endpoint through AsAdministratorAsync. That helper picks gateways according to the
 * mount's attribution mode and turns Umbraco refusals into outcome statuses. Subscriptions are
 * named by GUID; Find and Delete answer an unparseable id without any remote call.
 */
using System.Text.Json;

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Changes;

/// <summary>
/// Creates, finds, and removes the mount's Umbraco-side registration of Ixrovik, so a document
/// change reaches it as a push rather than as the next pull. One per site, and a site with no
/// Ixrovik.Umbraco package simply does not have one.
/// </summary>
internal sealed class UmbracoChangeSubscription : IChangeSubscriptionExtension
{
    /// <summary>
    /// Web defaults give camelCase member names, and indentation keeps the shown payload template
    /// readable for the person pasting it.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly UmbracoMount _mount;

    public UmbracoChangeSubscription(UmbracoMount mount)
    {
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
    }

    public ChangeSubscriptionInstructions Instructions(ChangeSubscriptionTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // GetLeftPart(Authority) keeps only the scheme, host and port and drops any path, so the
        // steps point at the site root where the back office lives.
        string site = _mount.PublicBaseUri.GetLeftPart(UriPartial.Authority);
        string resource = "/umbraco/ixrovik/subscriptions/" + target.SubscriptionId;
        // With no secret known yet, placeholder text stands in for the key, so the template still
        // shows where the key goes.
        string body = JsonSerializer.Serialize(
            new IxrovikSubscriptionDefinition(target.CallbackUrl, target.Secret ?? "<the key shown here>"),
            Indented);

        return new ChangeSubscriptionInstructions(
            target.DefinitionName,
            target.CallbackUrl,
            "X-Ixrovik-Webhook-Key",
            target.Secret,
            new[] { "Every document and media change the Ixrovik.Umbraco package journals" },
            filter: null,
            payloadTemplate: body,
            steps: new[]
            {
                "Sign in to the Umbraco back office of " + site + " as a member of the Administrators group.",
                $"Open {site}/umbraco/swagger, choose the Ixrovik document and authorize.",
                $"Call PUT {resource} with the body shown here (the callback URL and the key; the key is shown once).",
                "The site then delivers every change its journal records; the first delivery turns instant updates on."
            });
    }

    public Task<ChangeSubscriptionOutcome> CreateAsync(
        ChangeSubscriptionTarget target, ActingSubject administrator, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A create sends the key to Umbraco, so a blank or whitespace key throws here before any
        // gateway is chosen or called.
        if (string.IsNullOrWhiteSpace(target.Secret)) throw new ArgumentException("A create carries the subscription's key.", nameof(target));

        // Unlike Find and Delete, a create throws on an id that is not a GUID, or that is the
        // empty GUID, instead of returning an outcome.
        Guid id = SubscriptionId(target.SubscriptionId);
        // The put is keyed by Ixrovik's id, so repeating a create names the same registration
        // rather than adding one.
        return AsAdministratorAsync(administrator, async gateways =>
        {
            IxrovikSubscription subscription = await gateways.Package.PutSubscriptionAsync(
                id, new IxrovikSubscriptionDefinition(target.CallbackUrl, target.Secret), cancellationToken).ConfigureAwait(false);
            // The "D" format is hyphenated, which Guid.TryParse in FindAsync and DeleteAsync reads
            // back when given this id later.
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Done, subscription.Id.ToString("D"), detail: null);
        });
    }

    public Task<ChangeSubscriptionOutcome> FindAsync(
        string subscriptionId, ActingSubject administrator, CancellationToken cancellationToken = default)
    {
        // Umbraco names a subscription by Ixrovik's subscription id (a GUID). One that does not parse names none.
        if (!Guid.TryParse(subscriptionId, out Guid id)) return Task.FromResult(new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.NotFound, remoteDefinitionId: null, detail: null));

        return AsAdministratorAsync(administrator, async gateways =>
        {
            try
            {
                // A missing registration arrives as a NotFound refusal, caught below. Any other
                // refusal reaches the mapping in AsAdministratorAsync.
                IxrovikSubscription subscription = await gateways.Package.GetSubscriptionAsync(id, cancellationToken).ConfigureAwait(false);
                return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Done, subscription.Id.ToString("D"), detail: null);
            }
            catch (UmbracoRefusedException refused) when (refused.Kind == UmbracoRefusalKind.NotFound)
            {
                return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.NotFound, remoteDefinitionId: null, detail: null);
            }
        });
    }

    public Task<ChangeSubscriptionOutcome> DeleteAsync(
        string remoteDefinitionId, ActingSubject administrator, CancellationToken cancellationToken = default)
    {
        // A delete Ixrovik cannot name in Umbraco's terms still succeeds: the registration may already be gone.
        if (!Guid.TryParse(remoteDefinitionId, out Guid id))
        {
            // Nothing is sent to Umbraco here; the unparseable id is echoed back unchanged.
            return Task.FromResult(new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Done, remoteDefinitionId: remoteDefinitionId, detail: null));
        }

        return AsAdministratorAsync(administrator, async gateways =>
        {
            try
            {
                // A NotFound refusal is swallowed, so deleting the same registration twice still
                // reports Done.
                await gateways.Package.DeleteSubscriptionAsync(id, cancellationToken).ConfigureAwait(false);
            }
            catch (UmbracoRefusedException refused) when (refused.Kind == UmbracoRefusalKind.NotFound)
            {
            }
            // The caller's id is echoed, since a delete returns no definition of its own.
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Done, remoteDefinitionId, detail: null);
        });
    }

    private async Task<ChangeSubscriptionOutcome> AsAdministratorAsync(
        ActingSubject administrator, Func<UmbracoGateways, Task<ChangeSubscriptionOutcome>> call)
    {
        ArgumentNullException.ThrowIfNull(administrator);

        UmbracoGateways gateways;
        // In linked-person mode the call runs as the administrator's own Umbraco account; in any
        // other mode it uses the mount's service gateways.
        if (_mount.Attribution == UmbracoAttribution.LinkedPerson)
        {
            // Someone registers the webhook as themself: the same link, the same revocation rule as a write,
            // since a subscription is configuration the administrator is in charge of.
            if (administrator.Kind != ActingSubjectKind.Person
                || string.IsNullOrWhiteSpace(administrator.SubjectId)
                || _mount.PersonGateways is null
                || _mount.PersonLinkOf(administrator) is not { State: UmbracoPersonLinkState.Linked, Incarnation: { } incarnation })
            {
                // Any failed check returns NotLinked without contacting Umbraco. Examples are a
                // non-person subject, a blank subject id, no person gateways, or a link that is
                // not Linked or has no incarnation.
                return new ChangeSubscriptionOutcome(
                    ChangeSubscriptionStatus.NotLinked,
                    remoteDefinitionId: null,
                    detail: "your Umbraco account is not linked for this site");
            }
            // PersonGateways was tested for null in the condition above, and incarnation is the
            // one taken from the matching link.
            gateways = _mount.PersonGateways!.GatewaysFor(administrator, incarnation);
        }
        else
        {
            gateways = _mount.Service;
        }

        try
        {
            // Only UmbracoRefusedException is translated into an outcome; any other exception,
            // cancellation included, reaches the caller.
            return await call(gateways).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            // A subscription crosses the same lines a write does, but where it has no specific Ixrovik answer of its own.
            ChangeSubscriptionStatus status;
            string? message;
            switch (refused.Kind)
            {
                // Forbidden and CredentialRejected both map to Refused, but their messages differ:
                // one blames the person's group and the other the mount's credential.
                case UmbracoRefusalKind.Forbidden:
                    status = ChangeSubscriptionStatus.Refused;
                    message = "Umbraco refused the account (setting up instant updates needs Umbraco's Administrators group)";
                    break;
                case UmbracoRefusalKind.LinkMissing:
                case UmbracoRefusalKind.LinkBroken:
                    status = ChangeSubscriptionStatus.NotLinked;
                    message = "your Umbraco sign-in has expired or was revoked";
                    break;
                case UmbracoRefusalKind.CredentialRejected:
                    status = ChangeSubscriptionStatus.Refused;
                    message = "Umbraco rejected the mount's API credential";
                    break;
                case UmbracoRefusalKind.PackageMissing:
                    status = ChangeSubscriptionStatus.Failed;
                    message = "the site has no Ixrovik.Umbraco package with subscriptions";
                    break;
                // A refusal kind not listed here, NotFound included, becomes Failed and carries
                // Umbraco's own reason text.
                default:
                    status = ChangeSubscriptionStatus.Failed;
                    message = refused.Refusal.Reason;
                    break;
            }
            // Every refusal outcome has a null remote id, even for a delete that was given one.
            return new ChangeSubscriptionOutcome(status, remoteDefinitionId: null, message);
        }
    }

    private static Guid SubscriptionId(string subscriptionId)
    {
        // The empty GUID is rejected along with unparseable text, so
        // "00000000-0000-0000-0000-000000000000" throws just as "abc" does.
        if (!Guid.TryParse(subscriptionId, out Guid id) || id == Guid.Empty)
        {
            throw new ArgumentException("An Umbraco subscription is named by Ixrovik's subscription id (a GUID).", nameof(subscriptionId));
        }
        return id;
    }
}
