using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Ixrovik.Security;
using Ixrovik.UrlProviders;

namespace Ixrovik.Server.Preview;

/// <summary>
/// The Head proxy's forwarding decisions, assembled once so the request and
/// response half stay symmetric.
/// </summary>
internal static class PreviewProxyPolicy
{
    /// <summary>
    /// The handle's per-page cookie. It is never counted among Ixrovik's own
    /// cookies, so it travels to the protocol process and back to the browser.
    /// </summary>
    public const string HeadHandleCookie = "ixrovik-preview";

    /// <summary>Whether a selected rendering host forwards to the protocol process at all.</summary>
    public static bool Applies(RenderingHostEntry? entry) => entry?.PreviewTicket == true;

    /// <summary>Request headers the capability must not reach the preview process by.</summary>
    public static bool DropsRequestHeader(string name) =>
        string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "X-Ixrovik-Preview-Ticket",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The request <c>Cookie</c> value to forward, <c>null</c> when nothing may
    /// travel: every browser cookie except Ixrovik's own is forwarded.
    /// </summary>
    public static string? HeadCookies(StringValues cookieHeader)
    {
        // Pieces keep their original name=value text; only the name is trimmed for the check, so
        // values pass through unaltered.
        List<string> forwarded = [];
        foreach (string? header in cookieHeader)
        {
            if (string.IsNullOrEmpty(header))
            {
                continue;
            }
            // A single Cookie header may hold several pairs and the StringValues may hold several
            // headers; all are flattened into one list.
            foreach (string piece in header.Split(';'))
            {
                string trimmed = piece.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }
                int equals = trimmed.IndexOf('=');
                // A piece without '=' is treated as a bare name and is still filtered by that
                // name.
                string name = (equals < 0 ? trimmed : trimmed[..equals]).Trim();
                if (!IsIxrovikCookie(name))
                {
                    forwarded.Add(trimmed);
                }
            }
        }
        // Null rather than an empty string, so the caller can omit the Cookie header entirely.
        return forwarded.Count == 0 ? null : string.Join("; ", forwarded);
    }

    /// <summary>
    /// Ixrovik's own cookie names: session, CSRF and other state Core sets on
    /// this host. The handle cookie is not one of them.
    /// </summary>
    public static bool IsIxrovikCookie(string name)
    {
        // The handle is this host's one page credential, so the preview process keeps it.
        if (string.IsNullOrEmpty(name) || string.Equals(name, HeadHandleCookie, StringComparison.Ordinal))
        {
            return false;
        }
        // Any name containing "ixrovik" counts, so the handle cookie must be excluded above,
        // before this test.
        return name.Contains("ixrovik", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith(".AspNetCore.", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("_phx", StringComparison.OrdinalIgnoreCase) ||
               CsrfCookieNames.IsAntiForgeryCookieName(name);
    }

    /// <summary>
    /// What the Head's answer back toward the reviewer's browser may carry:
    /// opted-in responses are <c>private, no-store</c> with no referrer, and
    /// Ixrovik's own cookies are removed from the answer's <c>Set-Cookie</c>.
    /// </summary>
    public static void ApplyToResponse(HttpResponse response, bool optedIn)
    {
        if (optedIn)
        {
            response.Headers.CacheControl = "private, no-store";
            response.Headers["Referrer-Policy"] = "no-referrer";
        }
        // Set-Cookie filtering runs whether or not the response opted in, so Ixrovik's cookies
        // never reach the browser from the preview process.
        if (response.Headers.TryGetValue("Set-Cookie", out var setCookies))
        {
            string[] kept = [.. setCookies.Where(value =>
            {
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                int equals = value.IndexOf('=');
                // Only the text before the first '=' names the cookie; attributes after ';' are
                // never looked at.
                return !IsIxrovikCookie((equals < 0 ? value : value[..equals]).Trim());
            })!];
            // Removing the header outright avoids sending an empty Set-Cookie.
            if (kept.Length == 0)
            {
                response.Headers.Remove("Set-Cookie");
            }
            else
            {
                response.Headers["Set-Cookie"] = kept;
            }
        }
    }
}
