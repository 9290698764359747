using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using Ixrovik.Hosting;
using Ixrovik.Operations;

namespace Ixrovik.Security;

/// <summary>
/// The cross-site request forgery policy shared by the controllers and the realtime channel.
/// A request must come from the page's own origin; an unsafe method must also carry the
/// X-Ixrovik-Request marker and echo the anti-forgery token in its header. The token is one
/// value, written to both the HttpOnly anti-forgery cookie and the readable cookie the page
/// copies into the header.
/// </summary>
public static class RealtimeCsrfPolicy
{
    private const string TrustedProxiesSetting = "Ixrovik.CsrfGuard.TrustedProxies";

    public static CsrfPolicyResult Evaluate(CsrfRequestFacts facts)
    {
        var names = CookieNamesFor(facts);
        var cookieToken = facts?.ReadCookie?.Invoke(names.AntiForgery);
        var readableToken = facts?.ReadCookie?.Invoke(names.Readable);
        var secure = string.Equals(PublicUrl(facts)?.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

        IxrovikCookieInstruction[] cookies;
        var token = cookieToken;
        if (string.IsNullOrEmpty(token))
        {
            token = NewToken();
            cookies = new[] { Cookie(names.AntiForgery, token, true, secure), Cookie(names.Readable, token, false, secure) };
        }
        else if (!string.Equals(readableToken, token, StringComparison.Ordinal))
        {
            cookies = new[] { Cookie(names.Readable, token, false, secure) };
        }
        else
        {
            cookies = Array.Empty<IxrovikCookieInstruction>();
        }

        var unsafeMethod = IsUnsafe(facts?.HttpMethod);
        var headerPresent = !string.IsNullOrEmpty(facts?.IxrovikRequestHeader);
        string reason = null;
        if (!IsSameOrigin(facts))
        {
            reason = "Cross-origin request rejected";
        }
        else if (unsafeMethod && facts.RequireIxrovikRequestHeader && !headerPresent)
        {
            reason = "Missing X-Ixrovik-Request header";
        }
        else if (unsafeMethod
            && (string.IsNullOrEmpty(cookieToken) || !string.Equals(facts.HeaderToken, cookieToken, StringComparison.Ordinal)))
        {
            reason = "Missing or invalid anti-forgery token";
        }

        return new CsrfPolicyResult
        {
            Allowed = reason == null,
            Error = reason,
            StatusCode = reason == null ? 200 : 403,
            CookieNames = names,
            Cookies = cookies,
            Decision = CsrfGuardDecision.Create(
                unsafeMethod,
                headerPresent,
                !string.IsNullOrEmpty(facts?.Origin),
                !string.IsNullOrEmpty(facts?.Referer),
                reason == null,
                reason ?? "Allowed"),
        };
    }

    /// <summary>
    /// True when the request's Origin (for unsafe methods, else its Referer) names the request's
    /// own public origin. A request naming neither, such as a non-browser client, counts as
    /// same-origin; a safe read is judged by its Origin alone.
    /// </summary>
    public static bool IsSameOrigin(CsrfRequestFacts facts)
    {
        var publicUrl = PublicUrl(facts);
        if (publicUrl == null)
            return true;

        var source = facts.Origin;
        if (string.IsNullOrEmpty(source) && IsUnsafe(facts.HttpMethod))
            source = facts.Referer;
        if (string.IsNullOrEmpty(source))
            return true;

        return Uri.TryCreate(source, UriKind.Absolute, out var claimed)
            && string.Equals(claimed.Scheme, publicUrl.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(claimed.Host, publicUrl.Host, StringComparison.OrdinalIgnoreCase)
            && claimed.Port == publicUrl.Port;
    }

    public static CsrfCookiePair CookieNamesFor(CsrfRequestFacts facts)
        => CsrfCookieNames.For(PublicUrl(facts));

    private static Uri PublicUrl(CsrfRequestFacts facts)
    {
        if (facts?.RawRequestUri == null)
            return null;

        var forwarded = new NameValueCollection(StringComparer.OrdinalIgnoreCase)
        {
            ["X-Forwarded-Proto"] = facts.ForwardedProto,
            ["X-Forwarded-Host"] = facts.ForwardedHost,
            ["X-Forwarded-Port"] = facts.ForwardedPort,
        };
        return ForwardedRequestUrlPolicy.Resolve(
            facts.RawRequestUri,
            facts.RemoteAddress,
            forwarded,
            HostSettings.GetSetting(TrustedProxiesSetting)) ?? facts.RawRequestUri;
    }

    private static bool IsUnsafe(string method)
        => !(string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
            || string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase)
            || string.Equals(method, "OPTIONS", StringComparison.OrdinalIgnoreCase)
            || string.Equals(method, "TRACE", StringComparison.OrdinalIgnoreCase));

    private static string NewToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static IxrovikCookieInstruction Cookie(string name, string value, bool httpOnly, bool secure)
        => new IxrovikCookieInstruction
        {
            Name = name,
            Value = value,
            HttpOnly = httpOnly,
            Path = "/",
            Secure = secure,
            SameSite = IxrovikSameSite.Strict,
        };
}
