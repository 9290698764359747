/*
 * Middleware that takes webhook POSTs before later steps run, passing the path's last part as the
 * subscription id. ReceiveAsync then checks the delivery in a fixed order: id, live subscription,
 * key, rate limits, the store's inbound extension, body size and parse. Only a delivery that
 * passes every check reaches AcceptAsync. Refusals caused by the key, the missing extension or the
 * parse are recorded on the subscription. The rate counters are static, so every request in the
 * process shares them.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// The door CMS webhooks post to, <c>POST /ixrovik/webhooks/{subscriptionId}</c>, ahead of the
/// sign-in step: a delivery counts only when it carries the subscription's key in
/// <see cref="ChangeSubscriptionTarget.KeyHeaderName"/> (the current one, or the previous one while its
/// grace lasts), stays within the rate limits and parses as the store's own. It is then kept in
/// the inbox and the inbox's readers are woken.
/// </summary>
internal static class ContentWebhookReceiver
{
    internal const string PathPrefix = "/ixrovik/webhooks/";

    /// <summary>The largest delivery body read.</summary>
    internal const int MaxBodyChars = 1024 * 1024;

    /// <summary>
    /// One entry per bucket, holding a whole-minute number and that minute's count; entries are
    /// overwritten when a new minute starts, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Minute, int Count)> Counts = new(StringComparer.Ordinal);

    public static WebApplication UseIxrovikWebhookReceiver(this WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        app.Use(async (context, next) =>
        {
            // StartsWithSegments matches on a segment boundary and hands back the remainder, so
            // "/ixrovik/webhooks/abc/" yields "abc". Without a registered webhook store the
            // request passes on untouched.
            if (HttpMethods.IsPost(context.Request.Method)
                && context.Request.Path.StartsWithSegments(PathPrefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase, out var rest)
                && context.RequestServices.GetService<IContentWebhookStore>() is not null)
            {
                await ReceiveAsync(context, rest.Value?.Trim('/')).ConfigureAwait(false);
                // The request is answered here and never reaches the middleware after this one.
                return;
            }

            await next(context).ConfigureAwait(false);
        });
        return app;
    }

    /// <summary>Answers one delivery: 202 kept, 200 already kept, 401 wrong key, 404/410 no live subscription, 400 refused, 429 too many.</summary>
    internal static async Task ReceiveAsync(HttpContext context, string? id)
    {
        var services = context.RequestServices;
        var store = services.GetRequiredService<IContentWebhookStore>();
        var time = services.GetService<TimeProvider>() ?? TimeProvider.System;
        var cancellationToken = context.RequestAborted;
        var now = time.GetUtcNow().UtcDateTime;
        // An id that is not a Guid answers 404 and records nothing, since there is no subscription
        // to record it on.
        if (!Guid.TryParse(id, out var subscriptionId))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        var subscription = await store.GetAsync(subscriptionId, cancellationToken).ConfigureAwait(false);
        // A missing subscription and one that is no longer live both answer 410.
        if (subscription is null || !subscription.IsLive)
        {
            context.Response.StatusCode = StatusCodes.Status410Gone;
            return;
        }

        var key = KeyOf(subscription, context.Request.Headers[ChangeSubscriptionTarget.KeyHeaderName].ToString(), now);
        if (key is null)
        {
            // The key is checked before the rate limits, so deliveries with a wrong key do not use
            // up a subscription's quota.
            await store.RecordRefusalAsync(subscriptionId, "A delivery came without the webhook key.", now, cancellationToken).ConfigureAwait(false);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        var limits = services.GetService<ContentWebhookRateLimits>();
        // && binds tighter than ||, so the address bucket is counted only when the subscription
        // bucket allowed the delivery and a per-address limit is set. A delivery refused by its
        // address has still been counted against the subscription.
        if (limits is not null
            && (!Take("s:" + subscriptionId.ToString("N"), limits.DeliveriesPerMinute, now)
                || limits.DeliveriesPerMinutePerAddress is { } perAddress
                && !Take("a:" + context.Connection.RemoteIpAddress, perAddress, now)))
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            return;
        }

        var inbound = services.GetService<IContentExtensions>()?.Of<IInboundChangeExtension>(subscription.StoreId);
        if (inbound is null)
        {
            await store.RecordRefusalAsync(subscriptionId, "The store takes no deliveries on this node.", now, cancellationToken).ConfigureAwait(false);
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        string body;
        using (var reader = new StreamReader(context.Request.Body))
        {
            // The buffer holds one char more than the limit, so a body of exactly 1,048,576 chars
            // is read whole, while one of 1,048,577 fills the buffer and gets 413 without a
            // recorded refusal.
            var buffer = new char[MaxBodyChars + 1];
            var read = await reader.ReadBlockAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read > MaxBodyChars)
            {
                context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                return;
            }

            body = new string(buffer, 0, read);
        }

        // The key header is removed so the parser never sees the secret. Lookups in the resulting
        // dictionary ignore case.
        var headers = context.Request.Headers
            .Where(header => !string.Equals(header.Key, ChangeSubscriptionTarget.KeyHeaderName, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(header => header.Key, header => header.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        var parse = inbound.Parse(new InboundDelivery(subscription.StoreId, headers, body));
        if (parse.Refusal is { } refusal)
        {
            // The recorded reason is the refusal, followed by ": " and the detail when the parser
            // gives one.
            await store.RecordRefusalAsync(subscriptionId, refusal + (parse.Detail is { } detail ? ": " + detail : string.Empty), now, cancellationToken)
                .ConfigureAwait(false);
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        // key.Value tells the store whether the current key (true) or the previous key (false) was
        // presented.
        var accepted = await store.AcceptAsync(
            subscriptionId,
            parse.Changes.Select(ContentWebhookInboxEntry.Of).ToList(),
            key.Value,
            now,
            cancellationToken).ConfigureAwait(false);
        switch (accepted)
        {
            case ContentWebhookAcceptance.Gone:
                context.Response.StatusCode = StatusCodes.Status410Gone;
                break;
            case ContentWebhookAcceptance.Duplicate:
                context.Response.StatusCode = StatusCodes.Status200OK;
                break;
            default:
                // Readers are woken only for a newly kept delivery, not for a duplicate or a gone
                // subscription.
                services.GetService<ContentWebhookSignal>()?.Wake();
                context.Response.StatusCode = StatusCodes.Status202Accepted;
                break;
        }
    }

    /// <summary>
    /// True when <paramref name="presented"/> is the current key, false when it is the previous
    /// one still within its grace, null when it is neither. Hashes are compared in fixed time.
    /// </summary>
    internal static bool? KeyOf(ContentWebhookSubscription subscription, string? presented, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(presented))
            return null;
        var hash = ContentWebhookSecrets.Hash(presented);
        if (CryptographicOperations.FixedTimeEquals(hash, subscription.SecretHash))
            return true;
        // The previous key counts only while now is strictly before its end; at the end instant
        // itself it is refused.
        if (subscription.PreviousSecretHash is { } previous
            && subscription.PreviousValidUntilUtc is { } until
            && nowUtc < until
            && CryptographicOperations.FixedTimeEquals(hash, previous))
            return false;
        return null;
    }

    /// <summary>Counts one delivery against a per-minute limit; false once the minute's limit is reached.</summary>
    private static bool Take(string bucket, int perMinute, DateTime nowUtc)
    {
        // Windows are fixed whole minutes since DateTime's epoch, not sliding ones. With a limit
        // of 60, the 61st delivery in a minute makes the count 61 and is refused. The first
        // delivery of the next minute restarts the count at 1.
        var minute = nowUtc.Ticks / TimeSpan.TicksPerMinute;
        var counted = Counts.AddOrUpdate(
            bucket,
            (minute, 1),
            (_, current) => current.Minute == minute ? (minute, current.Count + 1) : (minute, 1));
        // The count grows even for refused deliveries, and a limit of zero or less refuses every
        // delivery.
        return counted.Count <= perMinute;
    }
}
