using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The conversation Ixrovik has with Umbraco's back-office authorization server: redeeming and refreshing
/// token pairs, revoking tokens, reading the signed-in user and checking an authorize URL before a browser is
/// sent to it.
///
/// <para>Refusals arrive under several shapes and all of them are kept: the back-office token endpoint answers
/// with an RFC 6749 object, or a <c>text/plain</c> <c>error:/error_description:</c> dump.</para>
/// </summary>
internal sealed class UmbracoBackOfficeClient
{
    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    public UmbracoBackOfficeClient(HttpMessageHandler? handler = null, TimeProvider? time = null)
    {
        // One client per instance, so the 30-second timeout applies to every call; a timeout
        // surfaces as TaskCanceledException while the caller's token is still live.
        _http = new HttpClient(handler ?? MountHttpHandlers.Default()) { Timeout = TimeSpan.FromSeconds(30) };
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The <b>verifying host's</b> clock — the refresher and every expiry judgement read it, never the
    /// machine's.</summary>
    public TimeProvider Time => _time;

    /// <summary>Redeems the callback's authorization code for a token pair.</summary>
    public Task<UmbracoTokenAnswer> RedeemCodeAsync(string origin, string code, string redirectUri,
        string codeVerifier, CancellationToken cancellationToken) =>
        TokenAsync(origin, new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = "ixrovik",
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["code_verifier"] = codeVerifier,
        }, cancellationToken);

    /// <summary>Refreshes a pair; the answer carries the replacement refresh token, and the old one is dead.</summary>
    public Task<UmbracoTokenAnswer> RefreshAsync(string origin, string refreshToken, CancellationToken cancellationToken) =>
        TokenAsync(origin, new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = "ixrovik",
            ["refresh_token"] = refreshToken,
        }, cancellationToken);

    /// <summary>Revokes a token; true when Umbraco accepted the revocation.</summary>
    public async Task<bool> RevokeAsync(string origin, string token, string hint, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, UmbracoBackOffice.At(origin, "/umbraco/management/api/v1/security/back-office/revoke"))
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["token"] = token,
                ["token_type_hint"] = hint,
                ["client_id"] = "ixrovik",
            }),
        };
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any 2xx counts as accepted; the body is never read, so a refusal's reason is not
        // surfaced.
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Who the token acts as, read from Umbraco's own user endpoint — never decoded out of the token.
    /// Null when the endpoint does not answer 200 with a readable user id.
    /// </summary>
    public async Task<UmbracoSignedInUser?> CurrentUserAsync(string origin, string accessToken, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, UmbracoBackOffice.At(origin, "/umbraco/management/api/v1/user/current"));
        // The access token goes in the Authorization header, so the user is whoever Umbraco says
        // the token acts as.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Only 200 counts; a 204 or other 2xx also yields null rather than an empty user.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            return null;
        }
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            // An id that is missing, unparseable or the all-zero Guid yields null, so a user never
            // comes back without a usable id.
            return Guid.TryParse(Text(root, "id"), out Guid id) && id != Guid.Empty
                ? new UmbracoSignedInUser(id, Text(root, "email"), Text(root, "userName"), Text(root, "name"), Flag(root, "isAdmin"))
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the authorize URL Ixrovik is about to send a browser to is one Umbraco will drive to a
    /// verified callback back to Ixrovik.
    ///
    /// <para>Resolving the first hop's <b>Location</b> as a plain request, before the user is ever sent
    /// anywhere, leaves exactly two outcomes to act on: a redirect into <c>/umbraco</c> or straight back to
    /// this callback goes ahead, and anything else is refused here in words the user can act on.</para>
    /// </summary>
    public async Task<UmbracoAuthorizeCheck> CheckAuthorizeAsync(string authorizeUrl, string callbackUrl,
        CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            // The handler must not follow redirects for the Location header to be read here; a
            // followed redirect would land on a final page and be reported as a refusal.
            response = await _http.GetAsync(authorizeUrl, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Only a timeout or transport failure becomes a refusal; cancellation by the caller
            // still propagates.
            return UmbracoAuthorizeCheck.Refused("Umbraco did not answer the sign-in request (" + ex.GetType().Name + ").");
        }
        using (response)
        {
            int status = (int)response.StatusCode;
            if (status is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                Uri target = location.IsAbsoluteUri ? location : new Uri(new Uri(authorizeUrl), location);
                // Only the path is checked for /umbraco, so a redirect to another host with that
                // path also passes.
                bool toUmbraco = target.AbsolutePath.StartsWith("/umbraco", StringComparison.OrdinalIgnoreCase);
                // The query is dropped before comparing, so a callback carrying code and state
                // still matches the bare callback URL.
                bool toCallback = target.GetLeftPart(UriPartial.Path).Equals(callbackUrl, StringComparison.OrdinalIgnoreCase);
                return toUmbraco || toCallback
                    ? UmbracoAuthorizeCheck.Go
                    : UmbracoAuthorizeCheck.Refused("Umbraco sent the sign-in request somewhere unexpected (" + target.GetLeftPart(UriPartial.Path) + ").");
            }
            (string? error, string? description) = OAuthError(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // Empty parts are skipped, so an error without a description reads "invalid_client"
            // rather than "invalid_client: ".
            string? summary = string.Join(": ", new[] { error, description }.Where(part => !string.IsNullOrWhiteSpace(part)));
            return UmbracoAuthorizeCheck.Refused(summary.Length > 0
                ? $"Umbraco refused the sign-in request ({status} {summary})."
                : $"Umbraco refused the sign-in request ({status}).");
        }
    }

    // ---- internals ---------------------------------------------------------------------------

    private async Task<UmbracoTokenAnswer> TokenAsync(string origin, Dictionary<string, string> form,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, UmbracoBackOffice.At(origin, "/umbraco/management/api/v1/security/back-office/token"))
        {
            Content = new FormUrlEncodedContent(form),
        };
        // The clock is read before sending, so a slow answer shortens the stored lifetime rather
        // than stretching it past the server's.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Read BEFORE the request: the expiry is counted from when it was sent, which is earlier than it landed.
        DateTimeOffset requestedAt = _time.GetUtcNow();
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        int status = (int)response.StatusCode;
        // 5xx is not an answer about the grant: it is thrown, and any retry belongs to the caller.
        if (status >= 500)
        {
            // Throwing keeps a server fault from being vaulted as a refusal of the grant.
            throw new HttpRequestException($"The Umbraco token endpoint answered {status}.", null, response.StatusCode);
        }
        if (!response.IsSuccessStatusCode)
        {
            (string? error, string? description) = OAuthError(body);
            // A 4xx is returned as a refusal carrying the parsed OAuth error, never thrown.
            return UmbracoTokenAnswer.Refused(status, error, description);
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            string? access = Text(root, "access_token");
            string? refresh = Text(root, "refresh_token");
            // A missing, non-integer or non-positive expires_in falls back to five minutes, e.g.
            // "3600" gives one hour and 0 gives five minutes.
            TimeSpan lifetime = root.TryGetProperty("expires_in", out JsonElement expires) && expires.TryGetInt32(out int seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : TimeSpan.FromMinutes(5);
            if (string.IsNullOrWhiteSpace(access))
            {
                return UmbracoTokenAnswer.Refused(status, "invalid_response", "The token answer has no access token.");
            }
            // A pair that cannot be refreshed is not accepted.
            if (string.IsNullOrWhiteSpace(refresh))
            {
                return UmbracoTokenAnswer.Refused(status, "invalid_response",
                    "The token answer has no refresh token (the ixrovik client needs the refresh-token grant and offline_access).");
            }
            return UmbracoTokenAnswer.Of(new UmbracoTokenSet(access, refresh, requestedAt, requestedAt + lifetime));
        }
        catch (JsonException)
        {
            return UmbracoTokenAnswer.Refused(status, "invalid_response", "The token answer is not JSON.");
        }
    }

    /// <summary>The OAuth error code and description out of every shape Umbraco's token endpoint answers
    /// with: an RFC 6749 object, or the <c>error:/error_description:</c> dump of its include-request-parameters
    /// mode.</summary>
    internal static (string? Error, string? Description) OAuthError(string body)
    {
        // An empty body yields no error at all, so callers fall back to the bare status.
        if (string.IsNullOrWhiteSpace(body))
        {
            return (null, null);
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // A JSON array or scalar falls through to the line parser instead of being taken as an
            // answer.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Present but blank fields come back as null through Clip.
                return (Clip(Text(document.RootElement, "error") ?? ""), Clip(Text(document.RootElement, "error_description") ?? ""));
            }
        }
        catch (JsonException)
        {
            // Not JSON — the dump form below is tried before the body is given up on.
        }
        string? error = null;
        string? description = null;
        // Each line is trimmed, so both \r\n and \n endings parse; a repeated key keeps the last
        // value.
        foreach (string raw in body.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith("error:", StringComparison.OrdinalIgnoreCase))
            {
                // The "error:" check cannot swallow "error_description:" lines because the colon
                // follows "error" directly only in the former.
                error = Clip(line["error:".Length..]);
            }
            else if (line.StartsWith("error_description:", StringComparison.OrdinalIgnoreCase))
            {
                description = Clip(line["error_description:".Length..]);
            }
        }
        return (error, description);
    }

    private static string? Clip(string value)
    {
        value = value.Trim();
        // Blank becomes null, and anything over 200 characters is cut, e.g. a 500-character
        // description keeps its first 200.
        return value.Length == 0 ? null : value.Length > 200 ? value[..200] : value;
    }

    /// <summary>
    /// Only a real JSON boolean counts; "true" as a string yields null, not true.
    /// </summary>
    private static bool? Flag(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out JsonElement el)
            && el.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? el.GetBoolean()
            : null;

    /// <summary>
    /// Non-string values, including numbers, yield null rather than their text.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out JsonElement node) && node.ValueKind == JsonValueKind.String
            ? node.GetString()
            : null;
}
