using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Contentful.Webhooks;

/// <summary>
/// Subscribes Contentful to change delivery on the administrator's own space: a "Ixrovik ..." named webhook whose
/// triggers mirror <see cref="ContentfulWebhookPayload.Topics"/> and which posts the identity-only body to the signed
/// callback. Acting administrators use their linked Contentful token; any other subject is reported as unavailable.
/// </summary>
public sealed class ContentfulChangeSubscription : IChangeSubscriptionExtension
{
    private readonly ContentfulItemProvider _provider;
    private readonly Func<ContentfulOrganizationClient> _clients;

    public ContentfulChangeSubscription(ContentfulItemProvider provider, Func<ContentfulOrganizationClient>? clients = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        // Without an injected factory each call builds a fresh client against the configured
        // management base URL; the factory exists so tests can substitute one.
        _clients = clients ?? (() => new ContentfulOrganizationClient(provider.Options.ManagementApiBaseUrl, null));
    }

    /// <summary>
    /// A store binding, when present, overrides the configured space, so instructions and API calls
    /// target the bound space.
    /// </summary>
    private string SpaceId => _provider.StoreBinding?.SpaceId ?? _provider.Options.SpaceId;

    /// <summary>
    /// Same precedence as SpaceId; the webhook filter must name the concrete environment or
    /// deliveries from other environments would be accepted.
    /// </summary>
    private string EnvironmentId => _provider.StoreBinding?.ConcreteEnvironmentId ?? _provider.Options.Environment;

    /// <summary>The paste-in steps: what to type into Contentful, and what it should read back.</summary>
    public ChangeSubscriptionInstructions Instructions(ChangeSubscriptionTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        return new ChangeSubscriptionInstructions(
            target.DefinitionName,
            target.CallbackUrl,
            "X-Ixrovik-Webhook-Key",
            target.Secret,
            ContentfulWebhookPayload.Topics,
            $"sys.environment.sys.id equals {EnvironmentId}",
            ContentfulWebhookPayload.Template().ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            new[]
            {
                $"In Contentful, open the space {SpaceId}: Settings, Webhooks, Add Webhook.",
                $"Name it \"{target.DefinitionName}\" (Ixrovik finds it by this name to turn it off later).",
                $"URL: POST {target.CallbackUrl}",
                "Triggers: select specific triggering events - the topics listed here, and nothing else.",
                $"Filters: sys.environment.sys.id equals {EnvironmentId}.",
                "Headers: add a secret header X-Ixrovik-Webhook-Key with the key shown here (it is shown once).",
                "Payload: customize the webhook payload and paste the payload shown here; it sends identity only, never field values.",
                "Save. The first change Contentful delivers turns instant updates on.",
            });
    }

    /// <summary>Create on the administrator's behalf, in their name (named attribution in Contentful's webhook log).</summary>
    public async Task<ChangeSubscriptionOutcome> CreateAsync(
        ChangeSubscriptionTarget target, ActingSubject administrator, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);

        // A create must carry the key because the secret header is written into the definition
        // here and cannot be read back later.
        if (string.IsNullOrWhiteSpace(target.Secret))
        {
            throw new ArgumentException("A create carries the subscription's key.", nameof(target));
        }

        return await WithAdministratorAsync(administrator, async (client, token) =>
        {
            // Runs with the administrator's own token, so the webhook is attributed to them in
            // Contentful rather than to a service account.
            var definitionId = await client.CreateWebhookAsync(token, SpaceId, Definition(target), cancellationToken).ConfigureAwait(false);
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Done, definitionId, null);
        }).ConfigureAwait(false);
    }

    /// <summary>Locate Ixrovik's single definition by its fixed name.</summary>
    public Task<ChangeSubscriptionOutcome> FindAsync(
        string subscriptionId, ActingSubject administrator, CancellationToken cancellationToken = default)
        => WithAdministratorAsync(administrator, async (client, token) =>
        {
            // The lookup name must match how DefinitionName is formed, "Ixrovik " plus the id, or
            // an existing webhook is reported NotFound.
            var subscription = await client.FindWebhookByNameAsync(token, SpaceId, "Ixrovik " + subscriptionId, cancellationToken).ConfigureAwait(false);
            return subscription is null
                ? new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.NotFound, null, null)
                : new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Done, subscription.Id, null);
        });

    /// <summary>Turn the subscription off on the administrator's behalf - no key is needed to stop it, only to start it.</summary>
    public Task<ChangeSubscriptionOutcome> DeleteAsync(
        string remoteDefinitionId, ActingSubject administrator, CancellationToken cancellationToken = default)
        => WithAdministratorAsync(administrator, async (client, token) =>
        {
            await client.DeleteWebhookAsync(token, SpaceId, remoteDefinitionId, cancellationToken).ConfigureAwait(false);
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Done, remoteDefinitionId, null);
        });

    /// <summary>The definition created on the administrator's behalf: named, its triggers mirroring the delivered topics,
    /// callback signed, and a transformation body carrying identity and nothing else (field values are never asserted).</summary>
    internal JsonObject Definition(ChangeSubscriptionTarget target) => new()
    {
        ["name"] = target.DefinitionName,
        ["url"] = target.CallbackUrl,
        ["topics"] = new JsonArray(ContentfulWebhookPayload.Topics.Select(static topic => (JsonNode)JsonValue.Create(topic)!).ToArray()),
        ["filters"] = new JsonArray(new JsonObject { ["equals"] = new JsonArray(new JsonObject { ["doc"] = "sys.environment.sys.id" }, JsonValue.Create(EnvironmentId)!) }),
        ["headers"] = new JsonArray(new JsonObject
        {
            ["key"] = "X-Ixrovik-Webhook-Key",
            ["value"] = target.Secret,
            ["secret"] = true,
        }),
        ["transformation"] = new JsonObject
        {
            ["method"] = "POST",
            ["contentType"] = "application/json",
            ["body"] = ContentfulWebhookPayload.Template(),
        },
        ["active"] = true,
    };

    private async Task<ChangeSubscriptionOutcome> WithAdministratorAsync(
        ActingSubject administrator, Func<ContentfulOrganizationClient, string, Task<ChangeSubscriptionOutcome>> call)
    {
        ArgumentNullException.ThrowIfNull(administrator);

        // Only administrators get a token; every other subject kind falls through to
        // SubjectUnavailable without contacting Contentful.
        var token = administrator.Kind == ActingSubjectKind.Person ? _provider.LinkedTokenOf(administrator) : null;

        // A missing or blank linked token is reported as an outcome rather than thrown, so callers
        // handle it like the other statuses.
        if (string.IsNullOrWhiteSpace(token))
        {
            return new ChangeSubscriptionOutcome(
                ChangeSubscriptionStatus.NotLinked,
                null,
                "your Contentful account is not linked for this space");
        }

        // The client is disposed after the single call whether it succeeds or throws.
        using var client = _clients();

        try
        {
            return await call(client, token).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            // Unauthorized is mapped to PermissionDenied because managing webhooks needs the space
            // admin role; the exception message is not passed on.
            return new ChangeSubscriptionOutcome(
                ChangeSubscriptionStatus.Refused,
                null,
                "Contentful refused your account (managing webhooks needs the space admin role)");
        }
        catch (HttpRequestException exception)
        {
            // Transport failures become Unreachable with the exception's message; other exceptions
            // propagate to the caller.
            return new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Failed, null, exception.Message);
        }
    }
}
