using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Canvas;

namespace Ixrovik.Server.Canvas;

/// <summary>
/// Waits until a declaring render source that is NOT inside the save's transaction can read what the
/// save committed — the read-your-own-write rule the interface states. Inside that transaction the
/// read already sees the write, so those stores answer immediately with no check at all.
/// </summary>
///
/// <remarks>
/// <para>An SQL component's tree can take a moment to reach an external reader (a replica, an
/// asynchronous projection), and the canvas must then see the very change it just saved. The save does
/// NOT wait for that step; this resolution is that wait, one per save. The schedule is fixed and small
/// (about four seconds): the common path returns on its first check; the long tail covers a slow one.
/// Nothing is configurable, and the wait is bounded — one save cannot queue for its source
/// indefinitely.</para>
///
/// <para>It runs on the save's own request and carries its cancellation, so a client that goes away
/// stops the wait.</para>
///
/// <para>When the budget runs out the answer is "not current" with the sources still behind, and the
/// canvas reloads the page the author has open.</para>
/// </remarks>
internal static class RenderSourceResolution
{
    /// <summary>The store belongs to none of the provider's mounts.</summary>
    public const string StoreNotServed = "render-source-store-not-served";

    /// <summary>The owning extension declares no render-source contract for the store, or its mount is off.</summary>
    public const string Undeclared = "render-source-undeclared";

    /// <summary>The declaring source cannot say what these writes did.</summary>
    public const string RequestInvalid = "render-source-request-invalid";

    /// <summary>The budget ran out before every source caught up.</summary>
    public const string Behind = "render-source-behind";

    /// <summary>The most writes a declaring source may take in one request.</summary>
    public const int MaxItems = 50;

    /// <summary>The total budget a save allows the replica to catch up.</summary>
    public static TimeSpan Budget => TimeSpan.FromTicks(Schedule.Sum(delay => delay.Ticks));

    public static async Task<RenderSourceAnswer> ResolveAsync(
        IContentStores stores,
        IContentExtensions extensions,
        RenderSourceRequest request,
        ActingSubject? person,
        Microsoft.Extensions.Logging.ILogger? logger,
        CancellationToken cancellationToken,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeProvider? time = null)
    {
        // Only the request is checked for null here; a null stores or extensions is answered as an
        // unserved or undeclared store instead of throwing.
        ArgumentNullException.ThrowIfNull(request);
        // The delay and clock can be swapped so the schedule runs without real waiting; by default
        // the real delay and system clock are used.
        delay ??= Task.Delay;
        time ??= TimeProvider.System;

        // Only surrounding whitespace is dropped; an empty or missing store is never resolved and
        // falls through to StoreNotServed.
        string? storeId = request.Store?.Trim();
        ContentBackend? backend = null;
        if (!string.IsNullOrEmpty(storeId) && stores is not null)
        {
            // A resolve that throws counts as "not served", but cancellation still escapes so a
            // client that goes away ends the request.
            try { backend = stores.Resolve(storeId); }
            catch (Exception ex) when (ex is not OperationCanceledException) { backend = null; }
        }
        if (backend is null)
        {
            return new RenderSourceAnswer(Current: false, Reason: StoreNotServed, Checks: 0, WaitedMs: 0);
        }

        // storeId is known non-empty here, because a null backend has already returned.
        IRenderSourceExtension? source = extensions?.Of<IRenderSourceExtension>(storeId!);
        if (source is null)
        {
            return new RenderSourceAnswer(Current: false, Reason: Undeclared, Checks: 0, WaitedMs: 0);
        }
        if (source.Consistency == RenderSourceConsistency.Immediate)
        {
            // Nothing to wait for: the read is already consistent.
            return new RenderSourceAnswer(Current: true, Reason: null, Checks: 0, WaitedMs: 0);
        }

        var writes = new List<RenderSourceWrite>();
        // A missing item list is read as empty and is refused below as RequestInvalid.
        foreach (RenderSourceItem? entry in request.Items ?? [])
        {
            // One bad entry refuses the whole request; nothing is checked for a partial set of
            // writes.
            if (entry is null
                || !Guid.TryParse(entry.ItemId, out Guid id) || id == Guid.Empty
                || string.IsNullOrWhiteSpace(entry.Locale)
                // The canvas never passes the wildcard locale.
                || entry.Locale.Trim() == "*")
            {
                return new RenderSourceAnswer(Current: false, Reason: RequestInvalid, Checks: 0, WaitedMs: 0);
            }
            writes.Add(new RenderSourceWrite(
                new ContentRef(storeId!, id, entry.Locale.Trim(), VersionSelector.Current),
                entry.Deleted, entry.Outside));
        }
        // The count is checked after parsing, so 51 valid items are still refused. An anonymous
        // request is refused before any extension code runs.
        if (writes.Count == 0 || writes.Count > MaxItems || person is null)
        {
            return new RenderSourceAnswer(Current: false, Reason: RequestInvalid, Checks: 0, WaitedMs: 0);
        }

        // The expectation is taken once, before the clock starts, so its time is not counted in
        // WaitedMs.
        RenderSourceExpectation expectation = await source.ExpectAsync(writes, person, cancellationToken).ConfigureAwait(false);
        if (expectation.Refusal is { } refusal)
        {
            logger?.LogInformation(
                "Canvas render source of {Store}: {Count} write(s) not comparable ({Refusal}); the canvas reloads.",
                storeId, writes.Count, refusal);
            return new RenderSourceAnswer(Current: false, Reason: refusal, Checks: 0, WaitedMs: 0);
        }

        // Timing uses the provider's timestamp, not wall time, so clock changes do not skew
        // WaitedMs.
        long started = time.GetTimestamp();
        int checks = 0;
        IReadOnlyList<string> behind = [];
        // The checks run at cumulative offsets of about 0, 250, 500, 1000, 1500, 2250, 3250 and
        // 4250 ms, for at most eight checks.
        foreach (TimeSpan wait in Schedule)
        {
            if (wait > TimeSpan.Zero)
            {
                // A cancelled delay throws and ends the wait, with no answer returned.
                await delay(wait, cancellationToken).ConfigureAwait(false);
            }
            checks++;
            RenderSourceCheck check = await source.CheckAsync(expectation, cancellationToken).ConfigureAwait(false);
            // The wait is measured from the first check's start and includes the time of each
            // check itself, so it can go past Budget.
            long waited = (long)time.GetElapsedTime(started).TotalMilliseconds;
            if (check.Served)
            {
                return new RenderSourceAnswer(Current: true, Reason: null, Checks: checks, WaitedMs: waited);
            }
            // A refusal ends the wait at once; later checks would not change the answer.
            if (check.Refusal is { } gone)
            {
                logger?.LogInformation(
                    "Canvas render source of {Store} unreadable after {Checks} check(s) ({Refusal}); the canvas reloads.",
                    storeId, checks, gone);
                return new RenderSourceAnswer(Current: false, Reason: gone, Checks: checks, WaitedMs: waited);
            }
            // Only the last check's list of lagging sources is kept and reported.
            behind = check.Behind;
        }

        long total = (long)time.GetElapsedTime(started).TotalMilliseconds;
        logger?.LogWarning(
            "Canvas render source of {Store} still behind after {Checks} checks in {Waited} ms ({Behind}); the canvas reloads.",
            storeId, checks, total, string.Join(", ", behind));
        return new RenderSourceAnswer(Current: false, Reason: Behind, Checks: checks, WaitedMs: total, Behind: behind);
    }

    /// <summary>
    /// The wait between checks: immediate, then 250, 250, 500, 500, 750, 1000, 1000 ms. The first
    /// check is immediate, so the common path returns at once; the long tail covers a slow replica
    /// while the budget stays under five seconds.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> Schedule =
    [
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromMilliseconds(750),
        TimeSpan.FromMilliseconds(1000),
        TimeSpan.FromMilliseconds(1000),
    ];
}

/// <summary>The client's answer: whether the canvas keeps the saved frame or reloads.</summary>
internal sealed record RenderSourceAnswer(
    bool Current,
    string? Reason,
    int Checks,
    long WaitedMs,
    IReadOnlyList<string>? Behind = null);
