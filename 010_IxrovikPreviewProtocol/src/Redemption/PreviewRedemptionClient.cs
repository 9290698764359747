using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Preview.Protocol.Signing;

namespace Ixrovik.Preview.Protocol.Redemption;

/// <summary>
/// Redeems a preview code over Ixrovik's signed back-channel.
/// </summary>
public sealed class PreviewRedemptionClient
{
    readonly HttpClient _http;

    /// <summary>The deadline one redemption attempt is held to.</summary>
    public TimeSpan Timeout { get; }

    /// <param name="http">
    ///   A client built on <see cref="CreateHandler"/>. Redirects MUST NOT be followed and cookie
    ///   handling MUST be off.
    /// </param>
    /// <param name="timeout">
    ///   The overall per-attempt deadline. Defaults to <see cref="PreviewProtocol.RedemptionTimeoutMilliseconds"/>.
    ///   Out-of-range values throw <c>ArgumentOutOfRangeException</c>.
    /// </param>
    public PreviewRedemptionClient(HttpClient http, TimeSpan? timeout = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        Timeout = timeout ?? TimeSpan.FromMilliseconds(PreviewProtocol.RedemptionTimeoutMilliseconds);
        if (Timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout), "A redemption needs a positive timeout.");
    }

    /// <summary>A client that satisfies <see cref="PreviewRedemptionClient"/>'s contract.</summary>
    /// <remarks>
    /// • <see cref="HttpClientHandler.AllowAutoRedirect"/> off — a redirected redemption would put
    ///   its signed credential on a second URL.
    /// • <see cref="HttpClientHandler.UseCookies"/> off — the back-channel is headless.
    /// </remarks>
    public static HttpMessageHandler CreateHandler() =>
        new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };

    /// <summary>Redeems a preview code by signed back-channel call.</summary>
    /// <param name="ixrovikUrl">
    ///   The host entry's <c>ixrovikUrl</c>. Unconfigured, or one <see cref="PreviewOrigins.TryNormalize"/>
    ///   refuses as an origin, refuses without a call.
    /// </param>
    /// <param name="previewKey">The signing key. A blank key refuses without a call.</param>
    /// <param name="code">A blank code refuses without a call.</param>
    public async Task<PreviewRedemption> RedeemAsync(string ixrovikUrl, string previewKey, string code,
        CancellationToken cancellationToken = default)
    {
        // A missing key and an unusable origin share one refusal, since either way this head
        // cannot sign a redemption, and both are checked before the code so that configuration
        // faults surface first.
        if (string.IsNullOrWhiteSpace(previewKey) || !TryTicketUri(ixrovikUrl, out var ticketUri))
            return Refused("preview-head-not-configured", "This head is not configured for per-person preview.");
        if (string.IsNullOrWhiteSpace(code))
            return Refused("preview-code-invalid", "The frame URL carried no usable preview code.");

        using var request = new HttpRequestMessage(HttpMethod.Post, ticketUri);
        // The signature is computed over the trimmed base URL, the same form TryTicketUri built
        // the route from, so what is signed matches what is called.
        foreach (var header in PreviewRedemptionSignature.Sign(previewKey, ixrovikUrl.Trim(), code,
            DateTimeOffset.UtcNow).Headers)
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Content = new StringContent(
            JsonSerializer.Serialize(new PreviewRedemptionRequest { Code = code }), Encoding.UTF8, "application/json");

        // A null answer covers every way of not getting a complete response, so a timeout and a
        // transport failure both become the unreachable refusal below.
        var answer = await PreviewBackChannel.SendAsync(_http, request, Timeout, cancellationToken).ConfigureAwait(false);
        if (answer is null) return Unreachable();
        // Only 200 is read as a grant; any other status, redirects included, goes through the
        // refusal path.
        if (answer.Status == 200)
            return TryTicket(answer.Body, out var answered)
                ? PreviewRedemption.Redeemed(answered!)
                : Refused("preview-redemption-malformed", "Ixrovik's answer to the redemption carried no ticket.");

        // The answered refusal reason wins when present; otherwise the generic redemption refusal
        // code and message stand.
        return PreviewRedemption.Refused(PreviewRefusal.FromRefusedAnswer(answer.Status, answer.RefusalHeader,
            answer.Body, "preview-redemption-refused", "Ixrovik refused the preview code."));
    }

    /// <summary>The ticket route as a URI, or false when the configured origin does not admit one.</summary>
    static bool TryTicketUri(string? ixrovikUrl, out Uri ticketUri)
    {
        // The out value is only meaningful when true is returned; callers never touch it on false.
        ticketUri = null!;
        // The origin check runs before the URI is built, so a base URL that is a well-formed
        // absolute URI but not an acceptable origin still refuses without a call.
        if (string.IsNullOrWhiteSpace(ixrovikUrl)
            || !PreviewOrigins.TryNormalize(ixrovikUrl, out _)
            || !Uri.TryCreate(PreviewRoutes.TicketUrl(ixrovikUrl!.Trim()), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http"))
            return false;
        ticketUri = uri;
        return true;
    }

    /// <summary>Reads a 200 answer's ticket; an answer the contract cannot read fails closed.</summary>
    static bool TryTicket(string? body, out PreviewTicketAnswer? ticket)
    {
        ticket = null;
        // An empty 200 body is read as no ticket, not as a parse error.
        if (string.IsNullOrEmpty(body)) return false;
        try
        {
            using var document = JsonDocument.Parse(body!);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // Both fields are required with exact JSON kinds; a numeric string such as "30" for
            // expiresIn is refused rather than coerced.
            if (!root.TryGetProperty("ticket", out var t) || t.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("expiresIn", out var e) || e.ValueKind != JsonValueKind.Number
                || !e.TryGetDouble(out var minutes) || double.IsNaN(minutes) || double.IsInfinity(minutes) || minutes <= 0)
                return false;
            var value = t.GetString();
            // The value goes into a request header later, so it must pass the printable-token
            // check here.
            if (!IsTicket(value)) return false;
            // 'ticketId' is optional on the answer; a wrong shape binds nothing.
            var ticketId = root.TryGetProperty("ticketId", out var i) && i.ValueKind == JsonValueKind.String
                ? i.GetString() ?? "" : "";
            ticket = new PreviewTicketAnswer
            {
                Ticket = value!,
                ExpiresIn = (int)Math.Min(int.MaxValue, Math.Ceiling(minutes)),
                TicketId = ticketId,
            };
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON fails closed like any other unreadable answer, never throwing to the
            // caller.
            return false;
        }
    }

    /// <summary>A claimed ticket value: one bounded, unbroken token.</summary>
    static bool IsTicket(string? value)
    {
        if (string.IsNullOrEmpty(value) || value!.Length > PreviewProtocol.MaxTicketLength) return false;
        foreach (var ch in value)
            if (ch < '\u0021' || ch > '\u007E') return false;
        return true;
    }

    /// <summary>Every failure to get a complete answer — timeout, socket, or DNS.</summary>
    static PreviewRedemption Unreachable() =>
        Refused("preview-redemption-unreachable", "Ixrovik could not be reached to redeem the preview code.");

    /// <summary>
    /// A local refusal takes the status mapped for its code, falling back to 403 when none is
    /// mapped.
    /// </summary>
    static PreviewRedemption Refused(string code, string message) =>
        PreviewRedemption.Refused(new PreviewRefusal(code, PreviewHeadStates.StatusOf(code, 403), message));
}

/// <summary>
/// The granted ticket, exactly as Ixrovik answered it.
/// </summary>
public sealed class PreviewTicketAnswer
{
    [JsonPropertyName("ticket")] public string Ticket { get; set; }
    /// <summary>
    /// Granted minutes, rounded up and capped at <see cref="int.MaxValue"/>.
    /// </summary>
    [JsonPropertyName("expiresIn")] public int ExpiresIn { get; set; }
    /// <summary>
    /// The ticket's id. Empty when the answer carried none.
    /// </summary>
    [JsonPropertyName("ticketId")] public string TicketId { get; set; }
}

/// <summary>The redemption request's payload.</summary>
public sealed class PreviewRedemptionRequest
{
    [JsonPropertyName("code")] public string Code { get; set; }
}
