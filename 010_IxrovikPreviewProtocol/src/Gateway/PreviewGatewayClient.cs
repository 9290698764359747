using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Preview.Protocol.Signing;

namespace Ixrovik.Preview.Protocol.Gateway;

/// <summary>
/// What the gateway answered. The status and body are kept as they came.
/// </summary>
public sealed class PreviewGatewayAnswer
{
    /// <summary>
    /// Whether Ixrovik was reached. A transport miss sets nothing else.
    /// </summary>
    public bool Reached { get; }
    /// <summary>
    /// Zero when Reached is false; otherwise the HTTP status exactly as answered.
    /// </summary>
    public int Status { get; }
    public string? Body { get; }
    /// <summary>
    /// Ixrovik's answered review-scope label, trimmed.
    /// </summary>
    public string? ReviewScope { get; }
    /// <summary>
    /// Kept private and read only through Refusal, so callers get a resolved reason instead of the
    /// raw header.
    /// </summary>
    string? RefusalHeader { get; }

    /// <summary>The reason answered, or the surface's own code for an unnamed or unrecognised refusal.</summary>
    public PreviewRefusal Refusal(string unnamedCode, string fallbackMessage) =>
        PreviewRefusal.FromRefusedAnswer(Status, RefusalHeader, Body, unnamedCode, fallbackMessage);

    /// <summary>The answer for a read that never reached Ixrovik; branch on <see cref="Reached"/>.</summary>
    internal static readonly PreviewGatewayAnswer Unreachable = new(0, null, null, null, reached: false);

    /// <summary>
    /// Every answer built from a received response counts as reached, whatever its status.
    /// </summary>
    internal PreviewGatewayAnswer(int status, string? body, string? refusalHeader, string? reviewScope)
        : this(status, body, refusalHeader, reviewScope, reached: true) { }

    PreviewGatewayAnswer(int status, string? body, string? refusalHeader, string? reviewScope, bool reached)
    {
        Status = status;
        Body = body;
        RefusalHeader = refusalHeader;
        ReviewScope = reviewScope;
        Reached = reached;
    }
}

/// <summary>
/// The gateway back-channel read: a GET carrying the gateway credential and the redeemed ticket.
/// </summary>
public sealed class PreviewGatewayClient
{
    readonly HttpClient _http;

    /// <summary>The deadline one read is held to.</summary>
    public TimeSpan Timeout { get; }

    /// <param name="http">The same client shape <see cref="Redemption.PreviewRedemptionClient"/> requires — redirects unfollowed, cookies off.</param>
    /// <param name="timeout">
    ///   The overall clock. Defaults to <see cref="PreviewProtocol.RedemptionTimeoutMilliseconds"/>.
    /// </param>
    public PreviewGatewayClient(HttpClient http, TimeSpan? timeout = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        Timeout = timeout ?? TimeSpan.FromMilliseconds(PreviewProtocol.RedemptionTimeoutMilliseconds);
        if (Timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout), "A gateway read needs a positive timeout.");
    }

    /// <summary>Reads one store's content for a vendor route.</summary>
    /// <param name="ixrovikUrl">Ixrovik's base URL.</param>
    /// <param name="storeId">The store the gateway route is built for.</param>
    /// <param name="vendorPath">The route's path, beginning with '/'. Throws <c>ArgumentException</c> if it does not.</param>
    /// <param name="previewKey">The host entry's preview key.</param>
    /// <param name="ticket">The redeemed ticket's raw value.</param>
    /// <returns>What Ixrovik answered — see <see cref="PreviewGatewayAnswer"/>.</returns>
    public async Task<PreviewGatewayAnswer> GetAsync(string ixrovikUrl, string storeId, string vendorPath,
        string previewKey, string ticket, CancellationToken cancellationToken = default)
    {
        // Unlike redemption, the gateway throws on bad input instead of returning a refusal,
        // because these values come from the caller's own state and not from the person's URL.
        if (string.IsNullOrWhiteSpace(previewKey))
            throw new ArgumentException("The host entry's preview key is required.", nameof(previewKey));
        if (string.IsNullOrWhiteSpace(ticket))
            throw new ArgumentException("A redeemed ticket is required.", nameof(ticket));
        // The leading '/' check matters because the path is joined to the gateway URL by plain
        // concatenation; without it the path would fuse onto the last segment.
        if (vendorPath is null || !vendorPath.StartsWith("/", StringComparison.Ordinal))
            throw new ArgumentException("The vendor path starts with '/'.", nameof(vendorPath));

        // The scheme check rejects absolute URIs such as file: that Uri.TryCreate would otherwise
        // accept.
        if (string.IsNullOrWhiteSpace(ixrovikUrl) || !Uri.TryCreate(
                PreviewRoutes.GatewayUrl(ixrovikUrl.Trim(), storeId) + vendorPath, UriKind.Absolute, out var readUri)
            || readUri.Scheme is not ("https" or "http"))
            throw new ArgumentException("Ixrovik's base URL is an absolute http or https URL.", nameof(ixrovikUrl));

        using var request = new HttpRequestMessage(HttpMethod.Get, readUri);
        // The bearer credential is derived from both the key and the ticket, and the raw ticket is
        // also sent separately, so both have to come from the same redemption.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PreviewKeys.GatewayCredential(previewKey, ticket));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.TryAddWithoutValidation(PreviewProtocol.TicketHeader, ticket);

        var answer = await PreviewBackChannel.SendAsync(_http, request, Timeout, cancellationToken).ConfigureAwait(false);
        // A transport miss returns the shared Unreachable instance, so callers must branch on
        // Reached and not on Status.
        return answer is null ? PreviewGatewayAnswer.Unreachable : new PreviewGatewayAnswer(answer.Status, answer.Body,
            answer.RefusalHeader,
            // The review scope is trimmed on receipt.
            answer.ReviewScopeHeader?.Trim());
    }
}
