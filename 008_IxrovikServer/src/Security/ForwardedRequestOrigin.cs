using System.Collections.Specialized;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Ixrovik.Security;

namespace Ixrovik.Server.Security;

/// <summary>
/// Rebuilds the request's origin from the forwarded headers a proxy the configured
/// allow-list vouches for wrote — and only then.
/// </summary>
/// <remarks>
/// <para>
/// Without this pipeline handler, <see cref="HttpRequest.Host"/> and
/// <see cref="HttpRequest.Scheme"/> of a proxy-terminated request are read from the
/// connection the reverse proxy opened, not from what the client asked for, which
/// breaks anything that derives an absolute URL from the request.
/// </para>
/// <para>
/// The decision rests on <see cref="ForwardedRequestUrlPolicy"/>, so a direct caller
/// that writes the headers itself, or a call from a proxy the operator did not list,
/// leaves the origin exactly where the connection put it.
/// </para>
/// <para>
/// The allow-list is read per request from the function the caller supplies, so a
/// configuration change takes effect without a restart.
/// </para>
/// </remarks>
internal static class ForwardedRequestOrigin
{
    /// <summary>The forwarded-scheme header, in its standard spelling.</summary>
    private const string ForwardedProto = "X-Forwarded-Proto";

    /// <summary>The forwarded-host header, in its standard spelling.</summary>
    private const string ForwardedHost = "X-Forwarded-Host";

    /// <summary>The forwarded-port header, in its standard spelling.</summary>
    private const string ForwardedPort = "X-Forwarded-Port";

    /// <summary>
    /// Installs the handler: rebuild the request's scheme and host from the
    /// resolved origin before the rest of the pipeline reads them.
    /// </summary>
    public static IApplicationBuilder UseForwardedRequestOrigin(
        this IApplicationBuilder app,
        Func<string?> trustedProxies)
    {
        return app.Use((context, next) =>
        {
            Apply(context.Request, context.Connection.RemoteIpAddress, trustedProxies);
            return next(context);
        });
    }

    /// <summary>
    /// Resolves the origin of <paramref name="request"/> against its forwarded headers
    /// and, when a trusted proxy changed it, writes the new scheme and host back.
    /// </summary>
    internal static void Apply(HttpRequest request, IPAddress? remoteAddress, Func<string?> trustedProxies)
    {
        IHeaderDictionary headers = request.Headers;
        // With none of the three forwarded headers present there is nothing to resolve, and the
        // policy and allow-list are not consulted.
        if (!headers.ContainsKey(ForwardedProto)
            && !headers.ContainsKey(ForwardedHost)
            && !headers.ContainsKey(ForwardedPort))
        {
            return;
        }

        // Without a host no absolute URL can be built, so the request keeps the origin its
        // connection gave it.
        if (!request.Host.HasValue
            || !Uri.TryCreate(
                UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase),
                UriKind.Absolute,
                out Uri? current))
        {
            return;
        }

        // Empty header values become empty strings here rather than missing entries;
        // case-insensitive keys match any header spelling.
        var forwarded = new NameValueCollection(StringComparer.OrdinalIgnoreCase)
        {
            [ForwardedProto] = headers[ForwardedProto].ToString(),
            [ForwardedHost] = headers[ForwardedHost].ToString(),
            [ForwardedPort] = headers[ForwardedPort].ToString(),
        };

        // The allow-list function is invoked on every request, so its current value is what the
        // policy sees.
        Uri? resolved = ForwardedRequestUrlPolicy.Resolve(
            current,
            remoteAddress?.ToString(),
            forwarded,
            trustedProxies());
        // Null or the same instance means the policy made no change; the request is left untouched
        // and nothing is rewritten.
        if (resolved is null || ReferenceEquals(resolved, current))
        {
            return;
        }

        request.Scheme = resolved.Scheme;
        // A default port is dropped so that the host reads "example.org" rather than
        // "example.org:443" after an https rewrite.
        request.Host = resolved.IsDefaultPort
            ? new HostString(resolved.Host)
            : new HostString(resolved.Host, resolved.Port);
    }
}
