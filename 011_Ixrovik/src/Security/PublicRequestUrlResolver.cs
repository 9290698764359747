using System;
using System.Web;
using Ixrovik.Hosting;

namespace Ixrovik.Security;

/// <summary>
/// The public URL of a request: its own URL, or the one the forwarded headers name when the
/// connection comes from a proxy on the trusted list.
/// </summary>
public static class PublicRequestUrlResolver
{
    /// <summary>The proxies trusted to forward the request's public URL; the realtime CSRF guard reads the same list.</summary>
    private const string TrustedProxiesSetting = "Ixrovik.CsrfGuard.TrustedProxies";

    /// <summary>Null when there is no request or it carries no URL.</summary>
    public static Uri Resolve(HttpRequestBase request)
    {
        var current = request?.Url;
        if (current == null)
            return null;

        return ForwardedRequestUrlPolicy.Resolve(
            current,
            request.UserHostAddress,
            request.Headers,
            HostSettings.GetSetting(TrustedProxiesSetting)) ?? current;
    }
}
