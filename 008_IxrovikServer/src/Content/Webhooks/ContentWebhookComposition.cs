/*
 * Registers the instant-updates services as singletons and wires them to each other. Most use
 * TryAddSingleton, so a registration the host made earlier wins, while SettleOwner and
 * InboxFollower use AddSingleton and are then run as hosted services by resolving that same
 * instance. One ContentWebhookSignal is shared: ChangeLogInbox wakes it after keeping new changes,
 * and InboxFollower is built with it. Extensions, stores and the recorder are passed as lambdas,
 * so they are looked up when called rather than when the singletons are built. The settler and the
 * follower each subscribe to store-invalidated events on the content event bus as they are built.
 */
using Ixrovik.Changes;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Microsoft.Extensions.Hosting;
using Ixrovik.Integrations.Kit;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// The server-side hosts of instant updates: the subscription store, the edit recorder, the
/// change log, the inbox, and the push-back follower. All compose against the content service
/// contracts plus the leaf edit-recorder contract.
/// </summary>
internal static class ContentWebhookComposition
{
    /// <summary>Registers the instant-updates hosts against the content store and the schema connection string.</summary>
    public static IServiceCollection AddIxrovikContentWebhooks(
        this IServiceCollection services,
        string connectionString)
    {
        // The connection string is captured by this closure and by the outside-edit store's, so
        // both SQL stores use the same database.
        services.TryAddSingleton<IContentWebhookStore>(_ => new SqlContentWebhookStore(connectionString));
        // Singleton, so the instance the inbox wakes is the same one the follower holds.
        services.TryAddSingleton<ContentWebhookSignal>();
        // TryAdd lets a host supply its own limits by registering them before this call.
        services.TryAddSingleton<ContentWebhookRateLimits>(_ =>
            new ContentWebhookRateLimits(300, null));
        // The kit's change-log inbox: the route door keeps remote parcels through it. Durable
        // and authorized -- only a live subscription row's store keeps anything.
        services.TryAddSingleton<IChangeLogInbox>(static sp => new ChangeLogInbox(
            sp.GetRequiredService<IContentWebhookStore>(),
            sp.GetRequiredService<ContentWebhookSignal>(),
            sp.GetService<TimeProvider>() ?? TimeProvider.System));
        services.TryAddSingleton<IOutsideEditStore>(_ => new SqlOutsideEditStore(connectionString));
        services.TryAddSingleton<ContentWebhookSubscriptions>(sp =>
        {
            // GetService returns null when nothing is registered, so these lambdas can yield null
            // at call time instead of failing here.
            ContentWebhookSubscriptions turnOn = new(
                sp.GetRequiredService<IContentWebhookStore>(),
                extensions: () => sp.GetService<IContentExtensions>(),
                stores: () => sp.GetService<IContentStores>(),
                time: sp.GetService<TimeProvider>() ?? TimeProvider.System,
                logger: sp.GetRequiredService<ILoggerFactory>().CreateLogger<ContentWebhookSubscriptions>());

            // The outside edits still waiting on a store, older than the pending warning.
            IOutsideEditStore outside = sp.GetRequiredService<IOutsideEditStore>();
            // The time provider is resolved once here, but the cutoff is computed on every call:
            // the current UTC time minus OutsideEditSettler.PendingWarning, so only edits older
            // than that span are reported as waiting.
            TimeProvider time = sp.GetService<TimeProvider>() ?? TimeProvider.System;
            // Installed before the instance is returned, so every consumer of the singleton gets
            // it with the waiting facts already attached.
            turnOn.UseWaitingFacts(async (store, cancellationToken) =>
                await outside.WaitingAsync(
                        store,
                        time.GetUtcNow().UtcDateTime - OutsideEditSettler.PendingWarning,
                        cancellationToken)
                    .ConfigureAwait(false));
            return turnOn;
        });

        // The journal takes the subscriptions singleton, so resolving the journal first builds the
        // subscriptions service.
        services.TryAddSingleton<ILocalWriteJournal>(sp => new SqlLocalWriteJournal(
            sp.GetRequiredService<ContentWebhookSubscriptions>(),
            sp.GetRequiredService<IOutsideEditStore>(),
            sp.GetService<TimeProvider>() ?? TimeProvider.System,
            sp.GetRequiredService<ILogger<SqlLocalWriteJournal>>()));
        services.TryAddSingleton<OutsideEditSettler>(sp =>
        {
            OutsideEditSettler settler = new(
                sp.GetRequiredService<IContentWebhookStore>(),
                sp.GetRequiredService<IOutsideEditStore>(),
                extensions: () => sp.GetService<IContentExtensions>(),
                stores: () => sp.GetService<IContentStores>(),
                recorder: () => sp.GetService<IOutsideEditRecorder>(),
                time: sp.GetService<TimeProvider>() ?? TimeProvider.System,
                logger: sp.GetRequiredService<ILoggerFactory>().CreateLogger<OutsideEditSettler>());

            // Falls back to the shared static bus when the container has no bus of its own.
            IContentEventBus bus = sp.GetService<IContentEventBus>() ?? ContentEventBus.Instance;
            // The subscription happens inside the factory, so it only exists once the settler is
            // first resolved; the handler passes the store name and the event time converted to a
            // UTC DateTime.
            bus.Subscribe<ContentStoreInvalidatedEvent>(
                ContentEventPhase.Notification,
                invalidated => settler.NoteStoreInvalidated(invalidated.StoreName, invalidated.OccurredAtUtc.UtcDateTime));
            return settler;
        });

        // Unlike the TryAdd calls above, AddSingleton adds another registration every time this
        // method runs.
        services.AddSingleton<SettleOwner>(sp => new SettleOwner(
            sp.GetRequiredService<OutsideEditSettler>(),
            connectionString,
            sp.GetService<TimeProvider>() ?? TimeProvider.System,
            sp.GetRequiredService<ILogger<SettleOwner>>()));
        // Resolving the registered singleton makes the host run the same instance other code
        // resolves, rather than a second one.
        services.AddHostedService(sp => sp.GetRequiredService<SettleOwner>());

        services.AddSingleton<InboxFollower>(sp =>
        {
            InboxFollower follower = new(
                sp.GetRequiredService<IContentWebhookStore>(),
                contentExtensions: () => sp.GetService<IContentExtensions>(),
                signal: sp.GetRequiredService<ContentWebhookSignal>(),
                time: sp.GetService<TimeProvider>() ?? TimeProvider.System,
                logger: sp.GetRequiredService<ILogger<InboxFollower>>());

            IContentEventBus bus = sp.GetService<IContentEventBus>() ?? ContentEventBus.Instance;
            // Only the store name is forwarded here; the follower gets no event time.
            bus.Subscribe<ContentStoreInvalidatedEvent>(
                ContentEventPhase.Notification,
                invalidated => follower.NoteStoreInvalidated(invalidated.StoreName));
            return follower;
        });
        services.AddHostedService(sp => sp.GetRequiredService<InboxFollower>());

        // Returned for call chaining.
        return services;
    }
}
