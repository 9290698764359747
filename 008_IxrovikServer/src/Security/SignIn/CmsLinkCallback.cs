using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// Builds the addresses and pages that carry a CMS link attempt back to the editor after an external
/// sign-in: the integration's completion address, the editor workspace target, the interstitial page
/// and the popup refusal page.
/// </summary>
public static partial class CmsLinkCallback
{
    /// <summary>The query parameter the browser carries the attempt id in, on every step.</summary>
    public const string AttemptName = "linkAttempt";

    /// <summary>The query parameter the browser carries an error code in.</summary>
    public const string ErrorName = "linkError";

    /// <summary>The query parameter that marks the outcome as a link.</summary>
    public const string LinkedName = "linked";

    /// <summary>The query parameter the browser carries the mount key in.</summary>
    public const string MountKeyName = "mountKey";

    /// <summary>The query parameter the browser carries the provider in.</summary>
    public const string ProviderName = "provider";

    /// <summary>The query parameter the browser carries the flow in.</summary>
    public const string FlowName = "flow";

    /// <summary>The flow of an Add a CMS connect.</summary>
    public const string ConnectFlow = "connect";

    /// <summary>The flow of a link from Connected accounts.</summary>
    public const string LinkFlow = "link";

    /// <summary>The query parameter that marks a popup start.</summary>
    public const string PopupName = "popup";

    /// <summary>The query parameter the waiting editor's attempt id travels in.</summary>
    public const string PopupAttemptName = "popupAttempt";

    /// <summary>The type of the outcome message a popup posts.</summary>
    public const string PopupMessageType = "ixrovik:cms-sign-in";

    /// <summary>
    /// Set on the authentication properties by CarryPopup and read back by PopupOf. The value "1"
    /// is the only one that counts as a popup.
    /// </summary>
    internal const string PopupItemKey = "ixrovik:popup";

    /// <summary>
    /// Holds the waiting editor's attempt id through the round trip. It is written only when the id
    /// matched the attempt form.
    /// </summary>
    internal const string PopupAttemptItemKey = "ixrovik:popup-attempt";

    /// <summary>
    /// The attempt form is 16 to 128 characters of letters, digits, underscore or hyphen. An id of
    /// 15 characters is dropped as malformed.
    /// </summary>
    private static readonly Regex AttemptForm = AttemptPattern();
    /// <summary>
    /// An error code is 1 to 100 characters of lowercase letters, digits or hyphens. Any other
    /// non-empty value becomes FailedCode.
    /// </summary>
    private static readonly Regex ErrorCodeForm = ErrorCodePattern();

    /// <summary>
    /// Carries the popup flag and the waiting editor's attempt id from a popup start into the
    /// authentication properties, so they are still there when the round trip returns.
    /// </summary>
    public static void CarryPopup(HttpRequest start, AuthenticationProperties properties)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(properties);
        // A start without popup=1 leaves the properties untouched, so PopupOf reads null for it
        // and the return is a full-page redirect.
        if (!IsPopupStart(start))
        {
            return;
        }

        properties.Items[PopupItemKey] = "1";
        // The attempt id the waiting editor published, when it is well-formed.
        string? carriedAttempt = PopupAttemptOf(start);
        if (carriedAttempt is not null)
        {
            properties.Items[PopupAttemptItemKey] = carriedAttempt;
        }
    }

    /// <summary>The popup flag, read back from the authentication properties a challenge was started with.</summary>
    public static PopupFlow? PopupOf(AuthenticationProperties? properties) =>
        properties is not null &&
        properties.Items.TryGetValue(PopupItemKey, out string? value) &&
        value == "1"
            ? new PopupFlow(properties.Items.TryGetValue(PopupAttemptItemKey, out string? attempt) && IsAttempt(attempt) ? attempt : null)
            : null;

    /// <summary>The attempt id the editor's popup start carries on its query. Null when absent or malformed.</summary>
    public static string? PopupAttemptOf(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string value = request.Query[PopupAttemptName].ToString();
        return IsAttempt(value) ? value : null;
    }

    /// <summary>
    /// Empty is checked before the regex, so null never reaches IsMatch and an empty value counts
    /// as absent.
    /// </summary>
    private static bool IsAttempt(string? value) =>
        !string.IsNullOrEmpty(value) && AttemptForm.IsMatch(value);

    /// <summary>
    /// A well-formed error code as it is, <see cref="FailedCode"/> for anything else, null when absent.
    /// </summary>
    public static string? ErrorCode(string? code) =>
        string.IsNullOrEmpty(code)
            ? null
            : ErrorCodeForm.IsMatch(code) ? code : FailedCode;

    /// <summary>
    /// The integration's completion address on this host, the attempt and its outcome carried on the query.
    /// </summary>
    /// <remarks>
    /// <paramref name="linked"/> is true when the outcome was a link rather than a sign-in.
    /// </remarks>
    public static string CompletionUrl(HttpRequest request, string provider, Guid? attempt, string? error, bool linked = false, string? mountKey = null, PopupFlow? popup = null, string? flow = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // PathBase, not "": a runtime hosted at a path base must carry it, or the editor's bounce loses
        // the prefix.
        string url = $"{request.Scheme}://{request.Host}{request.PathBase}{CmsSignInPaths.IntegrationCompletion(provider)}";
        // Formatted with "D", so the attempt travels as 36 characters with hyphens, which also
        // fits the attempt form.
        if (attempt is { } id)
        {
            url = QueryHelpers.AddQueryString(url, "attempt", id.ToString("D"));
        }

        // ErrorCode is applied here, so a malformed error travels as "authorization-failed" and
        // never raw, and an empty one adds nothing.
        string? code = ErrorCode(error);
        if (code is not null)
        {
            url = QueryHelpers.AddQueryString(url, "error", code);
        }

        if (linked)
        {
            url = QueryHelpers.AddQueryString(url, LinkedName, "true");
        }

        // The mount the attempt belongs to.
        if (!string.IsNullOrWhiteSpace(mountKey))
        {
            url = QueryHelpers.AddQueryString(url, MountKeyName, mountKey);
        }

        if (popup is not null)
        {
            // Any non-null PopupFlow marks the completion as a popup, even when its attempt is
            // missing or malformed.
            url = QueryHelpers.AddQueryString(url, PopupName, "1");
            // The attempt the waiting editor published, so the interstitial answers that editor only.
            if (IsAttempt(popup.Attempt))
            {
                // IsAttempt has already rejected null, so the null-forgiving operator holds here.
                url = QueryHelpers.AddQueryString(url, PopupAttemptName, popup.Attempt!);
            }
        }

        // The flow decides which panel the closing editor lands on.
        if (!string.IsNullOrWhiteSpace(flow))
        {
            url = QueryHelpers.AddQueryString(url, FlowName, flow);
        }

        return url;
    }

    // The settings workspace panels an editor lands on after a connect or a link.
    private const string CmsIntegrationsPanel = "cms-integrations";
    private const string ConnectedAccountsPanel = "connected-accounts";

    /// <summary>
    /// Where an integration's authorization interstitial sends the editor: the editor workspace, on the
    /// panel the opening named — Add a CMS opens Connect on the integration's panel; a link opens
    /// Connected accounts — the attempt and its outcome carried on the query.
    /// </summary>
    public static string EditorTarget(IQueryCollection query, string provider)
    {
        // The completion address carries the attempt as "attempt" and the error as "error". Here
        // they are renamed to AttemptName and ErrorName on the editor target.
        string? attempt = query["attempt"].ToString();
        string? error = ErrorCode(query["error"].ToString());
        bool linked = string.Equals(query[LinkedName], "true", StringComparison.OrdinalIgnoreCase);
        string mountKey = query[MountKeyName].ToString();
        // The flow decides the closing surface: a connect lands the holder on the integration's panel;
        // anything else lands on Connected accounts. An absent flow with an attempt present is a connect.
        string flow = query[FlowName].ToString();
        // For example, flow=link goes to Connected accounts, while no flow with attempt=abc goes
        // to the integration's panel. A flow of "Connect" matches neither branch, because the
        // comparison is case-sensitive.
        bool toConnect = string.Equals(flow, ConnectFlow, StringComparison.Ordinal) ||
            (string.IsNullOrEmpty(flow) && !string.IsNullOrWhiteSpace(attempt));
        string target = QueryHelpers.AddQueryString("/ixrovik", new Dictionary<string, string?>
        {
            ["workspace"] = "settings",
            ["ccpanel"] = toConnect ? CmsIntegrationsPanel : ConnectedAccountsPanel,
        });

        if (!string.IsNullOrWhiteSpace(attempt))
        {
            target = QueryHelpers.AddQueryString(target, AttemptName, attempt);
        }

        if (error is not null)
        {
            target = QueryHelpers.AddQueryString(target, ErrorName, error);
        }

        if (linked)
        {
            target = QueryHelpers.AddQueryString(target, LinkedName, "true");
        }

        // The mount the attempt belongs to, read back by the editor.
        if (!string.IsNullOrWhiteSpace(mountKey))
        {
            target = QueryHelpers.AddQueryString(target, MountKeyName, mountKey);
        }

        // The provider is always added last, even when it is empty. The other parameters appear
        // only when they are present.
        return QueryHelpers.AddQueryString(target, ProviderName, provider);
    }

    /// <summary>
    /// Writes the authorization interstitial that brings the editor back: a redirect to the editor
    /// workspace, with a link to follow by hand.
    /// </summary>
    /// <remarks>
    /// A popup attempt tells the window that opened the popup and then attempts to close this one: the
    /// editor on the opener holds the outcome. The redirect underneath stays — when the close fails the
    /// ordinary full navigation is the answer.
    /// </remarks>
    internal static Task WriteInterstitialAsync(HttpContext context, string provider, string cmsName)
    {
        ArgumentNullException.ThrowIfNull(context);
        string target = EditorTarget(context.Request.Query, provider);
        // The target is HTML-encoded for the meta refresh and href attributes, and JSON-serialized
        // for the script. Each context needs its own escaping.
        string encoded = System.Net.WebUtility.HtmlEncode(target);
        string scriptUri = System.Text.Json.JsonSerializer.Serialize(target);
        string heading = System.Net.WebUtility.HtmlEncode($"Completing {cmsName} authorization");
        string nonce = Nonce();
        context.Response.ContentType = "text/html; charset=utf-8";
        WritePageHeaders(context.Response, nonce);

        // This branch reads the popup flag from the interstitial's own query, which CompletionUrl
        // set from the carried PopupFlow.
        if (!IsPopupStart(context.Request))
        {
            return context.Response.WriteAsync(
                $$"""
                <!doctype html><html><head><meta charset="utf-8"><meta http-equiv="refresh" content="0;url={{encoded}}">
                <title>{{heading}}</title></head><body>
                <p>Completing authorization… <a href="{{encoded}}">Continue</a></p>
                <script nonce="{{nonce}}">location.replace({{scriptUri}});</script></body></html>
                """,
                context.RequestAborted);
        }

        IQueryCollection query = context.Request.Query;
        string message = PopupMessage(
            string.Equals(query[LinkedName], "true", StringComparison.OrdinalIgnoreCase),
            provider,
            query[MountKeyName].ToString(),
            query["error"].ToString(),
            null,
            PopupAttemptOf(context.Request));
        // The popup closes once the editor that started this attempt takes the result; without an answer
        // the full navigation underneath still completes the link.
        string ackType = System.Text.Json.JsonSerializer.Serialize(PopupAcknowledgementType);
        // The script closes only on an acknowledgement whose attempt equals the posted one,
        // received from the opener on this origin or from the channel. An outcome without an
        // attempt is never acknowledged, so it falls back to navigating after
        // AcknowledgementWaitMilliseconds.
        return context.Response.WriteAsync(
            $$"""
            <!doctype html><html><head><meta charset="utf-8">
            <title>{{heading}}</title></head><body>
            <p>Completing authorization… <a href="{{encoded}}">Continue</a></p>
            <script nonce="{{nonce}}">
            (function () {
              var target = {{scriptUri}};
              var acknowledged = false;
              // review 12 Q6: close only once the editor that started this attempt took the result.
              function acknowledge(data) {
                if (acknowledged || !message.attempt || !data || data.type !== {{ackType}} ||
                    data.attempt !== message.attempt) return;
                acknowledged = true;
                window.close();
                setTimeout(function () { location.replace(target); }, 500);
              }
              window.addEventListener("message", function (event) {
                if (event.origin === location.origin && event.source === window.opener) acknowledge(event.data);
              });
              {{PostOutcomeScript(message, listen: true)}}
              setTimeout(function () { if (!acknowledged) location.replace(target); }, {{AcknowledgementWaitMilliseconds}});
            })();
            </script></body></html>
            """,
            context.RequestAborted);
    }

    /// <summary>Whether the request carries the <c>popup=1</c> query flag of a popup start.</summary>
    public static bool IsPopupStart(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return string.Equals(request.Query[PopupName], "1", StringComparison.Ordinal);
    }

    /// <summary>
    /// The refusal's popup outcome: a self-contained page that tells the opening editor's window the
    /// outcome and offers a Close button. <paramref name="status"/> stays the page's HTTP status.
    /// </summary>
    public static IResult PopupRefusal(string provider, string summary, string mountKey, int status, string code, string sentence, string attempt)
    {
        // The mount key and attempt are not checked. A malformed attempt is posted as null, and a
        // blank mount key as null.
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(summary);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(sentence);
        // Always posted with linked false, because a refusal is never a link.
        string message = PopupMessage(false, provider, mountKey, code, sentence, IsAttempt(attempt) ? attempt : null);
        string heading = System.Net.WebUtility.HtmlEncode(summary);
        string text = System.Net.WebUtility.HtmlEncode(sentence);
        // No listen here: nothing acknowledges a refusal, so the Close button stands.
        return new PopupPage(
            nonce => $$"""
                <!doctype html><html lang="en"><head><meta charset="utf-8">
                <meta name="viewport" content="width=device-width, initial-scale=1">
                <title>{{heading}}</title>
                <style nonce="{{nonce}}">
                body { margin: 0; padding: 24px; font-family: system-ui, -apple-system, "Segoe UI", sans-serif; color: #1f2328; background: #fff; }
                h1 { margin: 0 0 8px; font-size: 16px; font-weight: 600; }
                p { margin: 0 0 16px; font-size: 14px; line-height: 1.45; }
                button { font: inherit; font-size: 14px; padding: 6px 16px; border: 1px solid #d0d7de; border-radius: 6px; background: #f6f8fa; cursor: pointer; }
                </style></head><body>
                <main>
                <h1>{{heading}}</h1>
                <p data-testid="cms-link-refusal">{{text}}</p>
                <button type="button" id="close" data-testid="cms-link-refusal-close">Close</button>
                </main>
                <script nonce="{{nonce}}">
                (function () {
                  {{PostOutcomeScript(message, listen: false)}}
                  document.getElementById("close").addEventListener("click", function () { window.close(); });
                })();
                </script></body></html>
                """,
            status);
    }

    private static string PopupMessage(bool linked, string provider, string mountKey, string? error, string? sentence, string? attempt)
    {
        // The typed sentence travels too: the opener re-renders it as text. Absent on a sign-in.
        var carried = new Dictionary<string, object?>
        {
            ["type"] = "ixrovik:cms-sign-in",
            ["linked"] = linked,
            ["provider"] = provider,
            ["mountKey"] = string.IsNullOrWhiteSpace(mountKey) ? null : mountKey,
            ["error"] = ErrorCode(error),
            // The workspace answer targets one link attempt.
            ["attempt"] = attempt,
        };
        if (sentence is not null)
        {
            carried["message"] = sentence;
        }

        return JsonSerializer.Serialize(carried);
    }

    /// <summary>How long a popup attempt waits for the answering editor's acknowledgement before navigating directly.</summary>
    public const int AcknowledgementWaitMilliseconds = 3000;

    /// <summary>The BroadcastChannel the outcome also travels on: a CMS page that isolates itself (Cross-Origin-Opener-Policy) severs the opener.</summary>
    public const string PopupChannel = "ixrovik:cms-sign-in";

    /// <summary>The type of the editor's acknowledgement, answered only for the attempt it holds.</summary>
    public const string PopupAcknowledgementType = "ixrovik:cms-sign-in-ack";

    /// <summary>The stable code that replaces any error code that is not well-formed.</summary>
    public const string FailedCode = "authorization-failed";

    /// <summary>
    /// The script expects to be embedded in a function that defines acknowledge when listen is
    /// true. Without it, the channel's onmessage would throw.
    /// </summary>
    private static string PostOutcomeScript(string message, bool listen) => $$"""
        var message = {{message}};
          try {
            if (window.opener && !window.opener.closed) window.opener.postMessage(message, location.origin);
          } catch (e) { }
          // A CMS page that isolates itself (Cross-Origin-Opener-Policy) severs the opener on the way: the editor that opened the
          // popup hears the outcome on this origin's channel too.
          try {
            var channel = new BroadcastChannel({{System.Text.Json.JsonSerializer.Serialize(PopupChannel)}});
            {{(listen ? "channel.onmessage = function (event) { acknowledge(event.data); };" : string.Empty)}}
            channel.postMessage(message);
            {{(listen ? string.Empty : "channel.close();")}}
          } catch (e) { }
        """;

    /// <summary>A 128-bit nonce for this page's inline script and style — distinct per response.</summary>
    private static string Nonce() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

    private static void WritePageHeaders(HttpResponse response, string nonce)
    {
        // no-store keeps the per-response nonce and the outcome out of caches. The CSP allows only
        // inline script and style that carry this response's nonce.
        response.Headers.CacheControl = "no-store";
        response.Headers["Referrer-Policy"] = "no-referrer";
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.Headers["Content-Security-Policy"] =
            "default-src 'none'; " +
            $"script-src 'nonce-{nonce}'; " +
            $"style-src 'nonce-{nonce}'; " +
            "base-uri 'none'; form-action 'none'; frame-ancestors 'none'";
    }

    /// <summary>A small inline result page for the popup attempt's refusal — the refusal's status intact.</summary>
    private sealed class PopupPage(Func<string, string> html, int status) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext)
        {
            ArgumentNullException.ThrowIfNull(httpContext);
            // A fresh nonce is made on every execution, so one PopupPage result can be run more
            // than once without reusing a nonce.
            string nonce = CmsLinkCallback.Nonce();
            httpContext.Response.StatusCode = status;
            httpContext.Response.ContentType = "text/html; charset=utf-8";
            CmsLinkCallback.WritePageHeaders(httpContext.Response, nonce);
            return httpContext.Response.WriteAsync(html(nonce), httpContext.RequestAborted);
        }
    }

    /// <summary>
    /// The generated regex is anchored at both ends, so the whole value must fit the form.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{16,128}$")]
    private static partial Regex AttemptPattern();

    [GeneratedRegex("^[a-z0-9-]{1,100}$")]
    private static partial Regex ErrorCodePattern();
}
