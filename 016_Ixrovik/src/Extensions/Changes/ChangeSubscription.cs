namespace Ixrovik.Extensions.Changes;

/// <summary>
/// The listener provisioned for one store, in store-neutral terms.
///
/// A remote definition is recognised by its name, which is all the identity the engine
/// records. There is deliberately no stored flag saying a subscription is active.
/// </summary>
public sealed class ChangeSubscriptionTarget
{
    /// <summary>
    /// The header the engine attaches to every delivery, carrying the secret.
    /// </summary>
    public const string KeyHeaderName = "X-Ixrovik-Webhook-Key";

    /// <summary>Tells Ixrovik's own definitions apart from ones a person made.</summary>
    public const string DefinitionNamePrefix = "Ixrovik ";

    public ChangeSubscriptionTarget(string subscriptionId, string callbackUrl, string secret)
    {
        if (string.IsNullOrWhiteSpace(subscriptionId))
            throw new ArgumentException("A subscription id is required.", nameof(subscriptionId));
        if (string.IsNullOrWhiteSpace(callbackUrl))
            throw new ArgumentException("A callback URL is required.", nameof(callbackUrl));

        SubscriptionId = subscriptionId;
        CallbackUrl = callbackUrl;
        // The secret is not checked here, unlike the id and URL, so it may be null or empty.
        Secret = secret;
    }

    /// <summary>The engine-native subscription id, which is how the registry matches remote definitions.</summary>
    public string SubscriptionId { get; }

    public string CallbackUrl { get; }

    public string Secret { get; }

    /// <summary>
    /// The human-facing listener name. Carries the subscription id, which both identifies it and lets
    /// this extension tell its own definition from one a person made in the CMS.
    /// </summary>
    public string DefinitionName => DefinitionNamePrefix + SubscriptionId;
}

/// <summary>
/// What a subscription must look like once it is committed, rendered for whoever commits it.
/// </summary>
public sealed class ChangeSubscriptionInstructions
{
    public ChangeSubscriptionInstructions(
        string name,
        string callbackUrl,
        string keyHeaderName,
        string secret,
        IReadOnlyList<string> topics,
        string filter,
        string payloadTemplate,
        IReadOnlyList<string> steps)
    {
        Name = name;
        CallbackUrl = callbackUrl;
        KeyHeaderName = keyHeaderName;
        Secret = secret;
        // Null lists become empty, so readers can always enumerate Topics and Steps.
        Topics = topics ?? Array.Empty<string>();
        Filter = filter;
        PayloadTemplate = payloadTemplate;
        Steps = steps ?? Array.Empty<string>();
    }

    public string Name { get; }

    public string CallbackUrl { get; }

    public string KeyHeaderName { get; }

    public string Secret { get; }

    /// <summary>The topics the definition listens to.</summary>
    public IReadOnlyList<string> Topics { get; }

    /// <summary>
    /// The filter in the engine's own grammar, or null where there is none.
    /// </summary>
    public string? Filter { get; }

    public string PayloadTemplate { get; }

    /// <summary>The steps that commit the definition.</summary>
    public IReadOnlyList<string> Steps { get; }
}

/// <summary>What the engine is holding after provisioning, finding or removing the listeners.</summary>
public sealed class ChangeSubscriptionOutcome
{
    public ChangeSubscriptionOutcome(
        ChangeSubscriptionStatus status,
        string? remoteDefinitionId = null,
        string? detail = null)
    {
        Status = status;
        // A blank remote id becomes null, so "no definition" has one form.
        RemoteDefinitionId = string.IsNullOrWhiteSpace(remoteDefinitionId) ? null : remoteDefinitionId;
        Detail = detail;
    }

    public ChangeSubscriptionStatus Status { get; }

    public string? RemoteDefinitionId { get; }

    public string? Detail { get; }
}
