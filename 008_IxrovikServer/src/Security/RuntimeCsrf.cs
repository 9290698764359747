/*
 * Gathers the request facts the realtime anti-forgery policy needs, and checks the header token
 * against the anti-forgery cookie.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Ixrovik.Security;

namespace Ixrovik.Server.Security;

// The realtime channel carries its anti-forgery token in its own request header.
internal static class RuntimeCsrf
{
    public static CsrfRequestFacts FactsOf(this HttpContext context)
    {
        var request = context.Request;
        // The request URI is rebuilt from scheme, host, path base, path and query. Forwarded
        // headers are passed raw for the policy to interpret, and the Ixrovik request header is
        // always required.
        return new CsrfRequestFacts
        {
            RawRequestUri = new Uri($"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{request.QueryString}"),
            HttpMethod = HandshakeMethod(context),
            Origin = request.Headers.Origin.FirstOrDefault(),
            Referer = request.Headers.Referer.FirstOrDefault(),
            IxrovikRequestHeader = request.Headers["X-Ixrovik-Request"].FirstOrDefault(),
            ReadCookie = name => request.Cookies[name],
            HeaderToken = request.Headers["X-Ixrovik-CSRF-Token"].FirstOrDefault(),
            RequireIxrovikRequestHeader = true,
            RemoteAddress = context.Connection.RemoteIpAddress?.ToString(),
            ForwardedProto = request.Headers["X-Forwarded-Proto"].FirstOrDefault(),
            ForwardedHost = request.Headers["X-Forwarded-Host"].FirstOrDefault(),
            ForwardedPort = request.Headers["X-Forwarded-Port"].FirstOrDefault(),
        };
    }

    /// <summary>
    /// WebSocket over HTTP/2 arrives as an extended CONNECT; reporting it as GET lets the policy
    /// treat it like an HTTP/1.1 upgrade handshake.
    /// </summary>
    static string HandshakeMethod(HttpContext context) => HttpMethods.IsConnect(context.Request.Method) && context.WebSockets.IsWebSocketRequest ? HttpMethods.Get : context.Request.Method;

    public static void ValidateHeaderToken(HttpContext context)
    {
        // Cookie names depend on the request facts, so they are derived first, and the readable
        // name is put on the response before the token is checked.
        var names = RealtimeCsrfPolicy.CookieNamesFor(FactsOf(context));
        StateCookieName(context, names);
        System.Web.Helpers.AntiForgery.Validate(
            context.Request.Cookies[names.AntiForgery],
            context.Request.Headers["X-Ixrovik-CSRF-Token"].FirstOrDefault());
    }

    // Names the readable anti-forgery cookie in a response header.
    public static void StateCookieName(this HttpContext context, CsrfCookiePair names)
    {
        // Headers cannot be set once the response has started, so in that case, or without names,
        // nothing is written.
        if (names is null || context.Response.HasStarted)
            return;
        context.Response.Headers["X-Ixrovik-CSRF-Cookie"] = names.Readable;
    }
}
