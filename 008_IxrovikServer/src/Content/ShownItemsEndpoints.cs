using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Server.Content.Webhooks;

namespace Ixrovik.Server.Content;

/// <summary>
/// Served to whoever is signed in: asks a shown-items check which of a page's rows
/// changed underneath it, in a contract store's terms, and says nothing about any
/// row that did not — a change of <i>some</i> item is the one fact a subscriber can
/// tell apart from its own late reply. Answers nothing on anonymous — the client
/// runs it only where the menu command is offered — and editorial pages never call
/// it.
/// </summary>
/// <remarks>
/// The chord's inverse: the store pushes nothing; the client names what it shows and
/// the store folds its newest version through the item's routes, exactly as a
/// resolution does, against the subject the client is served for.
/// </remarks>
internal static class ShownItemsEndpoints
{
    public const string Path = "/ixrovik/content/revalidate";

    /// <summary>A page shows rows, not catalogues.</summary>
    public const int MaxItems = 200;

    internal const int DefaultIntervalMs = 15_000;

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static void MapShownItems(this WebApplication app)
    {
        // One budget for every dispatch of the endpoint, so a client that
        // recreates the component still shares its quota.
        var budget = new ShownItemsBudget(app.Services.GetService<TimeProvider>());
        app.MapPost(Path, Task<IResult> (HttpContext context) => RevalidateAsync(context, budget));
    }

    internal static async Task<IResult> RevalidateAsync(HttpContext context, ShownItemsBudget budget)
    {
        // Authentication is checked before the body is read, so an anonymous caller never makes
        // the server parse JSON.
        if (!IsAuthenticated(context))
        {
            return Results.Unauthorized();
        }

        if (!context.Request.HasJsonContentType())
        {
            return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
        }

        ShownItemsRequest? request;
        try
        {
            request = await context.Request.ReadFromJsonAsync<ShownItemsRequest>(
                SerializerOptions,
                context.RequestAborted).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Malformed JSON is turned into a 400. Cancellation and other read errors are not
            // caught here.
            return Results.BadRequest();
        }

        if (request?.Items is null)
        {
            return Results.BadRequest();
        }

        // More than a page is a caller building a catalogue, not rendering one.
        // Refusing, never truncating, so the count is not a lie about which rows
        // were examined — nothing beneath is asked after the cut.
        if (request.Items.Count > MaxItems)
        {
            return Results.Json(new { max = MaxItems }, SerializerOptions, statusCode: StatusCodes.Status413RequestEntityTooLarge);
        }

        // The subject the client is served for, resolved per request — a poll for a
        // signed-out client answers nothing.
        var person = PersonReadActionScope.PersonOf(context);
        if (person is null)
        {
            return Results.Unauthorized();
        }

        // A page's fifteen-second poll sends four refs a minute of its own — the
        // budget is volume ordinary use cannot reach, not one a page is asked to
        // refresh under. Filled, the call is not made at all: the scans behind a
        // store's answer are the entry's price, and refusing the remainder is what
        // keeps a caller queuing past the budget from becoming that work late.
        if (!budget.TryTake(person, request.Items.Count, out var retryAfter))
        {
            // Retry-After counts whole seconds to the next minute boundary, formatted without
            // culture so a server locale cannot change it.
            context.Response.Headers.RetryAfter = retryAfter.ToString(CultureInfo.InvariantCulture);
            return Results.Json(new { maxPerMinute = ShownItemsBudget.ItemsPerMinute }, SerializerOptions, statusCode: StatusCodes.Status429TooManyRequests);
        }

        var subscriptions = context.RequestServices.GetService<ContentWebhookSubscriptions>();
        var extensions = context.RequestServices.GetService<Ixrovik.Content.Contracts.IContentExtensions>();
        var logger = context.RequestServices
            .GetService<ILoggerFactory>()
            ?.CreateLogger(typeof(ShownItemsEndpoints));

        // With no subscriptions service every store reports DefaultIntervalMs. Otherwise each
        // store's interval is read with this request's abort token.
        var answer = await RevalidateAsync(
            extensions,
            request,
            person,
            logger,
            context.RequestAborted,
            subscriptions is null ? null : store => subscriptions.IntervalMsAsync(store, context.RequestAborted)).ConfigureAwait(false);

        return Results.Json(answer, SerializerOptions);
    }

    /// <summary>
    /// The endpoint's decisions over an already-resolved store and answer, so the
    /// grouping and the never-time-out answer a store that no longer implements the
    /// check are pinned down directly.
    /// </summary>
    internal static async Task<ShownItemsAnswer> RevalidateAsync(
        Ixrovik.Content.Contracts.IContentExtensions? extensions,
        ShownItemsRequest request,
        ActingSubject person,
        ILogger? logger,
        CancellationToken cancellationToken,
        Func<string, Task<int>>? intervalOf = null)
    {
        var intervals = new Dictionary<string, int>(StringComparer.Ordinal);
        var changes = new List<ShownItemsAnswerRow>();
        var checking = new List<string>();
        var judged = 0;

        // A row addresses a version by the page's own term; a malformed ref, a
        // blank or illegal locale, or a row nobody reads is asked of nothing.
        var items = (request.Items ?? System.Array.Empty<ShownItemsRequestItem>())
            .Where(item => item is not null
                && !string.IsNullOrWhiteSpace(item.Store)
                && Guid.TryParse(item.ItemId, out var id) && id != Guid.Empty
                // "*" addresses the item, not a locale: a row's locale is a
                // concrete term. The renderer never sends it, but the check
                // is a public contract and the endpoint does not trust the
                // shape of the page calling it.
                && !string.IsNullOrWhiteSpace(item.Locale) && item.Locale.Trim() != "*")
            .GroupBy(item => item.Store!.Trim(), StringComparer.Ordinal);

        foreach (var group in items)
        {
            // A null extensions service is treated like a store with no check. Every group is
            // skipped and the answer is empty.
            var check = extensions?.Of<IShownItemsCheckExtension>(group.Key);
            if (check is null)
            {
                // Satisfied by the absence of an extension, as the chord's emit is:
                // a store that publishes forever and never revises judges no row a
                // change of, and the client calls nothing.
                continue;
            }

            // A store is listed as checking before its check runs, so it stays listed even if that
            // check throws.
            checking.Add(group.Key);
            // Read per non-empty store the caller touches, recorded under the
            // store's own name — an unknown name has no extension and no
            // interval, and hiding it here would make "no extension" look like
            // "running continuously", the state the client keeps checking.
            intervals[group.Key] = await IntervalAsync(intervalOf, group.Key, logger).ConfigureAwait(false);
            var references = group
                .Select(item => new ContentRef(group.Key, Guid.Parse(item.ItemId!), item.Locale!.Trim(), VersionSelector.Current))
                .DistinctBy(reference => reference.ItemId)
                .ToList();

            ShownItemsCheck result;
            try
            {
                result = await check.CheckAsync(references, person, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Always to the log, never to the client — a check that could not
                // answer is asked again on the next poll.
                logger?.LogInformation(error,
                    "Screen revalidation of {Store} could not answer; the next poll asks again.", group.Key);
                continue;
            }

            // Judged sums what each store reports, not the number of rows sent.
            judged += result.Judged;
            changes.AddRange(result.Changes.Select(change => new ShownItemsAnswerRow(
                change.Item.StoreId,
                change.Item.ItemId.ToString("D"),
                change.Item.Locale,
                change.Kind == ShownItemChangeKind.Gone ? "gone" : "changed")));
        }

        return new ShownItemsAnswer(changes, judged, checking, intervals);
    }

    /// <summary>One store's continuous-publishing interval, falling back to the
    /// default on any failure — the read that must never starve the dirty poll.</summary>
    private static async Task<int> IntervalAsync(
        Func<string, Task<int>>? intervalOf,
        string storeId,
        ILogger? logger)
    {
        if (intervalOf is null)
        {
            return DefaultIntervalMs;
        }

        try
        {
            // The interval is returned as given, without any range check.
            return await intervalOf(storeId).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            logger?.LogDebug(error,
                "The revalidation interval of {Store} could not be read; the default applies.", storeId);
            return DefaultIntervalMs;
        }
    }

    /// <summary>
    /// Answers nothing about a version to anyone authentication cannot be proven
    /// for: the need-to-know fence is enforced in the store before any revalidation
    /// answer leaves it, and the revalidation must name the same boundary.
    /// </summary>
    private static bool IsAuthenticated(HttpContext context)
    {
        // A session is proven either by the user context or by the cookie the
        // login issues.
        return context.RequestServices.GetRequiredService<Ixrovik.Users.IUserContext>().IsAuthenticated
            || LoginEndpoints.HasRuntimeAuthCookie(context);
    }
}
