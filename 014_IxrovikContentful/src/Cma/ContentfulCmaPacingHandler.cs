namespace Ixrovik.Contentful.Cma;

using System.Net.Http;
using Ixrovik.Integrations.Kit;

/// <summary>
/// Spaces the management API's calls so Contentful does not answer 429.
/// Import, reconcile, and webhook reconcile each fan one read per entity across a whole space, and
/// without this they arrive at once and are refused.
/// </summary>
public sealed class ContentfulCmaPacingHandler : DelegatingHandler
{
    /// <summary>
    /// Kept below the management API's organisation-wide budget.
    /// </summary>
    public const int DefaultRequestsPerSecond = 6;

    private readonly SlidingWindowPacer _pacer;

    /// <summary>
    /// A handler paced at <paramref name="requestsPerSecond"/>, sharing the process-wide pacer for that
    /// rate. A rate of zero or less gives a handler that spaces nothing, for callers that already space
    /// their own traffic.
    /// </summary>
    public static DelegatingHandler Create(int requestsPerSecond) =>
        requestsPerSecond > 0 ? new ContentfulCmaPacingHandler(ContentfulCmaPacer.For(requestsPerSecond)) : new PassThrough();

    /// <summary>
    /// The parameterless form shares the default-rate pacer with every other default handler in the
    /// process.
    /// </summary>
    public ContentfulCmaPacingHandler() : this(ContentfulCmaPacer.Shared)
    {
    }

    internal ContentfulCmaPacingHandler(SlidingWindowPacer pacer)
    {
        _pacer = pacer ?? throw new ArgumentNullException(nameof(pacer));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Paced per key and per space; a request without a key is sent unpaced.
        string? key = request.Headers.Authorization?.Parameter;
        if (!string.IsNullOrEmpty(key))
        {
            await _pacer.WaitTurnAsync(key, ContentfulCmaPacer.SpaceOf(request.RequestUri), cancellationToken)
                .ConfigureAwait(false);
        }

        // Pacing completes before the send, so a cancelled wait never sends the request.
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes every request through at once — for callers whose whole design already spaces their own traffic.
    /// </summary>
    private sealed class PassThrough : DelegatingHandler
    {
    }
}
